/*
 * Streams calendar events for a set of timelines as activities, optionally filtered by a search
 * query. For each timeline it fetches events from the importer over the requested day range,
 * builds groups and activities through the entity factory bound to that timeline, and yields those
 * that match. Because the method is an iterator, no remote call happens until the caller starts
 * enumerating.
 */
using System;
using System.Collections.Generic;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Common.Servers;
using Oblatix.CyveTor.Common.Servers.Repositories;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.CyveTorGrammar;
using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly IPasswordEncryptor _passwordEncryptor;
        private readonly MTGrammarWrapper _queryParser;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, IPasswordEncryptor passwordEncryptor, MTGrammarWrapper queryParser)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _passwordEncryptor = passwordEncryptor;
            _queryParser = queryParser;
        }

        public IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            // A null or empty query means no filter. Otherwise the matcher is built once and
            // reused for every timeline.
            var queryMatcher = string.IsNullOrEmpty(query) ? null : new QueryToActivityMatcher(_queryParser, query);
            foreach (var timeline in timelines)
            {
                // The cast throws if a timeline of any other type is passed in.
                var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;

                var exchangeCalendar = exchangeCalendarTimeline.ExchangeCalendar;
                // endDate + 1 turns the inclusive last day into an exclusive upper bound: for
                // startDate 5 and endDate 5 the window runs from the start of day 5 to the start
                // of day 6. The stored password is decrypted only at call time.
                var activities = ExchangeCalendarImporter.GetEvents(exchangeCalendar, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), ToDateTime(startDate), ToDateTime(endDate + 1), _passwordEncryptor.Decrypt);
                foreach (var activity in activities)
                {
                    if (queryMatcher == null || queryMatcher.IsSatisfiedBy(activity, matchAdditionalData))
                        yield return activity;
                }
            }
        }

        /// <summary>
        /// Converts an integer day value to the DateTime at the start of that day using the shared
        /// helper.
        /// </summary>
        private static DateTime ToDateTime(int date)
        {
            return Oblatix.CyveTor.Common.DateTimeHelper.AsStartDateTime(date);
        }
    }
}
