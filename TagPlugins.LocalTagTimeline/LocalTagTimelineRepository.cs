/*
 * Reads tag data from the local timeline named "CyveTor/Tags" and turns it into tag source items.
 * GetCurrentTimestamp gives the newest update or delete timestamp on that timeline, which callers
 * compare with a cached value. GetTagSourceItems pairs every group list with the distinct notes
 * recorded against it. The timeline id is looked up once, on first use, and then reused.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Common.ActivityTimelines.Timelines;
using Oblatix.CyveTor.Common.DataAccess;
using Oblatix.CyveTor.Common.Infrastructure.UnitOfWork;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.GroupLists;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Plugins.Timelines.Tags;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Common.TagSources.LocalTagTimeline
{
    public class LocalTagTimelineRepository
    {
        private readonly Lazy<int> _lazyTagTimelineId;
        private readonly IDbGateway _dbGateway;
        private readonly IDbLocalTagTimelineCommands _dbCommands;
        private readonly Func<IUnitOfWork> _createUnitOfWork;
        private readonly IGroupListRepository _groupListRepository;

        public LocalTagTimelineRepository(
            IDbGateway dbGateway, 
            IDbLocalTagTimelineCommands dbCommands, 
            ITimelineRepository timelineRepository, 
            Func<IUnitOfWork> createUnitOfWork, 
            IGroupListRepository groupListRepository)
        {
            _dbGateway = dbGateway;
            _dbCommands = dbCommands;
            _createUnitOfWork = createUnitOfWork;
            _groupListRepository = groupListRepository;

            // Deferred so the timeline lookup runs only when a query first needs it, not when the
            // repository is built.
            _lazyTagTimelineId = new Lazy<int>(() => timelineRepository.GetLocalTimeline("CyveTor/Tags").TimelineId);
        }

        public int? GetCurrentTimestamp()
        {
            // A timeline with no rows in any of the queried tables gives a SQL NULL here.
            return _dbGateway.ExecuteNullableScalar<int>(_dbCommands.CreateGetCurrentTimestamp(_lazyTagTimelineId.Value));
        }

        public TagSourceItemWithUpdatedTimestamp[] GetTagSourceItems()
        {
            using (var unitOfWork = _createUnitOfWork())
            {
                // Each row holds GroupListId, TextData and the newest UpdatedTimestamp for that
                // pair.
                var tagsWithNotesJoinedByGroupListId =
                    _dbGateway.ExecuteQuery<int, string, int>(_dbCommands.CreateGetDistinctTagsWithNotes(_lazyTagTimelineId.Value))
                    .ToArray();
                // With no activities at all the result is empty, even if group lists exist.
                if (tagsWithNotesJoinedByGroupListId.Length == 0)
                {
                    return new TagSourceItemWithUpdatedTimestamp[0];
                }

                // Rows are grouped by group list, then again by the Notes parsed from each
                // TextData, keeping the newest timestamp per note. Example: rows (5, a, 10) and
                // (5, b, 12), where both texts parse to the same Notes, give one entry for group
                // list 5 with that note and timestamp 12.
                var tagsWithNotesGroupedByGroupListId = tagsWithNotesJoinedByGroupListId.GroupBy(t => t.Entity1).Select(
                    g => new
                            {
                                GroupListId = g.Key, 
                                NotesWithTimestamps =
                    g.GroupBy(t => new TextDataSerializer<TagActivityTextData> { TextData = t.Entity2 }.Data.Notes).Select(
                        g1 => Tuple.Create<string, int?>(g1.Key, g1.Max(t => t.Entity3))).ToArray()
                }).ToDictionary(x => x.GroupListId, x => x.NotesWithTimestamps);

                var groupLists = _groupListRepository.Get(new GroupListQuery());

                // Completed after both reads; the items below are built in memory only.
                unitOfWork.Complete();

                return groupLists.SelectMany(
                    gl =>
                    {
                        // A group list with no activities still yields one item, with null notes
                        // and a null timestamp.
                        var notesWithTimestamps = tagsWithNotesGroupedByGroupListId.GetValueOrDefault(gl.GroupListId) ??
                                                  new[] { new Tuple<string, int?>(null, null) };
                        return notesWithTimestamps.Select(
                            n =>
                            new TagSourceItemWithUpdatedTimestamp
                            {
                                Tags = gl.Select(gl1 => gl1.DisplayName).ToArray(),
                                Notes = n.Item1,
                                UpdatedTimestamp = n.Item2
                            });
                    }).ToArray();
            }
        }
    }
}
