using System.Collections.Generic;
using System.Linq;

using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Shared.CyveTorGrammar;
using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// This class gets the activities from the given timelines.
    /// </summary>
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;
        private readonly MTGrammarWrapper _queryParser;
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GoogleCalendarActivityFetcher"/> class.
        /// </summary>
        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, MTGrammarWrapper queryParser)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
            _queryParser = queryParser;
        }

        #endregion

        #region Public methods
        /// <summary>
        /// Return all the Activities from all the timelines in the timelines array passed by parameter.
        /// </summary>
        /// <param name="timelines">All the timelines of type where activities are going to be returned</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="query">The query filter</param>
        /// <param name="matchAdditionalData">Bool that shows if the additional data has to match with the query too</param>
        public IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            // An empty or null query matches every activity. Otherwise the matcher is built once
            // and applied to each activity.
            var queryMatcher = string.IsNullOrEmpty(query) ? null : new QueryToActivityMatcher(_queryParser, query);
            // endDate + 1 makes the end day inclusive: the range stops at the start of the day
            // after endDate. Each timeline must be a GoogleCalendarTimeline. The result is lazy,
            // so calendars are fetched only when it is enumerated, and fetched again on each
            // enumeration.
            return timelines.SelectMany(c =>  _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)c).TimelineKey, () => _timelineEntityFactory.Create<Oblatix.CyveTor.Plugins.Groups.Group>(c), () => _timelineEntityFactory.Create<Activity>(c),
                ((GoogleCalendarTimeline)c).CalendarsToShow, DateTimeHelper.AsStartDateTime(startDate), DateTimeHelper.AsStartDateTime(endDate + 1)))
                .Where(activity => queryMatcher == null || queryMatcher.IsSatisfiedBy(activity, matchAdditionalData));
        }
        #endregion
    }
}
