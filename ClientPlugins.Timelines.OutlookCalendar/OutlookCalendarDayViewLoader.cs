/*
 * Loads day-view activities for Outlook calendar timelines in a queued work item, reading each
 * timeline's calendars for the requested local time range. onLoadComplete is called once per
 * timeline with a one-entry dictionary. On success that entry holds the activities, no folders and
 * a null timestamp; on failure it holds null and the exception is passed as well.
 */
using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Client.Views.DayView;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Folders;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;

		public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory)
		{
			_timelineEntityFactory = timelineEntityFactory;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			// BeginLoad returns immediately, and all callbacks come from the queued work item
			// rather than the caller's thread.
			ThreadHelper.QueueUserWorkItem(() =>
			{
				foreach (var timeline in timelinesWithTimestamps.Keys)
				{
					// The try sits inside the loop, so a timeline that fails is logged and
					// reported while the remaining timelines still load.
					try
					{
						var activities = OutlookCalendarImporter.GetEvents(((OutlookCalendarTimeline)timeline).OutlookCalendars, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), fromLocalTime, toLocalTime);

						onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { { timeline, new DayViewLoadResult(activities, new Folder[0], null) } }, null);
					}
					catch (Exception exception)
					{
						ApplicationLog.WriteError(exception);
						onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { { timeline, null } }, exception);
					}
				}
			});
		}
	}
}
