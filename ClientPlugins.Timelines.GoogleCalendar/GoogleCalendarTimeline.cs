using Oblatix.CyveTor.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        private TextDataSerializer<GoogleCalendarTextData> _textDataSerializer;

        /// <summary>
        /// Initializes a new instance of the GoogleCalendarTimeline class.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

        private TextDataSerializer<GoogleCalendarTextData> _textDataSerializerLazy
        {
            get { return _textDataSerializer ?? (_textDataSerializer = new TextDataSerializer<GoogleCalendarTextData>()); }
        }

        public override string TextData
        {
            get { return _textDataSerializerLazy.TextData; }
            set { _textDataSerializerLazy.TextData = value; }
        }

        /// <summary>
        /// Gets or sets the group color for the timeline.
        /// </summary>
        public Int32 GroupColor
        {
            get { return _textDataSerializerLazy.Data.GroupColor; }
            set { _textDataSerializerLazy.SetValue(() => _textDataSerializerLazy.Data.GroupColor == value, () => _textDataSerializerLazy.Data.GroupColor = value); }
        }

        public String[] CalendarsToShow
        {
            get { return _textDataSerializerLazy.Data.CalendarsToShow; }
            set { _textDataSerializerLazy.SetValue(() => _textDataSerializerLazy.Data.CalendarsToShow == value, () => _textDataSerializerLazy.Data.CalendarsToShow = value); }
        }

        public String TimelineKey
        {
            get { return _textDataSerializerLazy.Data.TimelineKey; }
            set { _textDataSerializerLazy.SetValue(() => _textDataSerializerLazy.Data.TimelineKey == value, () => _textDataSerializerLazy.Data.TimelineKey = value); }
        }
    }
}
