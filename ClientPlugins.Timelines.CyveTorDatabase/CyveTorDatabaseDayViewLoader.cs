/*
 * Loads day-view data for timelines stored in local CyveTor database files and fetches changes
 * made since a timestamp. Both public methods group the requested timelines by the database that
 * each timeline's source address names. They then start one background task per database, so a
 * callback fires once for each database, possibly concurrently, and never fires if no timelines
 * were passed. A loaded result holds the activities in a date range and all folders. An update
 * result holds the entities changed or deleted after the oldest timestamp the caller passed. Each
 * result also carries the database's current timestamp, which a caller can pass back in a later
 * update request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.CyveTor.Client.Views.DayView;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Common.ActivityTimelines.DeletedEntities;
using Oblatix.CyveTor.Common.Servers.Repositories;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Folders;
using Oblatix.CyveTor.Plugins.GroupLists;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared;

namespace ClientPlugins.Timelines.CyveTorDatabase
{
    public class CyveTorDatabaseDayViewLoader : IDayViewLoader, IDayViewUpdater
    {
        /// <summary>
        /// Opens connections and runs the entity queries; every query below goes through it.
        /// </summary>
        private readonly CyveTorDatabaseReader _databaseReader;
        /// <summary>
        /// Passed to the address parser so that it can recover each database's password from a
        /// timeline's source address.
        /// </summary>
        private readonly IPasswordEncryptor _passwordEncryptor;

        public CyveTorDatabaseDayViewLoader(CyveTorDatabaseReader databaseReader, IPasswordEncryptor passwordEncryptor)
        {
            _databaseReader = databaseReader;
            _passwordEncryptor = passwordEncryptor;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // Parsing happens on the caller's thread, so a malformed source address throws here,
            // before any task starts.
            var groupedTimelines = GroupTimelinesByDatabase(timelinesWithTimestamps.Keys);
            foreach (var databaseTimelinesKv in groupedTimelines)
            {
                var databaseInfo = databaseTimelinesKv.Key;
                // Maps each timeline's id inside the database to the client Timeline. If two
                // timelines point at the same database timeline, ToDictionary throws on the
                // caller's thread.
                var databaseTimelines = databaseTimelinesKv.Value.ToDictionary(t => t.Item2, t => t.Item1);

                Task.Factory.StartNew(() =>
                {
                    // These caches stay empty in a full load; GetActivities receives them only
                    // because its signature needs them.
                    var loadedFolders = new Dictionary<int, Folder>();
                    var loadedGroups = new Dictionary<int, Group>();
                    var loadedGroupLists = new Dictionary<int, GroupList>();

                    Dictionary<Timeline, DayViewLoadResult> result;
                    Exception exception = null;

                    try
                    {
                        using (var connection = _databaseReader.OpenConnection(databaseInfo.Path, databaseInfo.Password))
                        {
                            // The timestamp is read before the queries, so any change written
                            // during the load is later than it and will appear in the next update
                            // request.
                            var currentTimestamp = _databaseReader.GetTimestamp(connection);

                            // Widens the requested range to whole days at both ends. The
                            // timestamps that callers pass are not used in a full load.
                            var activityQuery = new ActivityQuery()
                                .WithTimelineIds(databaseTimelines.Keys.ToArray())
                                .WithFromDate(fromLocalTime.AsStartDate())
                                .WithToDate(toLocalTime.AsEndDate());

                            // Activities are keyed by the TimelineId of the Timeline each one
                            // carries. This is the same key that the result lookup below reads
                            // from each client Timeline.
                            var activities = _databaseReader
                                .GetActivities(connection, activityQuery, databaseTimelines, loadedFolders, loadedGroups, loadedGroupLists)
                                .GroupBy(a => a.Timeline.TimelineId)
                                .ToDictionary(g => g.Key, g => g.ToArray());

                            // Folders are not limited to the date range; every folder of the
                            // requested timelines is returned.
                            var folders = _databaseReader
                                .GetFolders(connection, new FolderQuery().WithTimelineIds(activityQuery.TimelineIds), databaseTimelines)
                                .GroupBy(f => f.Timeline.TimelineId)
                                .ToDictionary(g => g.Key, g => g.ToArray());

                            // Every timeline of this database gets an entry. A timeline with no
                            // rows gets empty arrays rather than a missing key.
                            result = databaseTimelines
                                .Values
                                .ToDictionary(t => t, t => new DayViewLoadResult(
                                    activities.ContainsKey(t.TimelineId) ? activities[t.TimelineId] : new Activity[0],
                                    folders.ContainsKey(t.TimelineId) ? folders[t.TimelineId] : new Folder[0],
                                    currentTimestamp)
                                );

                            connection.Close();
                        }

                    }
                    catch (Exception e)
                    {
                        // On any failure, every timeline of this database maps to null, and the
                        // exception goes with it. Timelines in other databases are loaded by their
                        // own tasks and are unaffected.
                        result = databaseTimelines.Values.ToDictionary(t => t, t => (DayViewLoadResult)null);
                        exception = e;
                    }

                    // The callback runs on the background task thread, not the caller's thread.
                    onLoadComplete(result, exception);

                });
            }
        }

        public void BeginGetUpdates(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewUpdateResult>, Exception> onGetUpdatesComplete, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            var groupedTimelines = GroupTimelinesByDatabase(timelinesWithTimestamps.Keys);
            foreach (var databaseTimelinesKv in groupedTimelines)
            {
                var databaseInfo = databaseTimelinesKv.Key;
                var databaseTimelines = databaseTimelinesKv.Value.ToDictionary(t => t.Item2, t => t.Item1);

                Task.Factory.StartNew(() =>
                {
                    var loadedFolders = new Dictionary<int, Folder>();
                    var loadedGroups = new Dictionary<int, Group>();
                    var loadedGroupLists = new Dictionary<int, GroupList>();

                    try
                    {
                        using (var connection = _databaseReader.OpenConnection(databaseInfo.Path, databaseInfo.Password))
                        {
                            var currentTimestamp = _databaseReader.GetTimestamp(connection);

                            var timelineIds = databaseTimelines.Keys.ToArray();
                            // Each value is unboxed as int?, and Min skips nulls. For timestamps
                            // A=120, B=95 and C=null, the query uses 95, so A may also receive
                            // entities changed between 95 and 120. If all values are null,
                            // minTimestamp is null. A value that is not an int throws, which
                            // produces the all-null failure result.
                            var minTimestamp = databaseTimelines.Values.Min(t => (int?)timelinesWithTimestamps[t]);

                            var deletedEntitiesQuery = new DeletedEntityQuery().WithTimelineIds(timelineIds).WithDeletedAfterTimestamp(minTimestamp);
                            var deletedEntities = _databaseReader.GetDeletedEntities(connection, deletedEntitiesQuery);
                            // One query fetches all deleted entities, which are then split by
                            // type. Each type ends up in a map from client TimelineId to entity
                            // ids as strings.
                            var deletedActivityIds = GroupDeletedEntitiesByTimeline(deletedEntities.Where(de => de.EntityType == DeletedEntityType.Activity), databaseTimelines);
                            var deletedGroupIds = GroupDeletedEntitiesByTimeline(deletedEntities.Where(de => de.EntityType == DeletedEntityType.Group), databaseTimelines);
                            var deletedGroupListIds = GroupDeletedEntitiesByTimeline(deletedEntities.Where(de => de.EntityType == DeletedEntityType.GroupList), databaseTimelines);
                            var deletedFolderIds = GroupDeletedEntitiesByTimeline(deletedEntities.Where(de => de.EntityType == DeletedEntityType.Folder), databaseTimelines);

                            // The order matters: folders first, then groups, group lists and
                            // activities. Each later reader receives the caches filled by the
                            // earlier steps.
                            var foldersQuery = new FolderQuery().WithTimelineIds(timelineIds).WithUpdatedAfterTimestamp(minTimestamp);
                            var updatedFolders = GroupEntitiesByTimeline(_databaseReader.GetFolders(connection, foldersQuery, databaseTimelines));
                            // Stores the updated folders by FolderId so that GetGroups,
                            // GetGroupLists and GetActivities can draw on them.
                            loadedFolders.AddRange(updatedFolders.SelectMany(kv => kv.Value).Select(f => new KeyValuePair<int, Folder>(f.FolderId, f)));

                            var groupsQuery = new GroupQuery().WithTimelineIds(timelineIds).WithUpdatedAfterTimestamp(minTimestamp);
                            var updatedGroups = GroupEntitiesByTimeline(_databaseReader.GetGroups(connection, groupsQuery, databaseTimelines, loadedFolders));
                            loadedGroups.AddRange(updatedGroups.SelectMany(kv => kv.Value).Select(g => new KeyValuePair<int, Group>(g.GroupId, g)));

                            var groupListsQuery = new GroupListQuery().WithTimelineIds(timelineIds).WithUpdatedAfterTimestamp(minTimestamp);
                            // Group lists receive both the folder cache and the group cache, since
                            // groups were filled in the step before.
                            var updatedGroupLists = GroupEntitiesByTimeline(_databaseReader.GetGroupLists(connection, groupListsQuery, databaseTimelines, loadedFolders, loadedGroups));
                            loadedGroupLists.AddRange(updatedGroupLists.SelectMany(kv => kv.Value).Select(gl => new KeyValuePair<int, GroupList>(gl.GroupListId, gl)));

                            var activitiesQuery = new ActivityQuery().WithTimelineIds(timelineIds).WithUpdatedAfterTimestamp(minTimestamp);
                            // Activities come last because GetActivities takes all three caches.
                            var updatedActivities = GroupEntitiesByTimeline(_databaseReader.GetActivities(connection, activitiesQuery, databaseTimelines, loadedFolders, loadedGroups, loadedGroupLists));
                            // The connection is closed before the callback runs, so the database
                            // is not held open while the caller processes the result.
                            connection.Close();

                            // As in a full load, every timeline gets an entry, with empty arrays
                            // for kinds that have no changes. The null exception marks success.
                            onGetUpdatesComplete(
                                databaseTimelines.Values.ToDictionary(t => t, t => new DayViewUpdateResult(
                                        updatedActivities.ContainsKey(t.TimelineId) ? updatedActivities[t.TimelineId] : new Activity[0],
                                        deletedActivityIds.ContainsKey(t.TimelineId) ? deletedActivityIds[t.TimelineId] : new string[0],
                                        updatedGroups.ContainsKey(t.TimelineId) ? updatedGroups[t.TimelineId] : new Group[0],
                                        deletedGroupIds.ContainsKey(t.TimelineId) ? deletedGroupIds[t.TimelineId] : new string[0],
                                        updatedGroupLists.ContainsKey(t.TimelineId) ? updatedGroupLists[t.TimelineId] : new GroupList[0],
                                        deletedGroupListIds.ContainsKey(t.TimelineId) ? deletedGroupListIds[t.TimelineId] : new string[0],
                                        updatedFolders.ContainsKey(t.TimelineId) ? updatedFolders[t.TimelineId] : new Folder[0],
                                        deletedFolderIds.ContainsKey(t.TimelineId) ? deletedFolderIds[t.TimelineId] : new string[0],
                                        currentTimestamp)
                                    ),
                                null);
                        }
                    }
                    catch (Exception e)
                    {
                        // On failure, every timeline of this database maps to null, and the
                        // exception is passed on.
                        onGetUpdatesComplete(databaseTimelines.Values.ToDictionary(t => t, t => (DayViewUpdateResult)null), e);
                    }
                });
            }
        }

        /// <summary>
        /// Returns, for each parsed database, the client Timelines paired with their timeline ids
        /// inside that database. Grouping depends on how CyveTorDatabaseInfo compares as a key.
        /// </summary>
        private Dictionary<CyveTorDatabaseInfo, Tuple<Timeline, int>[]> GroupTimelinesByDatabase(IEnumerable<Timeline> timelines)
        {
            return timelines
                .Select(t => new { Timeline = t, Info = CyveTorDatabaseTimelineInfo.Parse(t.SourceAddress, _passwordEncryptor) })
                .GroupBy(x => x.Info.Database)
                .ToDictionary(g => g.Key, g => g.Select(t => Tuple.Create(t.Timeline, t.Info.TimelineId)).ToArray());
        }

        /// <summary>
        /// Converts each deleted entity's database timeline id into the client Timeline's
        /// TimelineId through the given map. An id missing from the map throws
        /// KeyNotFoundException. Entity ids are returned as strings to match the update result.
        /// </summary>
        private static Dictionary<int, string[]> GroupDeletedEntitiesByTimeline(IEnumerable<DeletedEntity> deletedEntities, Dictionary<int, Timeline> timelinesByDatabaseId)
        {
            return deletedEntities
                .GroupBy(da => timelinesByDatabaseId[da.TimelineId].TimelineId)
                .ToDictionary(g => g.Key, g => g.Select(de => de.EntityId.ToString()).ToArray());
        }

        /// <summary>
        /// Buckets entities by their Timeline's TimelineId. Timelines with no entities get no key,
        /// so callers check ContainsKey.
        /// </summary>
        private static Dictionary<int, TEntity[]> GroupEntitiesByTimeline<TEntity>(IEnumerable<TEntity> entities)
            where TEntity : TimelineEntity
        {
            return entities
                .GroupBy(a => a.Timeline.TimelineId)
                .ToDictionary(g => g.Key, g => g.ToArray());
        }
    }
}
