/*
 * Answers activity searches over Outlook calendar timelines by reading events from the local
 * Outlook for every timeline, then filtering them with the query.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.CyveTorGrammar;
using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly MTGrammarWrapper _queryParser;

		public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, MTGrammarWrapper queryParser)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_queryParser = queryParser;
		}

		public IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData)
		{
			// A null or empty query builds no matcher, and every activity passes the filter below.
			var queryMatcher = string.IsNullOrEmpty(query) ? null : new QueryToActivityMatcher(_queryParser, query);
			// The result is lazy: Outlook is read only when the caller enumerates it, and again on
			// every enumeration. Each timeline must be an OutlookCalendarTimeline, or the cast
			// throws. Adding one to endDate makes the range end at the start of the following day,
			// so endDate itself is included.
			return timelines.SelectMany(timeline => OutlookCalendarImporter.GetEvents(((OutlookCalendarTimeline)timeline).OutlookCalendars, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline),
				DateTimeHelper.AsStartDateTime(startDate), DateTimeHelper.AsStartDateTime(endDate + 1)))
				.Where(activity => queryMatcher == null || queryMatcher.IsSatisfiedBy(activity, matchAdditionalData));
		}
	}
}
