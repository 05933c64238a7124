// Stand-in for the CyveTor client's entity queries over its database tables: the query objects,
// the table rows (Db*), the SQL select commands, the translators of rows into timeline entities,
// and the text match of the search query.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Oblatix.CyveTor.Common.ActivityTimelines.Activities.ActivityTable;
using Oblatix.CyveTor.Common.ActivityTimelines.DeletedEntities;
using Oblatix.CyveTor.Common.ActivityTimelines.DeletedEntities.DeletedEntityTable;
using Oblatix.CyveTor.Common.ActivityTimelines.Folders.FolderTable;
using Oblatix.CyveTor.Common.ActivityTimelines.GroupLists.GroupListItemTable;
using Oblatix.CyveTor.Common.ActivityTimelines.GroupLists.GroupListTable;
using Oblatix.CyveTor.Common.ActivityTimelines.Groups.GroupTable;
using Oblatix.CyveTor.Common.ActivityTimelines.Timelines.TimelineTable;
using Oblatix.CyveTor.Common.Core;
using Oblatix.CyveTor.Common.DataAccess;
using Oblatix.CyveTor.Common.DocumentDb.DocumentTable;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Folders;
using Oblatix.CyveTor.Plugins.GroupLists;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Plugins.Activities
{
    public class ActivityQuery
    {
        public int[] TimelineIds { get; private set; }
        public int? FromDate { get; private set; }
        public int? ToDate { get; private set; }
        public int? UpdatedAfterTimestamp { get; private set; }
        public bool OrderByEndLocalDateDescending { get; private set; }

        public ActivityQuery WithTimelineIds(int[] timelineIds)
        {
            TimelineIds = timelineIds;
            return this;
        }

        public ActivityQuery WithFromDate(int fromDate)
        {
            FromDate = fromDate;
            return this;
        }

        public ActivityQuery WithToDate(int toDate)
        {
            ToDate = toDate;
            return this;
        }

        public ActivityQuery WithUpdatedAfterTimestamp(int? timestamp)
        {
            UpdatedAfterTimestamp = timestamp;
            return this;
        }

        public ActivityQuery WithOrderByEndLocalDateDescending(bool descending)
        {
            OrderByEndLocalDateDescending = descending;
            return this;
        }
    }
}

namespace Oblatix.CyveTor.Plugins.Groups
{
    public class GroupQuery
    {
        public int[] TimelineIds { get; private set; }
        public int[] GroupIds { get; private set; }
        public int? UpdatedAfterTimestamp { get; private set; }

        public GroupQuery WithTimelineIds(int[] timelineIds)
        {
            TimelineIds = timelineIds;
            return this;
        }

        public GroupQuery WithGroupIds(int[] groupIds)
        {
            GroupIds = groupIds;
            return this;
        }

        public GroupQuery WithUpdatedAfterTimestamp(int? timestamp)
        {
            UpdatedAfterTimestamp = timestamp;
            return this;
        }
    }
}

namespace Oblatix.CyveTor.Plugins.Folders
{
    public class FolderQuery
    {
        public int[] TimelineIds { get; private set; }
        public int[] FolderIds { get; private set; }
        public int? UpdatedAfterTimestamp { get; private set; }

        public FolderQuery WithTimelineIds(int[] timelineIds)
        {
            TimelineIds = timelineIds;
            return this;
        }

        public FolderQuery WithFolderIds(int[] folderIds)
        {
            FolderIds = folderIds;
            return this;
        }

        public FolderQuery WithUpdatedAfterTimestamp(int? timestamp)
        {
            UpdatedAfterTimestamp = timestamp;
            return this;
        }
    }
}

namespace Oblatix.CyveTor.Plugins.GroupLists
{
    public class GroupListQuery
    {
        public int[] TimelineIds { get; private set; }
        public int[] GroupListIds { get; private set; }
        public int? UpdatedAfterTimestamp { get; private set; }

        public GroupListQuery WithTimelineIds(int[] timelineIds)
        {
            TimelineIds = timelineIds;
            return this;
        }

        public GroupListQuery WithGroupListIds(int[] groupListIds)
        {
            GroupListIds = groupListIds;
            return this;
        }

