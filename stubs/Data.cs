// Stand-in for the CyveTor client's data layer over SQLite (Microsoft.Data.Sqlite): the local
// database with its schema (Schema.sql), connections, commands, the gateway, units of work and the
// timeline and group-list repositories; and SQL Server Compact's connection, which is Windows only.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Data.SqlServerCe;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Oblatix.CyveTor.Common.ActivityTimelines.Timelines;
using Oblatix.CyveTor.Common.Infrastructure.UnitOfWork;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Plugins.GroupLists;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// The connection opens a SQLite database through Microsoft.Data.Sqlite, unlike SQL Server
    /// Compact, which opens its own .sdf files with its own engine.
    /// </summary>
    public class SqlCeConnection : SqliteConnection
    {
        public SqlCeConnection(string connectionString) : base(connectionString)
        {
        }
    }
}

namespace Oblatix.CyveTor.Shared.Database
{
    public static class DbCommandExtensions
    {
        public static void AddParameter(this IDbCommand command, string name, object value, ParameterDirection direction)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@" + name;
            parameter.Value = value ?? DBNull.Value;
            parameter.Direction = direction;
            command.Parameters.Add(parameter);
        }

        /// <summary>The records of the command's reader, one after another.</summary>
        public static IEnumerable<IDataReader> Enumerate(this IDbCommand command)
        {
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    yield return reader;
                }
            }
        }
    }

    public static class DbConnectionExtensions
    {
        public static T ExecuteScalar<T>(this IDbConnection connection, string sql, params KeyValuePair<string, object>[] parameters)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var parameter in parameters)
                {
                    command.AddParameter(parameter.Key, parameter.Value, ParameterDirection.Input);
                }
                return (T)Convert.ChangeType(command.ExecuteScalar(), typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    public static class SqlCeDatabaseHelper
    {
        /// <summary>The database version: SQLite's PRAGMA user_version.</summary>
        public static int GetCurrentDatabaseVersion(SqlCeConnection connection)
        {
            return connection.ExecuteScalar<int>("pragma user_version");
        }
    }
}

namespace Oblatix.CyveTor.Common.Infrastructure.UnitOfWork
{
    public interface IUnitOfWork : IDisposable
    {
        void Complete();
    }
}

namespace Oblatix.CyveTor.Common.DataAccess
{
    public interface IDbConnectionPool
    {
        IDbConnection GetConnection();
        void ReleaseConnection(IDbConnection connection);
    }

    public interface IDbCommandFactory
    {
        IDbCommand CreateCommand(string sql);
    }

    public interface IDbGateway
    {
        T? ExecuteNullableScalar<T>(IDbCommand command) where T : struct;
        IEnumerable<DbEntityRow<T1, T2, T3>> ExecuteQuery<T1, T2, T3>(IDbCommand command);
    }

    public class DbEntityRow<T1, T2, T3>
    {
        public T1 Entity1 { get; set; }
        public T2 Entity2 { get; set; }
        public T3 Entity3 { get; set; }
    }

    /// <summary>How the gateway reads a row: a value from the column at the index, or a row object (Db*) whose properties take
    /// the columns of their names.</summary>
    public class GatewayConfiguration
    {
        public Func<IDataReader, int, T> GetRead<T>()
        {
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsPrimitive || type == typeof(string) || type == typeof(DateTime))
            {
                return (reader, index) => reader.IsDBNull(index) ? default(T) : (T)ReadValue(reader.GetValue(index), type);
            }
            return (reader, index) =>
            {
                var row = Activator.CreateInstance<T>();
                for (var i = index; i < reader.FieldCount; i++)
                {
                    var property = type.GetProperty(reader.GetName(i));
                    if (property != null && !reader.IsDBNull(i))
                    {
                        property.SetValue(row, ReadValue(reader.GetValue(i), Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType));
                    }
                }
                return row;
            };
        }

        private static object ReadValue(object value, Type type)
        {
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public interface IDatabaseManager
    {
        string CreateConnectionString(string path, string password);
    }

