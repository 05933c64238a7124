/*
 * Holds the key strings, and the source type and the timeline type share the same value.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarLoaderPluginConstants
    {
        public const string SourceTypeName = "CyveTor/ExchangeCalendar";
        public const string TimelineTypeName = "CyveTor/ExchangeCalendar";
    }
}
