/*
 * Reads activities for a set of timelines from their databases, optionally filtered by a text
 * query. Timelines are grouped by the database parsed from each source address. Each group is read
 * over one connection opened with that database's path and password, fetching rows by timeline id
 * and date range before the query filter applies.
 */
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Common.Servers.Repositories;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Folders;
using Oblatix.CyveTor.Plugins.GroupLists;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.CyveTorGrammar;
using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.CyveTorDatabase
{
    public class CyveTorDatabaseActivityFetcher : IActivityFetcher
    {
        [NotNull]
        private readonly CyveTorDatabaseReader _databaseReader;
        [NotNull]
        private readonly MTGrammarWrapper _queryParser;
        [NotNull]
        private readonly IPasswordEncryptor _passwordEncryptor;

        public CyveTorDatabaseActivityFetcher([NotNull] CyveTorDatabaseReader databaseReader,
            [NotNull] MTGrammarWrapper queryParser,
            [NotNull] IPasswordEncryptor passwordEncryptor)
        {
            _databaseReader = databaseReader;
            _queryParser = queryParser;
            _passwordEncryptor = passwordEncryptor;
        }

        /// <summary>
        /// Runs lazily as an iterator, so no connection opens until the caller enumerates it. Each
        /// connection stays open while the caller consumes that database's activities. A null or
        /// empty query disables filtering.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query,
            bool matchAdditionalData)
        {
            var queryMatcher = string.IsNullOrEmpty(query)
                ? null
                : new QueryToActivityMatcher(_queryParser, query);

            var timelinesByDatabase = GroupTimelinesByDatabase(timelines);

            foreach (var timelineGrouping in timelinesByDatabase)
            {
                var databaseInfo = timelineGrouping.Key;

                // Keys are the timeline ids parsed from the source addresses. Two timelines
                // resolving to the same id in one database make ToDictionary throw.
                var timelinesById = timelineGrouping.Value.ToDictionary(x => x.Item2, x => x.Item1);
                // These caches are created fresh for each database, so entries keyed by id are
                // never shared between databases.
                var folderById = new Dictionary<int, Folder>();
                var groupById = new Dictionary<int, Group>();
                var groupListById = new Dictionary<int, GroupList>();

                using (var connection = _databaseReader.OpenConnection(databaseInfo.Path, databaseInfo.Password))
                {
                    var activityQuery = new ActivityQuery()
                        .WithTimelineIds(timelinesById.Keys.ToArray())
                        .WithFromDate(startDate)
                        .WithToDate(endDate)
                        .WithOrderByEndLocalDateDescending(true);

                    // The query filter runs per row during enumeration; matchAdditionalData is
                    // passed straight through to it.
                    var dbActivities = _databaseReader.GetActivities(connection, activityQuery, timelinesById, folderById,
                        groupById,
                        groupListById).Where(activity => queryMatcher == null
                                                         || queryMatcher.IsSatisfiedBy(activity, matchAdditionalData));

                    foreach (var activity in dbActivities)
                        yield return activity;

                    // Reached only if the caller enumerates to the end; otherwise the using block
                    // disposes the connection when the iterator is disposed.
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Timelines whose parsed Database values compare equal land in one group and therefore
        /// share a connection.
        /// </summary>
        private Dictionary<CyveTorDatabaseInfo, Tuple<Timeline, int>[]> GroupTimelinesByDatabase(
            IEnumerable<Timeline> timelines)
        {
            return
                timelines.Select(t => new {Timeline = t, Info = CyveTorDatabaseTimelineInfo.Parse(t.SourceAddress, _passwordEncryptor)})
                    .GroupBy(x => x.Info.Database)
                    .ToDictionary(g => g.Key, g => g.Select(t => Tuple.Create(t.Timeline, t.Info.TimelineId)).ToArray());
        }
    }
}