    /// <summary>Connection strings of existing database files; SQLite has no password of its own, so it is handed on as is.</summary>
    public class DatabaseManager : IDatabaseManager
    {
        public string CreateConnectionString(string path, string password)
        {
            return new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWrite, Password = password }.ToString();
        }
    }

    /// <summary>The client's local database: a SQLite file, created with the schema when it is first opened.</summary>
    public class LocalDatabase : IDbConnectionPool, IDbCommandFactory, IDbGateway
    {
        [ThreadStatic]
        private static UnitOfWork _currentUnitOfWork;

        private readonly string _connectionString;
        private readonly GatewayConfiguration _configuration = new GatewayConfiguration();

        public LocalDatabase(string path)
        {
            _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
            using (var stream = typeof(LocalDatabase).Assembly.GetManifestResourceStream("Schema.sql"))
            using (var reader = new StreamReader(stream))
            {
                Execute(reader.ReadToEnd());
            }
        }

        public void Execute(string sql, params object[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                Execute(command, c => c.ExecuteNonQuery());
            }
        }

        /// <summary>The rows of a query, each as its values (NULL as null); the parameters are @p0, @p1 and so on.</summary>
        public List<object[]> Query(string sql, params object[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                return Execute(command, c => c.Enumerate().Select(r =>
                {
                    var values = new object[r.FieldCount];
                    r.GetValues(values);
                    return values.Select(v => v is DBNull ? null : v).ToArray();
                }).ToList());
            }
        }

        private IDbCommand CreateCommand(string sql, object[] parameters)
        {
            var command = new SqliteCommand(sql);
            for (var i = 0; i < parameters.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, parameters[i] ?? DBNull.Value);
            }
            return command;
        }

        public IDbConnection GetConnection()
        {
            if (_currentUnitOfWork != null && _currentUnitOfWork.Database == this)
            {
                return _currentUnitOfWork.Connection;
            }
            var connection = new SqlCeConnection(_connectionString);
            connection.Open();
            return connection;
        }

        public void ReleaseConnection(IDbConnection connection)
        {
            if (_currentUnitOfWork == null || _currentUnitOfWork.Connection != connection)
            {
                connection.Dispose();
            }
        }

        public IDbCommand CreateCommand(string sql)
        {
            return new SqliteCommand(sql);
        }

        /// <summary>Runs the command on a connection of the pool, in the transaction of this thread's unit of work.</summary>
        public TResult Execute<TResult>(IDbCommand command, Func<IDbCommand, TResult> execute)
        {
            var connection = GetConnection();
            try
            {
                command.Connection = connection;
                command.Transaction = _currentUnitOfWork != null && _currentUnitOfWork.Connection == connection ? _currentUnitOfWork.Transaction : null;
                return execute(command);
            }
            finally
            {
                ReleaseConnection(connection);
            }
        }

        public T? ExecuteNullableScalar<T>(IDbCommand command) where T : struct
        {
            var value = Execute(command, c => c.ExecuteScalar());
            return value == null || value is DBNull ? (T?)null : (T)Convert.ChangeType(value, typeof(T));
        }

        public IEnumerable<DbEntityRow<T1, T2, T3>> ExecuteQuery<T1, T2, T3>(IDbCommand command)
        {
            var read1 = _configuration.GetRead<T1>();
            var read2 = _configuration.GetRead<T2>();
            var read3 = _configuration.GetRead<T3>();
            return Execute(command, c => c.Enumerate()
                .Select(r => new DbEntityRow<T1, T2, T3> { Entity1 = read1(r, 0), Entity2 = read2(r, 1), Entity3 = read3(r, 2) })
                .ToList());
        }

        /// <summary>The rows of a command, read by the gateway's configuration.</summary>
        public List<T> Read<T>(IDbCommand command)
        {
            var read = _configuration.GetRead<T>();
            return Execute(command, c => c.Enumerate().Select(r => read(r, 0)).ToList());
        }

        /// <summary>Begins a unit of work: this thread's commands run in one transaction until it is completed or disposed.</summary>
        public IUnitOfWork BeginUnitOfWork()
        {
            return _currentUnitOfWork = new UnitOfWork(this, _currentUnitOfWork);
        }

        private class UnitOfWork : IUnitOfWork
        {
            private readonly UnitOfWork _outer;

