// Stand-in for the CyveTor client's tag sources (Oblatix.CyveTor.Common.TagSources): the base classes
// of tag sources and their settings view models, the tag-source service, which keeps the instances in
// the local database and tells their tag source when one is loaded, saved or removed, and the
// tag-source cache, which keeps each instance's items and cache timestamp there too.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Oblatix.CyveTor.Common.DataAccess;

namespace Oblatix.CyveTor.Common.TagSources
{
    public interface ITagSourceSettings
    {
    }

    public class TagSourceItem
    {
        public string[] Tags { get; set; }
    }

    public interface ITagSourceCache
    {
        /// <summary>Replaces the items of the instance; a predefined list is one that a user or a server defines.</summary>
        void Update(int instanceId, IEnumerable<TagSourceItem> items, string cacheTimestamp, bool isPredefinedList);
    }

    public interface ITagSource
    {
        void InstanceLoaded(int instanceId, ITagSourceSettings settings, string cacheTimestamp);
        void InstanceAdded(int instanceId, ITagSourceSettings settings);
        void InstanceUpdated(int instanceId, ITagSourceSettings settings);
        void InstanceRemoved(int instanceId);
        Task RefreshAsync(int instanceId);
    }

    /// <summary>A tag source whose instances each update the cache by themselves.</summary>
    public abstract class BasicTagSource : ITagSource
    {
        private readonly ITagSourceCache _tagSourceCache;
        private readonly Dictionary<int, BasicTagSourceInstance> _instances = new Dictionary<int, BasicTagSourceInstance>();

        protected BasicTagSource(ITagSourceCache tagSourceCache)
        {
            _tagSourceCache = tagSourceCache;
        }

        protected abstract BasicTagSourceInstance CreateServerTagSourceInstance(ITagSourceSettings settings, string cacheTimestamp);

        public void InstanceLoaded(int instanceId, ITagSourceSettings settings, string cacheTimestamp)
        {
            var instance = CreateServerTagSourceInstance(settings, cacheTimestamp);
            instance.TagSourceCache = _tagSourceCache;
            instance.InstanceId = instanceId;
            lock (_instances)
            {
                _instances[instanceId] = instance;
            }
        }

        public void InstanceAdded(int instanceId, ITagSourceSettings settings)
        {
            InstanceLoaded(instanceId, settings, null);
        }

        public void InstanceUpdated(int instanceId, ITagSourceSettings settings)
        {
            GetInstance(instanceId).UpdateSettings(settings);
        }

        public void InstanceRemoved(int instanceId)
        {
            lock (_instances)
            {
                _instances.Remove(instanceId);
            }
        }

        public Task RefreshAsync(int instanceId)
        {
            var instance = GetInstance(instanceId);
            return Task.Run(() => instance.Update());
        }

        private BasicTagSourceInstance GetInstance(int instanceId)
        {
            lock (_instances)
            {
                return _instances[instanceId];
            }
        }
    }

    public abstract class BasicTagSourceInstance
    {
        protected internal ITagSourceCache TagSourceCache { get; internal set; }
        protected internal int InstanceId { get; internal set; }

        protected internal abstract void Update();

        public abstract void UpdateSettings(ITagSourceSettings settings);
    }

    public abstract class TagSourceSettingsViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual bool ShowStartingTags
        {
            get { return true; }
        }

        public ITagSourceSettings Settings { get; set; }

        public abstract void Initialize(ITagSourceSettings settings);
        public abstract Task<bool> BeforeOk();
        public abstract Task OnOk();

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class TagSourceServiceInfo
    {
        public string Id { get; set; }
    }

    /// <summary>A registered tag source: its id, the source and, where it has settings, their view model.</summary>
    public class TagSourceDescriptor
    {
        public TagSourceDescriptor(string id, ITagSource tagSource, Func<TagSourceSettingsViewModel> createSettingsViewModel = null)
        {
            ServiceInfo = new TagSourceServiceInfo { Id = id };
            TagSource = tagSource;
            CreateSettingsViewModel = createSettingsViewModel;
        }

        public TagSourceServiceInfo ServiceInfo { get; private set; }
        public ITagSource TagSource { get; private set; }
        public Func<TagSourceSettingsViewModel> CreateSettingsViewModel { get; private set; }
    }

