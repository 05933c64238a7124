using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;

		public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory)
		{
			_timelineEntityFactory = timelineEntityFactory;
		}

		public IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData)
		{
			return timelines.SelectMany(timeline => OutlookCalendarImporter.GetEvents(((OutlookCalendarTimeline)timeline).OutlookCalendars, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline),
				DateTimeHelper.AsStartDateTime(startDate), DateTimeHelper.AsStartDateTime(endDate + 1)));
		}
	}
}
