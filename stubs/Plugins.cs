// Stand-in for the CyveTor client's plug-in contracts (Oblatix.CyveTor.Plugins.*): the plug-in
// attribute, services, timelines and their types, and the timeline entities (plain property bags
// whose display name falls back to the default-display-name function they were given).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Folders;
using Oblatix.CyveTor.Plugins.GroupLists;
using Oblatix.CyveTor.Plugins.Groups;

namespace Oblatix.CyveTor.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timelines.Timeline timeline);
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>The host's translator without translations: every key stands for itself.</summary>
    public class KeyTranslator : ITranslator
    {
        public string GetTranslation(string key)
        {
            return key;
        }
    }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>();
        void RegisterInstance<T>(T instance);
        void RegisterInstance<TImplementation, TService>() where TImplementation : TService;
    }

    public abstract class TimelineEntity
    {
        public Timelines.Timeline Timeline { get; set; }
    }
}

namespace Oblatix.CyveTor.Plugins.Timelines
{
    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;
        private string _displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; private set; }
        public string TypeName { get; private set; }
        public string GenericTypeName { get; private set; }
        public int TimelineId { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public virtual string TextData { get; set; }

        public bool IsLocal
        {
            get { return SourceTypeName == LocalSourceTypeName; }
        }

        public const string LocalSourceTypeName = "CyveTor/Local";

        public string DisplayName
        {
            get { return _displayName ?? (_getDefaultDisplayName == null ? null : _getDefaultDisplayName(this)); }
            set { _displayName = value; }
        }
    }

    public class TimelineType
    {
        public TimelineType(object spec, string typeName, Func<string> getDefaultDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            GetDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType(Func<string> getDescription, Func<Timeline> createTimeline, Func<string> getDefaultDisplayName)
        {
            GetDescription = getDescription;
            CreateTimeline = createTimeline;
            GetDefaultDisplayName = getDefaultDisplayName;
        }

        public object Spec { get; private set; }
        public string TypeName { get; private set; }
        public Func<string> GetDefaultDisplayName { get; private set; }
        public Func<string> GetDescription { get; private set; }
        public Func<Timeline> CreateTimeline { get; private set; }
        public bool IsDragDropSource { get; private set; }
        public bool ActivityCanHaveMultipleGroups { get; private set; }
        public bool IsEditable { get; private set; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances = true)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public TimelineType WithIsDragDropSource(bool isDragDropSource)
        {
            IsDragDropSource = isDragDropSource;
            return this;
        }

        public TimelineType WithActivityCanHaveMultipleGroups(bool activityCanHaveMultipleGroups)
        {
            ActivityCanHaveMultipleGroups = activityCanHaveMultipleGroups;
            return this;
        }

        public TimelineType WithIsEditable(bool isEditable)
        {
            IsEditable = isEditable;
            return this;
        }
    }

    /// <summary>Settings of type T kept as XML in a timeline's or an activity's text data.</summary>
    public class TextDataSerializer<T> where T : new()
    {
        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(T));
        private T _data = new T();

        public string TextData
        {
            get
            {
                var writer = new StringWriter();
                _serializer.Serialize(writer, _data);
                return writer.ToString();
            }
            set { _data = string.IsNullOrEmpty(value) ? new T() : (T)_serializer.Deserialize(new StringReader(value)); }
        }

        public T Data
        {
            get { return _data; }
        }

        /// <summary>Sets a value of the data unless it is already so.</summary>
        public void SetValue(Func<bool> isUnchanged, Action setValue)
        {
            if (!isUnchanged())
            {
                setValue();
            }
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity);
    }

    /// <summary>The host's registry of timeline types and of the timeline and entity factories of each type.</summary>
    public class TimelineTypeRegistry : ITimelineTypeRegistry, Common.Core.ITimelineFactory, ITimelineEntityFactory
    {
        public readonly List<TimelineType> TimelineTypes = new List<TimelineType>();
        public readonly Dictionary<string, Func<Timeline>> TimelineFactories = new Dictionary<string, Func<Timeline>>();
        public readonly List<KeyValuePair<string, Func<object>>> EntityFactories = new List<KeyValuePair<string, Func<object>>>();

        public void RegisterTimeline(TimelineType timelineType)
        {
            TimelineTypes.Add(timelineType);
        }

        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline
        {
            TimelineFactories[timelineTypeName] = createTimeline;
        }

        /// <summary>A timeline of the type from its registered factory; a type without one gets a plain timeline.</summary>
        public Timeline Create(string timelineTypeName, string genericTimelineTypeName)
        {
            Func<Timeline> createTimeline;
            if (TimelineFactories.TryGetValue(timelineTypeName, out createTimeline))
            {
                return createTimeline();
            }
            var timelineType = GetTimelineType(timelineTypeName);
            return new Timeline(timelineType, timelineTypeName, genericTimelineTypeName, t => timelineType == null ? null : timelineType.GetDefaultDisplayName());
        }

        /// <summary>An entity of the timeline's type, else of its generic type.</summary>
        public T Create<T>(Timeline timeline)
        {
            var entity = CreateEntity<T>(timeline.TypeName);
            return entity != null ? entity : CreateEntity<T>(timeline.GenericTypeName);
        }

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity)
        {
            EntityFactories.Add(new KeyValuePair<string, Func<object>>(timelineTypeName, () => createEntity()));
        }

        public TimelineType GetTimelineType(string typeName)
        {
            return TimelineTypes.FirstOrDefault(t => t.TypeName == typeName);
        }

        /// <summary>An entity of type T made by the first factory registered for the timeline type that makes one.</summary>
        public T CreateEntity<T>(string timelineTypeName)
        {
            return EntityFactories.Where(f => f.Key == timelineTypeName).Select(f => f.Value()).OfType<T>().FirstOrDefault();
        }
    }
}