    public class TagSourceInstance
    {
        public TagSourceInstance(int id, TagSourceDescriptor tagSource, string name, object description, bool isApprovedTagSource,
            ITagSourceSettings settings, DateTime? lastSuccessUpdateTime, DateTime? lastUpdateTime, string lastUpdateError)
        {
            Id = id;
            TagSource = tagSource;
            Name = name;
            Description = description;
            IsApprovedTagSource = isApprovedTagSource;
            Settings = settings;
            LastSuccessUpdateTime = lastSuccessUpdateTime;
            LastUpdateTime = lastUpdateTime;
            LastUpdateError = lastUpdateError;
        }

        public static TagSourceInstance CreateNew(TagSourceDescriptor tagSource, string name, object description, bool isApprovedTagSource, ITagSourceSettings settings)
        {
            return new TagSourceInstance(0, tagSource, name, description, isApprovedTagSource, settings, null, null, null);
        }

        public int Id { get; internal set; }
        public TagSourceDescriptor TagSource { get; private set; }
        public string Name { get; private set; }
        public object Description { get; private set; }
        public bool IsApprovedTagSource { get; private set; }
        public ITagSourceSettings Settings { get; private set; }
        public DateTime? LastSuccessUpdateTime { get; internal set; }
        public DateTime? LastUpdateTime { get; internal set; }
        public string LastUpdateError { get; internal set; }
    }

    public class TagSourceServiceInitializedEvent
    {
        public TagSourceServiceInitializedEvent(IEnumerable<TagSourceInstance> tagSourceInstances)
        {
            TagSourceInstances = tagSourceInstances;
        }

        public IEnumerable<TagSourceInstance> TagSourceInstances { get; private set; }
    }

    /// <summary>The items and cache timestamp of each tag-source instance, kept with the instance in the local database.</summary>
    public class TagSourceCache : ITagSourceCache
    {
        private static readonly JsonSerializerSettings ItemSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
        private readonly LocalDatabase _database;

        public TagSourceCache(LocalDatabase database)
        {
            _database = database;
        }

        public void Update(int instanceId, IEnumerable<TagSourceItem> items, string cacheTimestamp, bool isPredefinedList)
        {
            _database.Execute("update TagSourceInstance set CacheTimestamp = @p0, CacheItems = @p1 where Id = @p2",
                cacheTimestamp, JsonConvert.SerializeObject(items.ToList(), ItemSettings), instanceId);
        }

        public TagSourceItem[] GetItems(int instanceId, out string cacheTimestamp)
        {
            var row = _database.Query("select CacheItems, CacheTimestamp from TagSourceInstance where Id = @p0", instanceId).Single();
            var items = (string)row[0];
            cacheTimestamp = (string)row[1];
            return items == null ? new TagSourceItem[0] : JsonConvert.DeserializeObject<TagSourceItem[]>(items, ItemSettings);
        }
    }

    /// <summary>The registered tag sources and their instances, kept in the local database.</summary>
    public class TagSourceService
    {
        private readonly LocalDatabase _database;
        private readonly TagSourceCache _cache;
        private readonly IEventHub _eventHub;
        private readonly List<TagSourceDescriptor> _tagSources = new List<TagSourceDescriptor>();
        private readonly List<TagSourceInstance> _instances = new List<TagSourceInstance>();

        public TagSourceService(LocalDatabase database, TagSourceCache cache, IEventHub eventHub)
        {
            _database = database;
            _cache = cache;
            _eventHub = eventHub;
        }

        public void RegisterTagSource(TagSourceDescriptor tagSource)
        {
            _tagSources.Add(tagSource);
        }

        public IEnumerable<TagSourceDescriptor> GetTagSources()
        {
            return _tagSources.ToArray();
        }

        public IEnumerable<TagSourceInstance> GetTagSourceInstances()
        {
            lock (_instances)
            {
                return _instances.ToArray();
            }
        }

