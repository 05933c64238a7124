/*
 * Loads a day view's calendar events inside a queued work item and reports them one timeline at a
 * time. For each timeline it fetches events between the given local times. It then calls
 * onLoadComplete with a single-entry dictionary holding that timeline's result, so the callback
 * can run several times per load. A failure for one timeline is logged and reported with a null
 * result and the exception, and the loop goes on to the next timeline. Only a failure outside that
 * per-timeline handling reports null for every timeline at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Client.Views.DayView;
using Oblatix.CyveTor.Common.Servers;
using Oblatix.CyveTor.Common.Servers.Repositories;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Timeline = Oblatix.CyveTor.Plugins.Timelines.Timeline;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarDayViewLoader : IDayViewLoader
	{
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly IPasswordEncryptor _passwordEncryptor;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, IPasswordEncryptor passwordEncryptor)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _passwordEncryptor = passwordEncryptor;
        }

		/// <summary>
		/// Returns as soon as the work is queued, and the callback runs inside the queued work
		/// item. The dictionary's timestamp values are never read.
		/// </summary>
		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			ThreadHelper.QueueUserWorkItem(() =>
			{
				try
				{
					foreach (var timeline in timelinesWithTimestamps.Keys)
					{
					    try
					    {
							var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
						    var exchangeCalendar = exchangeCalendarTimeline.ExchangeCalendar;

				            var activities = ExchangeCalendarImporter.GetEvents(exchangeCalendar, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), fromLocalTime, toLocalTime, _passwordEncryptor.Decrypt);

							// The result maps the timeline to itself, wrapping its activity array.
							onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => new DayViewLoadResult(new Dictionary<Timeline, Activity[]> { { timeline, activities } })), null);
					    }
					    catch (Exception exception)
					    {
					        ApplicationLog.WriteError(exception);
							onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), exception);
					    }
					}
				}
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), exception);
                }
            });
		}
	}
}
