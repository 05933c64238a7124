/*
 * Builds the two SQL commands for the local tag timeline, each bound to a TimelineId parameter.
 */
using System.Data;
using Oblatix.CyveTor.Common.DataAccess;
using Oblatix.CyveTor.Shared.Database;

namespace Oblatix.CyveTor.Common.TagSources.LocalTagTimeline
{
    public class SqlLocalTagTimelineCommands : IDbLocalTagTimelineCommands
    {
        private readonly IDbCommandFactory _commandFactory;

        public SqlLocalTagTimelineCommands(IDbCommandFactory commandFactory)
        {
            _commandFactory = commandFactory;
        }

        public IDbCommand CreateGetCurrentTimestamp(int timelineId)
        {
            // Takes the largest UpdatedTimestamp over the timeline's activities, groups and group
            // lists, plus DeletedTimestamp of its deleted entities, so deletions also move the
            // result; union drops duplicate maxima and the outer max ignores NULLs from empty
            // tables.
            var dbCommand = _commandFactory.CreateCommand("select max(UpdatedTimestamp) from (select max(UpdatedTimestamp) UpdatedTimestamp from Activity where TimelineId = @TimelineId union select max(UpdatedTimestamp) UpdatedTimestamp from [Group] where TimelineId = @TimelineId union select max(UpdatedTimestamp) UpdatedTimestamp from GroupList where TimelineId = @TimelineId union select max(DeletedTimestamp) UpdatedTimestamp from DeletedEntity where TimelineId = @TimelineId ) t ");
            dbCommand.AddParameter("TimelineId", timelineId, ParameterDirection.Input);
            return dbCommand;
        }

        public IDbCommand CreateGetDistinctTagsWithNotes(int timelineId)
        {
            // One row per distinct group list and text pair, with its newest update time; notes
            // are parsed from TextData later, in memory.
            var sql = "select GroupListId, TextData, max(UpdatedTimestamp) MaxUpdatedTimestamp from Activity where TimelineId = @TimelineId group by GroupListId, TextData";
            var dbCommand = _commandFactory.CreateCommand(sql);
            dbCommand.AddParameter("TimelineId", timelineId, ParameterDirection.Input);

            return dbCommand;
        }
    }
}