        /// <summary>Loads the kept instances into their tag sources, then publishes TagSourceServiceInitializedEvent.</summary>
        public void Initialize()
        {
            var rows = _database.Query("select Id, TagSourceId, Name, IsApproved, SettingsType, Settings, " +
                "LastSuccessUpdateTime, LastUpdateTime, LastUpdateError, CacheTimestamp from TagSourceInstance order by Id");
            foreach (var row in rows)
            {
                var tagSource = _tagSources.FirstOrDefault(t => t.ServiceInfo.Id == (string)row[1]);
                var settings = DeserializeSettings((string)row[4], (string)row[5]);
                var instance = new TagSourceInstance(Convert.ToInt32(row[0]), tagSource, (string)row[2], null, Convert.ToInt32(row[3]) != 0,
                    settings, ToDateTime(row[6]), ToDateTime(row[7]), (string)row[8]);
                _instances.Add(instance);
                if (tagSource != null)
                {
                    tagSource.TagSource.InstanceLoaded(instance.Id, settings, (string)row[9]);
                }
            }
            _eventHub.Publish(new TagSourceServiceInitializedEvent(GetTagSourceInstances()));
        }

        /// <summary>Keeps a new instance (Id 0) or the changes of a kept one, and tells its tag source.</summary>
        public void SaveTagSourceInstance(TagSourceInstance instance)
        {
            var settingsType = instance.Settings == null ? null : instance.Settings.GetType().FullName + ", " + instance.Settings.GetType().Assembly.GetName().Name;
            var isNew = instance.Id == 0;
            if (isNew)
            {
                _database.Execute("insert into TagSourceInstance (TagSourceId) values (@p0)", instance.TagSource.ServiceInfo.Id);
                instance.Id = Convert.ToInt32(_database.Query("select max(Id) from TagSourceInstance")[0][0]);
            }
            _database.Execute("update TagSourceInstance set Name = @p0, IsApproved = @p1, SettingsType = @p2, Settings = @p3, " +
                "LastSuccessUpdateTime = @p4, LastUpdateTime = @p5, LastUpdateError = @p6 where Id = @p7",
                instance.Name, instance.IsApprovedTagSource, settingsType, SerializeSettings(instance.Settings),
                instance.LastSuccessUpdateTime, instance.LastUpdateTime, instance.LastUpdateError, instance.Id);
            lock (_instances)
            {
                _instances.RemoveAll(i => i.Id == instance.Id);
                _instances.Add(instance);
            }
            if (isNew)
            {
                instance.TagSource.TagSource.InstanceAdded(instance.Id, instance.Settings);
            }
            else
            {
                instance.TagSource.TagSource.InstanceUpdated(instance.Id, instance.Settings);
            }
        }

        public void RemoveTagSourceInstance(int id)
        {
            TagSourceInstance instance;
            lock (_instances)
            {
                instance = _instances.Single(i => i.Id == id);
                _instances.Remove(instance);
            }
            _database.Execute("delete from TagSourceInstance where Id = @p0", id);
            instance.TagSource.TagSource.InstanceRemoved(id);
        }

        /// <summary>Refreshes the instance's items through its tag source and keeps when and how that ended.</summary>
        public void Refresh(TagSourceInstance instance)
        {
            instance.LastUpdateTime = DateTime.Now;
            try
            {
                instance.TagSource.TagSource.RefreshAsync(instance.Id).Wait();
                instance.LastSuccessUpdateTime = instance.LastUpdateTime;
                instance.LastUpdateError = null;
            }
            catch (AggregateException e)
            {
                instance.LastUpdateError = e.InnerException.Message;
            }
            _database.Execute("update TagSourceInstance set LastSuccessUpdateTime = @p0, LastUpdateTime = @p1, LastUpdateError = @p2 where Id = @p3",
                instance.LastSuccessUpdateTime, instance.LastUpdateTime, instance.LastUpdateError, instance.Id);
        }

        private static string SerializeSettings(ITagSourceSettings settings)
        {
            if (settings == null)
            {
                return null;
            }
            var writer = new StringWriter();
            new XmlSerializer(settings.GetType()).Serialize(writer, settings);
            return writer.ToString();
        }

        private static ITagSourceSettings DeserializeSettings(string type, string xml)
        {
            return type == null ? null : (ITagSourceSettings)new XmlSerializer(Type.GetType(type, true)).Deserialize(new StringReader(xml));
        }

        private static DateTime? ToDateTime(object value)
        {
            return value == null ? (DateTime?)null : Convert.ToDateTime(value);
        }
    }
}