namespace Oblatix.CyveTor.Plugins.Activities
{
    public class Activity : TimelineEntity
    {
        private readonly Func<Activity, string> _getDefaultDisplayName;
        private string _displayName;

        public Activity()
        {
        }

        public Activity(Func<Activity, string> getDefaultDisplayName)
        {
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public string DisplayName
        {
            get { return _displayName ?? (_getDefaultDisplayName == null ? null : _getDefaultDisplayName(this)); }
            set { _displayName = value; }
        }

        public int ActivityId { get; set; }
        public string SourceId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public string AdditionalData { get; set; }
        public Group Group { get; set; }
        public GroupList GroupList { get; set; }
    }
}

namespace Oblatix.CyveTor.Plugins.Groups
{
    public class Group : TimelineEntity
    {
        private readonly Func<Group, string> _getDefaultDisplayName;
        private string _displayName;

        public Group()
        {
        }

        public Group(Func<Group, string> getDefaultDisplayName)
        {
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public string DisplayName
        {
            get { return _displayName ?? (_getDefaultDisplayName == null ? null : _getDefaultDisplayName(this)); }
            set { _displayName = value; }
        }

        public int GroupId { get; set; }
        public string SourceId { get; set; }
        public string Key { get; set; }
        public bool KeyHashStored { get; set; }
        public int Color { get; set; }
        public Folders.Folder Folder { get; set; }
    }

    public interface IGroupRepository
    {
    }

    /// <summary>The groups that the host keeps; the plug-ins only hand it on.</summary>
    public class GroupRepository : IGroupRepository
    {
    }
}

namespace Oblatix.CyveTor.Plugins.Folders
{
    public class Folder : TimelineEntity
    {
        private readonly Func<Folder, string> _getDefaultDisplayName;
        private string _displayName;

        public Folder()
        {
        }

        public Folder(Func<Folder, string> getDefaultDisplayName)
        {
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public string DisplayName
        {
            get { return _displayName ?? (_getDefaultDisplayName == null ? null : _getDefaultDisplayName(this)); }
            set { _displayName = value; }
        }

        public int FolderId { get; set; }
        public string SourceId { get; set; }
        public string Key { get; set; }
        public bool KeyHashStored { get; set; }
    }
}

namespace Oblatix.CyveTor.Plugins.GroupLists
{
    public class GroupList : TimelineEntity, IEnumerable<Group>
    {
        public readonly List<Group> Groups = new List<Group>();

        public int GroupListId { get; set; }

        public IEnumerator<Group> GetEnumerator()
        {
            return Groups.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Oblatix.CyveTor.Plugins.Documents
{
    public enum DocumentCacheOption
    {
        Enabled,
        Disabled
    }

    public enum DocumentType
    {
        None
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public class ApplicationInfo
    {
        public ApplicationInfo(string processName, string windowTitle)
        {
            ProcessName = processName;
            WindowTitle = windowTitle;
        }

        public string ProcessName { get; private set; }
        public string WindowTitle { get; private set; }
    }

    public class DocumentInfo
    {
        public string DocumentDisplayName { get; set; }
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public DocumentType DocumentType { get; set; }
    }
}

namespace Oblatix.CyveTor.Plugins.Timelines.Applications
{
    public class ApplicationActivity : Activity
    {
    }

    public class ApplicationGroup : Group
    {
    }
}

namespace Oblatix.CyveTor.Plugins.Timelines.ComputerUsage
{
    public class ComputerUsageActivity : Activity
    {
        public ComputerUsageActivity(Func<Activity, string> getDefaultDisplayName) : base(getDefaultDisplayName)
        {
        }
    }

    public class ComputerUsageGroup : Group
    {
        public ComputerUsageGroup(Func<Group, string> getDefaultDisplayName) : base(getDefaultDisplayName)
        {
        }
    }

    public static class ComputerUsageKeys
    {
        public static string GetTranslationKeyFromKey(string key)
        {
            return "ComputerUsage." + key;
        }
    }
}

namespace Oblatix.CyveTor.Plugins.Timelines.Documents
{
    public class DocumentActivity : Activity
    {
    }

    public class DocumentGroup : Group
    {
    }

    public class DocumentFolder : Folder
    {
        public DocumentFolder(Func<Folder, string> getDefaultDisplayName) : base(getDefaultDisplayName)
        {
        }
    }

    public static class DocumentFolderKeys
    {
        public static string GetTranslationKeyFromKey(string key)
        {
            return "DocumentFolder." + key;
        }
    }
}

namespace Oblatix.CyveTor.Plugins.Timelines.Tags
{
    public class TagActivity : Activity
    {
        public TagActivity(Func<Activity, string> getDefaultDisplayName) : base(getDefaultDisplayName)
        {
        }

        public IEnumerable<Group> Groups
        {
            get { return GroupList ?? Enumerable.Empty<Group>(); }
        }
    }

    public class TagGroup : Group
    {
    }

    public class TagActivityTextData
    {
        public string Notes { get; set; }
    }
}
