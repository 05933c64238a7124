/*
 * Exposes a calendar timeline whose settings live in one lazily created TextDataSerializer.
 * TextData hands the serializer's string form in and out, and each typed property reads the
 * serializer's Data. Each typed property writes by passing SetValue two delegates: one that checks
 * whether the value is unchanged, and one that assigns it.
 */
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

        private TextDataSerializer<GoogleCalendarTextData> TextDataSerializer
        {
            // The serializer is created on first access, so TextData and every typed property
            // share this one instance.
            get { return _textDataSerializer ?? (_textDataSerializer = new TextDataSerializer<GoogleCalendarTextData>()); }
        }

        public override string TextData
        {
            get { return TextDataSerializer.TextData; }
            set { TextDataSerializer.TextData = value; }
        }

        /// <summary>
        /// Gets or sets the group color for the timeline.
        /// </summary>
        public Int32 GroupColor
        {
            get { return TextDataSerializer.Data.GroupColor; }
            // The unchanged-check runs against the current Data, before the assign delegate stores
            // the new value.
            set { TextDataSerializer.SetValue(() => TextDataSerializer.Data.GroupColor == value, () => TextDataSerializer.Data.GroupColor = value); }
        }

        public String[] CalendarsToShow
        {
            get { return TextDataSerializer.Data.CalendarsToShow; }
            // This check compares array references, so a new array with the same elements counts
            // as a change. The getter returns the stored array itself.
            set { TextDataSerializer.SetValue(() => TextDataSerializer.Data.CalendarsToShow == value, () => TextDataSerializer.Data.CalendarsToShow = value); }
        }

        public String TimelineKey
        {
            get { return TextDataSerializer.Data.TimelineKey; }
            set { TextDataSerializer.SetValue(() => TextDataSerializer.Data.TimelineKey == value, () => TextDataSerializer.Data.TimelineKey = value); }
        }
    }
}
