/*
 * Reads timeline data from a SQL Server Compact database: activities, group lists, groups,
 * folders, deleted entities, local timelines, a settings document, the schema version and a
 * timestamp counter. Each getter runs its commands through Enumerate, which maps rows with the
 * reader configured for the row type, and then hands the rows to a translator. The higher-level
 * getters fill the caller's groups, folders and group lists dictionaries with any ids their rows
 * refer to but the dictionaries lack, so those dictionaries act as caches the caller reuses across
 * calls. OpenConnection checks a file's version against a version read once from a pooled
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Common.ActivityTimelines.Activities;
using Oblatix.CyveTor.Common.ActivityTimelines.Activities.ActivityTable;
using Oblatix.CyveTor.Common.ActivityTimelines.DeletedEntities;
using Oblatix.CyveTor.Common.ActivityTimelines.DeletedEntities.DeletedEntityTable;
using Oblatix.CyveTor.Common.ActivityTimelines.Folders;
using Oblatix.CyveTor.Common.ActivityTimelines.Folders.FolderTable;
using Oblatix.CyveTor.Common.ActivityTimelines.GroupLists;
using Oblatix.CyveTor.Common.ActivityTimelines.GroupLists.GroupListItemTable;
using Oblatix.CyveTor.Common.ActivityTimelines.GroupLists.GroupListTable;
using Oblatix.CyveTor.Common.ActivityTimelines.Groups;
using Oblatix.CyveTor.Common.ActivityTimelines.Groups.GroupTable;
using Oblatix.CyveTor.Common.ActivityTimelines.Timelines;
using Oblatix.CyveTor.Common.ActivityTimelines.Timelines.TimelineTable;
using Oblatix.CyveTor.Common.DataAccess;
using Oblatix.CyveTor.Common.DocumentDb;
using Oblatix.CyveTor.Common.DocumentDb.DocumentTable;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Folders;
using Oblatix.CyveTor.Plugins.GroupLists;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Logging;

namespace ClientPlugins.Timelines.CyveTorDatabase
{
	public class CyveTorDatabaseReader
	{
		private readonly IDatabaseManager _databaseManager;
		private readonly GatewayConfiguration _configuration;
		private readonly IDbActivityCommands _activityCommands;
		private readonly ActivityRepositoryEntityTranslator _activityEntityTranslator;
		private readonly IDbGroupListCommands _groupListCommands;
		private readonly GroupListRepositoryEntityTranslator _groupListEntityTranslator;
		private readonly IDbGroupCommands _groupCommands;
		private readonly GroupRepositoryEntityTranslator _groupEntityTranslator;
		private readonly IDbFolderCommands _folderCommands;
		private readonly FolderRepositoryEntityTranslator _folderEntityTranslator;
		private readonly IDbDeletedEntityCommands _deletedEntityCommands;
		private readonly DeletedEntityRepositoryEntityTranslator _deletedEntityTranslator;
		private readonly IDbTimelineCommands _timelineCommands;
		private readonly TimelineRepositoryEntityTranslator _timelineEntityTranslator;
		private readonly IDbDocumentCommands _documentCommands;
		private readonly DocumentRepositoryEntityTranslator _documentEntityTranslator;
		private readonly IDbConnectionPool _connectionPool;
		/// <summary>
		/// Filled on first use from a pooled connection. With PublicationOnly, concurrent first
		/// callers may each run the query but only one result is kept, and a thrown exception is
		/// not cached, so a later access retries.
		/// </summary>
		private readonly Lazy<int> _currentDatabaseVersion;

		public CyveTorDatabaseReader(IDatabaseManager databaseManager, GatewayConfiguration configuration,
			IDbActivityCommands activityCommands, ActivityRepositoryEntityTranslator activityEntityTranslator,
			IDbGroupListCommands groupListCommands, GroupListRepositoryEntityTranslator groupListEntityTranslator,
			IDbGroupCommands groupCommands, GroupRepositoryEntityTranslator groupEntityTranslator,
			IDbFolderCommands folderCommands, FolderRepositoryEntityTranslator folderEntityTranslator,
			IDbDeletedEntityCommands deletedEntityCommands, DeletedEntityRepositoryEntityTranslator deletedEntityTranslator,
			IDbTimelineCommands timelineCommands, TimelineRepositoryEntityTranslator timelineEntityTranslator,
			IDbDocumentCommands documentCommands, DocumentRepositoryEntityTranslator documentEntityTranslator,
			IDbConnectionPool connectionPool)
		{
			_databaseManager = databaseManager;
			_configuration = configuration;
			_activityCommands = activityCommands;
			_activityEntityTranslator = activityEntityTranslator;
			_groupListCommands = groupListCommands;
			_groupListEntityTranslator = groupListEntityTranslator;
			_groupCommands = groupCommands;
			_groupEntityTranslator = groupEntityTranslator;
			_folderCommands = folderCommands;
			_folderEntityTranslator = folderEntityTranslator;
			_deletedEntityCommands = deletedEntityCommands;
			_deletedEntityTranslator = deletedEntityTranslator;
			_timelineCommands = timelineCommands;
			_timelineEntityTranslator = timelineEntityTranslator;
			_documentCommands = documentCommands;
			_documentEntityTranslator = documentEntityTranslator;
			_connectionPool = connectionPool;
			_currentDatabaseVersion = new Lazy<int>(GetCurrentDatabaseVersion, LazyThreadSafetyMode.PublicationOnly);
		}

		/// <summary>
		/// Works in dependency order. Activities are read first, then missing groups are loaded
		/// (GetGroups also fills folders), then missing group lists (GetGroupLists may add more
		/// groups), and only then is each activity translated. The timelines dictionary is only
		/// read, never filled. Example: if activities refer to groups 5 and 7 and groups already
		/// holds 5, only group 7 is queried.
		/// </summary>
		public Activity[] GetActivities(SqlCeConnection connection, ActivityQuery query, Dictionary<int, Timeline> timelines, Dictionary<int, Folder> folders, Dictionary<int, Group> groups, Dictionary<int, GroupList> groupLists)
		{
			var dbActivities = Enumerate<DbActivity>(connection, _activityCommands.SelectActivities(query)).ToArray();
			if (dbActivities.Length == 0)
			{
				return new Activity[0];
			}

			// Rows with a null GroupId are skipped. Distinct makes sure an id shared by many
			// activities is requested once.
			var missingGroupIds = dbActivities.Where(g => g.GroupId != null && !groups.ContainsKey(g.GroupId.Value)).Select(g => g.GroupId.Value).Distinct().ToArray();
			if (missingGroupIds.Length > 0)
			{
				groups.AddRange(GetGroups(connection, new GroupQuery().WithGroupIds(missingGroupIds), timelines, folders)
					.Select(g => new KeyValuePair<int, Group>(g.GroupId, g)));
			}

			// Runs after the group step so that the same groups dictionary, now larger, is reused
			// by the group list loading.
			var missingGroupListIds = dbActivities.Where(g => g.GroupListId != null && !groupLists.ContainsKey(g.GroupListId.Value)).Select(g => g.GroupListId.Value).Distinct().ToArray();
			if (missingGroupListIds.Length > 0)
			{
				groupLists.AddRange(GetGroupLists(connection, new GroupListQuery().WithGroupListIds(missingGroupListIds), timelines, folders, groups)
					.Select(gl => new KeyValuePair<int, GroupList>(gl.GroupListId, gl)));
			}
            
			return dbActivities
				.Select(a => _activityEntityTranslator.CreateActivity(a, timelines, groups, groupLists)).ToArray();
		}

		/// <summary>
		/// Loads the lists, then their items, then any groups the items reference that the
		/// dictionary lacks, and finally translates each list together with its items.
		/// </summary>
		public GroupList[] GetGroupLists(SqlCeConnection connection, GroupListQuery query, Dictionary<int, Timeline> timelines, Dictionary<int, Folder> folders, Dictionary<int, Group> groups)
		{
			var dbGroupLists = Enumerate<DbGroupList>(connection, _groupListCommands.SelectGroupLists(query)).ToArray();

			if (dbGroupLists.Length == 0)
			{
				return new GroupList[0];
			}

			IEnumerable<DbGroupListItem> items;
			// With more than 1000 lists, every item is selected and filtered in memory through a
			// HashSet of the list ids, instead of passing the ids to the command. This branch
			// sorts explicitly by list id and then DisplayOrder. The other branch keeps whatever
			// order its command returns.
			if (dbGroupLists.Length > 1000)
			{
				var dbGroupListIds = new HashSet<int>(dbGroupLists.Select(gl => gl.GroupListId));
				items = Enumerate<DbGroupListItem>(connection, _groupListCommands.SelectGroupListItems(null))
					.Where(gl => dbGroupListIds.Contains(gl.GroupListId))
					.OrderBy(gl => gl.GroupListId)
					.ThenBy(gl => gl.DisplayOrder);
			}
			else
			{
				items = Enumerate<DbGroupListItem>(connection, _groupListCommands.SelectGroupListItems(dbGroupLists.Select(l => l.GroupListId).ToArray()));
			}

			// GroupBy keeps the source order within each key, so in the large branch each list's
			// array stays in DisplayOrder.
			var dbGroupListItems = items
				.GroupBy(i => i.GroupListId)
				.ToDictionary(g => g.Key, g => g.ToArray());

			// Every item carries a GroupId, so no null check is needed here, unlike the activity
			// and group steps.
			var missingGroupIds = dbGroupListItems.SelectMany(gi => gi.Value).Select(g => g.GroupId).Where(id => !groups.ContainsKey(id)).Distinct().ToArray();
			if (missingGroupIds.Length > 0)
			{
				groups.AddRange(GetGroups(connection, new GroupQuery().WithGroupIds(missingGroupIds), timelines, folders)
					.Select(g => new KeyValuePair<int, Group>(g.GroupId, g)));
			}

			// A list with no items is passed null for its items rather than an empty array.
			return dbGroupLists.Select(gl =>
				_groupListEntityTranslator.CreateGroupList(gl, dbGroupListItems.ContainsKey(gl.GroupListId) ? dbGroupListItems[gl.GroupListId] : null, timelines, groups)).ToArray();
		}

		/// <summary>
		/// Folders referenced by the groups are loaded before translation so that the translator
		/// can resolve them from the folders dictionary. Null FolderIds are skipped.
		/// </summary>
		public Group[] GetGroups(SqlCeConnection connection, GroupQuery query, Dictionary<int, Timeline> timelines, Dictionary<int, Folder> folders)
		{
			var dbGroups = Enumerate<DbGroup>(connection, _groupCommands.SelectGroups(query)).ToArray();
			if (dbGroups.Length == 0)
			{
				return new Group[0];
			}

			var missingFolderIds = dbGroups.Where(g => g.FolderId != null && !folders.ContainsKey(g.FolderId.Value)).Select(g => g.FolderId.Value).Distinct().ToArray();
			if (missingFolderIds.Length > 0)
			{
				folders.AddRange(GetFolders(connection, new FolderQuery().WithFolderIds(missingFolderIds), timelines)
					.Select(f => new KeyValuePair<int, Folder>(f.FolderId, f)));
			}

			return dbGroups.Select(g => _groupEntityTranslator.CreateGroup(g, timelines, folders)).ToArray();
		}

		/// <summary>
		/// Folders are not cached or filtered here. Each row is translated directly against the
		/// supplied timelines.
		/// </summary>
		public Folder[] GetFolders(SqlCeConnection connection, FolderQuery query, Dictionary<int, Timeline> timelines)
		{
			return Enumerate<DbFolder>(connection, _folderCommands.SelectFolders(query))
				.Select(f => _folderEntityTranslator.CreateFolder(f, timelines))
				.ToArray();
		}

		public DeletedEntity[] GetDeletedEntities(SqlCeConnection connection, DeletedEntityQuery query)
		{
			// The single command is wrapped in an array because Enumerate takes a sequence of
			// commands.
			return Enumerate<DbDeletedEntity>(connection, new[] { _deletedEntityCommands.SelectDeletedEntities(query) })
				.Select(_deletedEntityTranslator.CreateDeletedEntity)
				.ToArray();
		}

		public Timeline[] GetLocalTimelines(SqlCeConnection connection)
		{
			// Selects all timelines with a null query and keeps only the local ones after
			// translation.
			IEnumerable<Timeline> timelines = Enumerate<DbTimeline>(connection, new[] { _timelineCommands.SelectTimelines(null) })
				.Select(_timelineEntityTranslator.CreateTimeline);
			return timelines.Where(t => t.IsLocal).ToArray();
		}

		public DatabaseSettings GetDatabaseSettings(SqlCeConnection connection)
		{
			// SingleOrDefault returns null when no settings document exists and throws if more
			// than one does.
			return Enumerate<DbDocument>(connection, _documentCommands.SelectDocuments(_documentEntityTranslator.DocumentType<DatabaseSettings>(), null))
				.Select(_documentEntityTranslator.CreateDocument<DatabaseSettings>).SingleOrDefault();
		}

		public int GetCurrentDatabaseVersion(SqlCeConnection connection)
		{
			return SqlCeDatabaseHelper.GetCurrentDatabaseVersion(connection);
		}

		public int GetTimestamp(SqlCeConnection connection)
		{
			// Reads the current value of the sequence row named Timestamp.
			return connection.ExecuteScalar<int>("select CurrentValue from Sequence where Name = @Name", new KeyValuePair<string, object>("Name", "Timestamp"));
		}

		/// <summary>
		/// Opens a connection and checks the file's version against the version read lazily from
		/// the pool. On a mismatch, or any other failure (including a failure of that lazy read),
		/// it logs the error, closes the connection and rethrows. On success the caller owns the
		/// open connection and must close it.
		/// </summary>
		public SqlCeConnection OpenConnection(string path, string password = null)
		{
			var connectionString = _databaseManager.CreateConnectionString(path, password);
			var schemaConnection = new SqlCeConnection(connectionString);
			schemaConnection.Open();
			try
			{
				var databaseVersion = GetCurrentDatabaseVersion(schemaConnection);
				if (databaseVersion != _currentDatabaseVersion.Value)
				{
					throw new InvalidDatabaseVersionException(
						string.Format("Invalid database version. Required {0}, but is {1}.", _currentDatabaseVersion.Value, databaseVersion));
				}
				return schemaConnection;
			}
			catch (Exception e)
			{
				ApplicationLog.WriteError(e);
				schemaConnection.Close();
				throw;
			}
		}

		/// <summary>
		/// Lazy iterator: no command runs until the result is enumerated. Each command is bound to
		/// the given connection and its rows are yielded one at a time, so the connection must stay
		/// open until the sequence has been consumed, which is why the callers materialize it with
		/// ToArray.
		/// </summary>
		private IEnumerable<TEntity> Enumerate<TEntity>(SqlCeConnection connection, IEnumerable<IDbCommand> commands)
		{
			Func<IDataReader, int, TEntity> readEntity = _configuration.GetRead<TEntity>();
			// Each record is cast to IDataReader and read starting at column ordinal 0.
			Func<IDataRecord, TEntity> mapRow = (record => readEntity.Invoke((IDataReader)record, 0));

			using (var enumerator = commands.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					var command = enumerator.Current;
					command.Connection = connection;
					// The using disposes each command's row enumerator before the next command
					// runs, and also disposes it when the caller stops enumerating early.
					using (var rows = command.Enumerate().Select(mapRow).GetEnumerator())
					{
						while (rows.MoveNext())
						{
							yield return rows.Current;
						}
					}
				}
			}
		}

		/// <summary>
		/// Backs the lazy version value. It borrows a pooled connection, assumes it is a
		/// SqlCeConnection, and always returns it to the pool in the finally block, even after
		/// logging and rethrowing an error.
		/// </summary>
		private int GetCurrentDatabaseVersion()
		{
			var connection = _connectionPool.GetConnection();
			try
			{
				return GetCurrentDatabaseVersion((SqlCeConnection)connection);
			}
			catch (Exception e)
			{
				ApplicationLog.WriteError(e);
				throw;
			}
			finally
			{
				_connectionPool.ReleaseConnection(connection);
			}
		}
	}
}
