/*
 * Loads day-view activities for each timeline on a background work item, using the shared importer
 * with the given local time range. Results go back through the callback once per timeline, each
 * paired with either a null exception or the exception that timeline raised. If the loop itself
 * fails, the callback gets every timeline with a null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Client.Views.DayView;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;
        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        /// <summary>
        /// Returns at once; the callback is then invoked from the queued work item, so callers must
        /// not assume it runs on their own thread.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // A per-timeline try lets one failing timeline, for example one that is
                        // not a GoogleCalendarTimeline and fails the cast, be reported alone while
                        // the rest still load.
                        try
                        {
                            // Each result holds the importer's activities for this timeline, an
                            // empty folder array and null as its third argument.
                            onLoadComplete(new[] { timeline }.ToDictionary(c => c, c => new DayViewLoadResult(_googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)c).TimelineKey, () => _timelineEntityFactory.Create<Oblatix.CyveTor.Plugins.Groups.Group>(c), () => _timelineEntityFactory.Create<Oblatix.CyveTor.Plugins.Activities.Activity>(c),
                                ((GoogleCalendarTimeline)c).CalendarsToShow, fromLocalTime, toLocalTime), new Oblatix.CyveTor.Plugins.Folders.Folder[] { }, null)), null);
                        }
                        catch (Exception ex)
                        {
                            onLoadComplete(new[] { timeline }.ToDictionary(c => c, c => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Maps every key to a null result, including timelines the callback may
                    // already have reported.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(c => c, c => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
