/*
 * Plain serializable record that holds a timeline's group color, key and list of calendars, and
 * serves as the data payload for GoogleCalendarTimeline's text serializer.
 */
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Serializable]
    public class GoogleCalendarTextData
    {
        private int _groupColor;
        private string _timelineKey;
        /// <summary>
        /// This is null until it is assigned, and the setter stores the array reference as given.
        /// </summary>
        private string[] _calendarsToShow;

        public int GroupColor
        {
            get { return _groupColor; }
            set { _groupColor = value; }
        }

        public string TimelineKey
        {
            get { return _timelineKey; }
            set { _timelineKey = value; }
        }

        public string[] CalendarsToShow
        {
            get { return _calendarsToShow; }
            set { _calendarsToShow = value; }
        }
    }
}