        public GroupListQuery WithUpdatedAfterTimestamp(int? timestamp)
        {
            UpdatedAfterTimestamp = timestamp;
            return this;
        }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.DeletedEntities
{
    public enum DeletedEntityType
    {
        Activity,
        Group,
        GroupList,
        Folder
    }

    public class DeletedEntity
    {
        public int TimelineId { get; set; }
        public DeletedEntityType EntityType { get; set; }
        public int EntityId { get; set; }
    }

    public class DeletedEntityQuery
    {
        public int[] TimelineIds { get; private set; }
        public int? DeletedAfterTimestamp { get; private set; }

        public DeletedEntityQuery WithTimelineIds(int[] timelineIds)
        {
            TimelineIds = timelineIds;
            return this;
        }

        public DeletedEntityQuery WithDeletedAfterTimestamp(int? timestamp)
        {
            DeletedAfterTimestamp = timestamp;
            return this;
        }
    }

    public interface IDbDeletedEntityCommands
    {
        IDbCommand SelectDeletedEntities(DeletedEntityQuery query);
    }

    public class DeletedEntityRepositoryEntityTranslator
    {
        public DeletedEntity CreateDeletedEntity(DbDeletedEntity dbDeletedEntity)
        {
            return new DeletedEntity
            {
                TimelineId = dbDeletedEntity.TimelineId,
                EntityType = (DeletedEntityType)dbDeletedEntity.EntityType,
                EntityId = dbDeletedEntity.EntityId
            };
        }
    }
}

// The rows of the tables, a property for each column that is read.
namespace Oblatix.CyveTor.Common.ActivityTimelines.Activities.ActivityTable
{
    public class DbActivity
    {
        public int ActivityId { get; set; }
        public int TimelineId { get; set; }
        public int? GroupId { get; set; }
        public int? GroupListId { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string AdditionalData { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.Groups.GroupTable
{
    public class DbGroup
    {
        public int GroupId { get; set; }
        public int TimelineId { get; set; }
        public int? FolderId { get; set; }
        public string SourceId { get; set; }
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public int Color { get; set; }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.GroupLists.GroupListTable
{
    public class DbGroupList
    {
        public int GroupListId { get; set; }
        public int TimelineId { get; set; }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.GroupLists.GroupListItemTable
{
    public class DbGroupListItem
    {
        public int GroupListId { get; set; }
        public int GroupId { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.Folders.FolderTable
{
    public class DbFolder
    {
        public int FolderId { get; set; }
        public int TimelineId { get; set; }
        public string SourceId { get; set; }
        public string Key { get; set; }
        public string DisplayName { get; set; }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.DeletedEntities.DeletedEntityTable
{
    public class DbDeletedEntity
    {
        public int TimelineId { get; set; }
        public int EntityType { get; set; }
        public int EntityId { get; set; }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.Timelines.TimelineTable
{
    public class DbTimeline
    {
        public int TimelineId { get; set; }
        public string TypeName { get; set; }
        public string GenericTypeName { get; set; }
        public string SourceTypeName { get; set; }
        public string DisplayName { get; set; }
        public string SourceAddress { get; set; }
        public string TextData { get; set; }
        public int UpdateInterval { get; set; }
    }
}

namespace Oblatix.CyveTor.Common.DocumentDb.DocumentTable
{
    public class DbDocument
    {
        public string DocumentType { get; set; }
        public string Data { get; set; }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.Activities
{
    public interface IDbActivityCommands
    {
        IEnumerable<IDbCommand> SelectActivities(ActivityQuery query);
    }

    public class ActivityRepositoryEntityTranslator : EntityTranslator
    {
        public ActivityRepositoryEntityTranslator(ITimelineEntityFactory entityFactory) : base(entityFactory)
        {
        }

        public Activity CreateActivity(DbActivity dbActivity, Dictionary<int, Timeline> timelines, Dictionary<int, Group> groups, Dictionary<int, GroupList> groupLists)
        {
            var activity = Create(timelines, dbActivity.TimelineId, () => new Activity());
            activity.ActivityId = dbActivity.ActivityId;
            activity.SourceId = dbActivity.SourceId;
            activity.DisplayName = dbActivity.DisplayName;
            activity.AdditionalData = dbActivity.AdditionalData;
            activity.StartTime = dbActivity.StartTime;
            activity.EndTime = dbActivity.EndTime;
            activity.IsActive = dbActivity.IsActive;
            activity.Group = dbActivity.GroupId == null ? null : groups.GetValueOrDefault(dbActivity.GroupId.Value);
            activity.GroupList = dbActivity.GroupListId == null ? null : groupLists.GetValueOrDefault(dbActivity.GroupListId.Value);
            return activity;
        }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.Groups
{
    public interface IDbGroupCommands
    {
        IEnumerable<IDbCommand> SelectGroups(GroupQuery query);
    }

    public class GroupRepositoryEntityTranslator : EntityTranslator
    {
        public GroupRepositoryEntityTranslator(ITimelineEntityFactory entityFactory) : base(entityFactory)
        {
        }

        public Group CreateGroup(DbGroup dbGroup, Dictionary<int, Timeline> timelines, Dictionary<int, Folder> folders)
        {
            var group = Create(timelines, dbGroup.TimelineId, () => new Group());
            group.GroupId = dbGroup.GroupId;
            group.SourceId = dbGroup.SourceId;
            group.Key = dbGroup.Key;
            group.DisplayName = dbGroup.DisplayName;
            group.Color = dbGroup.Color;
            group.Folder = dbGroup.FolderId == null ? null : folders.GetValueOrDefault(dbGroup.FolderId.Value);
            return group;
        }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.GroupLists
{
    public interface IDbGroupListCommands
    {
        IEnumerable<IDbCommand> SelectGroupLists(GroupListQuery query);
        IEnumerable<IDbCommand> SelectGroupListItems(int[] groupListIds);
    }

    public class GroupListRepositoryEntityTranslator : EntityTranslator
    {
        public GroupListRepositoryEntityTranslator(ITimelineEntityFactory entityFactory) : base(entityFactory)
        {
        }

        /// <summary>The group list with the groups of its items (null: none) in their display order.</summary>
        public GroupList CreateGroupList(DbGroupList dbGroupList, DbGroupListItem[] items, Dictionary<int, Timeline> timelines, Dictionary<int, Group> groups)
        {
            var groupList = Create(timelines, dbGroupList.TimelineId, () => new GroupList());
            groupList.GroupListId = dbGroupList.GroupListId;
            groupList.Groups.AddRange((items ?? new DbGroupListItem[0]).OrderBy(i => i.DisplayOrder).Select(i => groups.GetValueOrDefault(i.GroupId)).Where(g => g != null));
            return groupList;
        }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.Folders
{
    public interface IDbFolderCommands
    {
        IEnumerable<IDbCommand> SelectFolders(FolderQuery query);
    }

    public class FolderRepositoryEntityTranslator : EntityTranslator
    {
        public FolderRepositoryEntityTranslator(ITimelineEntityFactory entityFactory) : base(entityFactory)
        {
        }

        public Folder CreateFolder(DbFolder dbFolder, Dictionary<int, Timeline> timelines)
        {
            var folder = Create(timelines, dbFolder.TimelineId, () => new Folder());
            folder.FolderId = dbFolder.FolderId;
            folder.SourceId = dbFolder.SourceId;
            folder.Key = dbFolder.Key;
            folder.DisplayName = dbFolder.DisplayName;
            return folder;
        }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.Timelines
{
    public interface IDbTimelineCommands
    {
        IDbCommand SelectTimelines(object query);
    }

    /// <summary>Makes a timeline of a row through the factory of its type.</summary>
    public class TimelineRepositoryEntityTranslator
    {
        private readonly ITimelineFactory _timelineFactory;

        public TimelineRepositoryEntityTranslator(ITimelineFactory timelineFactory)
        {
            _timelineFactory = timelineFactory;
        }

        public Timeline CreateTimeline(DbTimeline dbTimeline)
        {
            var timeline = _timelineFactory.Create(dbTimeline.TypeName, dbTimeline.GenericTypeName);
            timeline.TimelineId = dbTimeline.TimelineId;
            timeline.SourceTypeName = dbTimeline.SourceTypeName;
            timeline.DisplayName = dbTimeline.DisplayName;
            timeline.SourceAddress = dbTimeline.SourceAddress;
            timeline.TextData = dbTimeline.TextData;
            timeline.UpdateInterval = TimeSpan.FromSeconds(dbTimeline.UpdateInterval);
            return timeline;
        }
    }
}

namespace Oblatix.CyveTor.Common.DocumentDb
{
    public class DatabaseSettings
    {
    }

    public interface IDbDocumentCommands
    {
        IEnumerable<IDbCommand> SelectDocuments(string documentType, object query);
    }

    /// <summary>Documents are objects kept as XML under the name of their type.</summary>
    public class DocumentRepositoryEntityTranslator
    {
        public string DocumentType<T>()
        {
            return typeof(T).FullName;
        }

        public T CreateDocument<T>(DbDocument dbDocument)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(dbDocument.Data));
        }
    }
}

namespace Oblatix.CyveTor.Common.DataAccess
{
    /// <summary>Makes the entities of a timeline by the entity factories of its type.</summary>
    public abstract class EntityTranslator
    {
        private readonly ITimelineEntityFactory _entityFactory;

        protected EntityTranslator(ITimelineEntityFactory entityFactory)
        {
            _entityFactory = entityFactory;
        }

        protected T Create<T>(Dictionary<int, Timeline> timelines, int timelineId, Func<T> createPlain) where T : TimelineEntity
        {
            var timeline = timelines.GetValueOrDefault(timelineId);
            var entity = (timeline == null ? null : _entityFactory.Create<T>(timeline)) ?? createPlain();
            entity.Timeline = timeline;
            return entity;
        }
    }

    /// <summary>The select commands of the tables; ids, dates and timestamps are whole numbers written into the SQL.</summary>
    public class SqlSelectCommands : Common.ActivityTimelines.Activities.IDbActivityCommands, Common.ActivityTimelines.Groups.IDbGroupCommands,
        Common.ActivityTimelines.GroupLists.IDbGroupListCommands, Common.ActivityTimelines.Folders.IDbFolderCommands, IDbDeletedEntityCommands,
        Common.ActivityTimelines.Timelines.IDbTimelineCommands, DocumentDb.IDbDocumentCommands
    {
        private readonly IDbCommandFactory _commandFactory;

        public SqlSelectCommands(IDbCommandFactory commandFactory)
        {
            _commandFactory = commandFactory;
        }

        public IEnumerable<IDbCommand> SelectActivities(ActivityQuery query)
        {
            return new[]
            {
                Select("Activity", query.OrderByEndLocalDateDescending ? "EndLocalDate desc, EndTime desc" : "StartTime", In("TimelineId", query.TimelineIds),
                    query.FromDate == null ? null : "EndLocalDate >= " + query.FromDate, query.ToDate == null ? null : "StartLocalDate <= " + query.ToDate,
                    After("UpdatedTimestamp", query.UpdatedAfterTimestamp))
            };
        }

        public IEnumerable<IDbCommand> SelectGroups(GroupQuery query)
        {
            return new[] { Select("[Group]", "GroupId", In("TimelineId", query.TimelineIds), In("GroupId", query.GroupIds), After("UpdatedTimestamp", query.UpdatedAfterTimestamp)) };
        }

        public IEnumerable<IDbCommand> SelectGroupLists(GroupListQuery query)
        {
            return new[]
            {
                Select("GroupList", "GroupListId", In("TimelineId", query.TimelineIds), In("GroupListId", query.GroupListIds), After("UpdatedTimestamp", query.UpdatedAfterTimestamp))
            };
        }

        public IEnumerable<IDbCommand> SelectGroupListItems(int[] groupListIds)
        {
            return new[] { Select("GroupListItem", "GroupListId, DisplayOrder", In("GroupListId", groupListIds)) };
        }

        public IEnumerable<IDbCommand> SelectFolders(FolderQuery query)
        {
            return new[] { Select("Folder", "FolderId", In("TimelineId", query.TimelineIds), In("FolderId", query.FolderIds), After("UpdatedTimestamp", query.UpdatedAfterTimestamp)) };
        }

        public IDbCommand SelectDeletedEntities(DeletedEntityQuery query)
        {
            return Select("DeletedEntity", "DeletedTimestamp", In("TimelineId", query.TimelineIds), After("DeletedTimestamp", query.DeletedAfterTimestamp));
        }

        public IDbCommand SelectTimelines(object query)
        {
            return Select("Timeline", "TimelineId");
        }

        public IEnumerable<IDbCommand> SelectDocuments(string documentType, object query)
        {
            var command = Select("Document", "DocumentId", "DocumentType = @DocumentType");
            Shared.Database.DbCommandExtensions.AddParameter(command, "DocumentType", documentType, ParameterDirection.Input);
            return new[] { command };
        }

        private IDbCommand Select(string table, string orderBy, params string[] conditions)
        {
            var where = conditions.Where(c => c != null).ToArray();
            return _commandFactory.CreateCommand("select * from " + table + (where.Length == 0 ? "" : " where " + string.Join(" and ", where)) + " order by " + orderBy);
        }

        private static string In(string column, int[] ids)
        {
            return ids == null ? null : column + " in (" + string.Join(", ", ids) + ")";
        }

        private static string After(string column, int? timestamp)
        {
            return timestamp == null ? null : column + " > " + timestamp;
        }
    }
}

namespace Oblatix.CyveTor.Shared.CyveTorGrammar
{
    /// <summary>The client's parser of its query language; the stand-in's matcher needs none of it.</summary>
    public class MTGrammarWrapper
    {
    }
}

namespace Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation
{
    /// <summary>Whether an activity matches a search query: the query's text, ignoring case, in its display name or, when asked, its additional data.</summary>
    public class QueryToActivityMatcher
    {
        private readonly string _query;

        public QueryToActivityMatcher(MTGrammarWrapper grammar, string query)
        {
            _query = query;
        }

        public bool IsSatisfiedBy(Activity activity, bool matchAdditionalData)
        {
            return Contains(activity.DisplayName) || (matchAdditionalData && Contains(activity.AdditionalData));
        }

        private bool Contains(string text)
        {
            return text != null && text.IndexOf(_query, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
