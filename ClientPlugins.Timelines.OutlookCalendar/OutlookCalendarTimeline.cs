/*
 * Holds the data stored for an Outlook calendar timeline: the selected calendars, each with a
 * name, color and id, kept in a serializable container that a TextDataSerializer exposes as the
 * timeline's text data. Reads and writes of both TextData and OutlookCalendars go through that one
 * serializer.
 */
using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	[Serializable]
	public class OutlookCalendar
	{
		public string Name { get; set; }
		public int Color { get; set; }
		public string OutlookCalendarId { get; set; }
	}

	[Serializable]
	public class OutlookCalendarTextData
	{
		private List<OutlookCalendar> _outlookCalendars;
		public List<OutlookCalendar> OutlookCalendars
		{
			get { return _outlookCalendars; }
			set { _outlookCalendars = value; }
		}
	}

	public class OutlookCalendarTimeline : Timeline
	{
		TextDataSerializer<OutlookCalendarTextData> _textDataSerializer;
		TextDataSerializer<OutlookCalendarTextData> TextDataSerializer
		{
			get
			{
			// The serializer is created on first use and kept, so TextData and OutlookCalendars
			// always work on the same instance.
			return _textDataSerializer = _textDataSerializer ?? new TextDataSerializer<OutlookCalendarTextData>();
			}
		}

		public override string TextData
		{
			get
			{
				return TextDataSerializer.TextData;
			}
			set
			{
				TextDataSerializer.TextData = value;
			}
		}

		public List<OutlookCalendar> OutlookCalendars
		{
			get
			{
				// When the stored list is null, a new empty list is assigned through the setter,
				// which puts it into the serialized data, and that list is returned.
				return TextDataSerializer.Data.OutlookCalendars ?? (OutlookCalendars = new List<OutlookCalendar>());
			}
			set
			{
				TextDataSerializer.SetValue(() => ReferenceEquals(TextDataSerializer.Data.OutlookCalendars, value), () => TextDataSerializer.Data.OutlookCalendars = value);
			}
		}

		public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{
		}
	}
}
