namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>A calendar of the Google account in the wizard's list, checked when its events are shown.</summary>
    public class GoogleCalendarListItem
    {
        /// <summary>
        /// Id is the value saved in CalendarsToShow for each checked item.
        /// </summary>
        public GoogleCalendarListItem(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }

        public bool IsChecked { get; set; }
    }
}
