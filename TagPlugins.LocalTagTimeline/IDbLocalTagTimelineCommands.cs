/*
 * Builds the two database commands that the local tag timeline repository runs.
 */
using System.Data;

namespace Oblatix.CyveTor.Common.TagSources.LocalTagTimeline
{
    public interface IDbLocalTagTimelineCommands
    {
        IDbCommand CreateGetCurrentTimestamp(int timelineId);

        IDbCommand CreateGetDistinctTagsWithNotes(int timelineId);
    }
}