            public UnitOfWork(LocalDatabase database, UnitOfWork outer)
            {
                Database = database;
                _outer = outer;
                Connection = new SqlCeConnection(database._connectionString);
                Connection.Open();
                Transaction = Connection.BeginTransaction();
            }

            public LocalDatabase Database { get; private set; }
            public SqlCeConnection Connection { get; private set; }
            public SqliteTransaction Transaction { get; private set; }

            public void Complete()
            {
                Transaction.Commit();
            }

            public void Dispose()
            {
                Transaction.Dispose();
                Connection.Dispose();
                _currentUnitOfWork = _outer;
            }
        }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.Timelines
{
    public interface ITimelineRepository
    {
        Timeline GetLocalTimeline(string timelineTypeName);
    }

    /// <summary>The timelines kept in the local database's Timeline table.</summary>
    public class TimelineRepository : ITimelineRepository
    {
        private readonly DataAccess.LocalDatabase _database;
        private readonly TimelineRepositoryEntityTranslator _translator;

        public TimelineRepository(DataAccess.LocalDatabase database, TimelineRepositoryEntityTranslator translator)
        {
            _database = database;
            _translator = translator;
        }

        public Timeline GetLocalTimeline(string timelineTypeName)
        {
            return GetAll().FirstOrDefault(t => t.IsLocal && t.TypeName == timelineTypeName);
        }

        /// <summary>Every kept timeline, made again by the factory of its type.</summary>
        public IEnumerable<Timeline> GetAll()
        {
            return _database.Read<TimelineTable.DbTimeline>(_database.CreateCommand("select * from Timeline order by TimelineId")).Select(_translator.CreateTimeline).ToList();
        }

        /// <summary>Keeps a new timeline (giving it its id) or the changes of a kept one.</summary>
        public void Save(Timeline timeline)
        {
            var values = new object[] { timeline.TypeName, timeline.GenericTypeName, timeline.SourceTypeName, timeline.DisplayName, timeline.SourceAddress,
                timeline.TextData, (int)timeline.UpdateInterval.TotalSeconds, timeline.TimelineId };
            if (timeline.TimelineId != 0)
            {
                _database.Execute("update Timeline set TypeName = @p0, GenericTypeName = @p1, SourceTypeName = @p2, DisplayName = @p3, SourceAddress = @p4, " +
                    "TextData = @p5, UpdateInterval = @p6 where TimelineId = @p7", values);
                return;
            }
            timeline.TimelineId = Convert.ToInt32(_database.Query("insert into Timeline (TypeName, GenericTypeName, SourceTypeName, DisplayName, SourceAddress, " +
                "TextData, UpdateInterval) values (@p0, @p1, @p2, @p3, @p4, @p5, @p6); select last_insert_rowid()", values).Single()[0]);
        }
    }
}

namespace Oblatix.CyveTor.Plugins.GroupLists
{
    public interface IGroupListRepository
    {
        IEnumerable<GroupList> Get(GroupListQuery query);
    }

    /// <summary>The group lists of the local database, each with its groups in their order.</summary>
    public class GroupListRepository : IGroupListRepository
    {
        private readonly Oblatix.CyveTor.Common.DataAccess.LocalDatabase _database;

        public GroupListRepository(Oblatix.CyveTor.Common.DataAccess.LocalDatabase database)
        {
            _database = database;
        }

        public IEnumerable<GroupList> Get(GroupListQuery query)
        {
            var rows = _database.Query("select l.GroupListId, g.GroupId, g.DisplayName from GroupList l " +
                "left join GroupListItem i on i.GroupListId = l.GroupListId left join [Group] g on g.GroupId = i.GroupId order by l.GroupListId, i.DisplayOrder");
            return rows.GroupBy(r => Convert.ToInt32(r[0])).Select(g =>
            {
                var groupList = new GroupList { GroupListId = g.Key };
                groupList.Groups.AddRange(g.Where(r => r[1] != null).Select(r => new Group { GroupId = Convert.ToInt32(r[1]), DisplayName = (string)r[2] }));
                return groupList;
            }).ToList();
        }
    }
}
