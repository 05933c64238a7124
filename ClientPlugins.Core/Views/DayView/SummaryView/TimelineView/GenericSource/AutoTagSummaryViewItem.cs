namespace ClientPlugins.Core.Views.DayView.SummaryView.TimelineView.GenericSource
{
    /// <summary>An autotag as the day view's summary shows it; mapped from the autotag's view item.</summary>
    public class AutoTagSummaryViewItem
    {
    }
}
