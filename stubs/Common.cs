// Stand-in for the CyveTor client's common layer (Oblatix.CyveTor.Common.*): settings, plug-in
// context, the generic and computer-usage timeline parts that the core plug-ins register, the server
// source type's base plug-in and the timeline repository.
using System;
using System.Linq;
using Oblatix.CyveTor.Client.ActivityTimelines;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Client.Plugins.ServerSourceType;
using Oblatix.CyveTor.Common.ObjectBuilding;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Folders;
using Oblatix.CyveTor.Plugins.GroupLists;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;

namespace Oblatix.CyveTor.Common
{
    public class ApplicationSettings
    {
        public ApplicationSettings(string localSettingsFolder)
        {
            LocalSettingsFolder = localSettingsFolder;
        }

        public string LocalSettingsFolder { get; private set; }
    }
}

namespace Oblatix.CyveTor.Common.ServiceProviders.Manager
{
    public class PluginContext
    {
        public PluginContext(object spec, string contentDir, string assemblyDir)
        {
            Spec = spec;
            ContentDir = contentDir;
            AssemblyDir = assemblyDir;
        }

        /// <summary>The plug-in's assembly name.</summary>
        public object Spec { get; private set; }
        public string ContentDir { get; private set; }
        public string AssemblyDir { get; private set; }
    }
}

namespace Oblatix.CyveTor.Common.Plugins.Timelines.Generic
{
    public class GenericFolder : Folder
    {
    }

    public class GenericGroup : Group
    {
    }
}

namespace Oblatix.CyveTor.Common.Plugins.Timelines.Generic.GenericSingleGroup
{
    public class GenericSingleGroupActivity : Activity
    {
    }
}

namespace Oblatix.CyveTor.Common.Plugins.Timelines.Generic.GenericGroupList
{
    public class GenericGroupList : GroupList
    {
    }

    public class GenericMultipleGroupActivity : Activity
    {
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.Activities
{
    /// <summary>A filter that the day view applies to the activities of every timeline.</summary>
    public interface IDefaultActivityFilter
    {
    }
}

namespace Oblatix.CyveTor.Common.Plugins.Timelines.ComputerUsage.OvernightInactivity
{
    // The client's handling of overnight inactivity on the computer-usage timeline lies outside the
    // plug-ins' jobs: the plug-in only builds and registers these services.
    public class OvernightInactivityFilter : ActivityTimelines.Activities.IDefaultActivityFilter
    {
    }

    public class OvernightInactivityUpdater
    {
    }

    public class OvernightInactivityUpdateHandler
    {
    }
}

namespace Oblatix.CyveTor.Common.Plugins.ServerSourceType
{
    /// <summary>Registers the CyveTor server as a source type of timelines.</summary>
    public class ServerSourcePlugin
    {
        public const string SourceTypeName = "CyveTor/Server";

        public ServerSourcePlugin(IObjectBuilder objectBuilder, ISourceTypeRegistry sourceTypeRegistry,
            Func<ServerTimelineResourceTranslator> createResourceTranslator, Func<string> getDescription, Func<string> getDisplayName)
        {
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, getDisplayName).WithGetDescription(getDescription));
        }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.Timelines
{
    public interface ITimelineRepository
    {
        Timeline GetLocalTimeline(string timelineTypeName);
    }

    /// <summary>The timelines that the host keeps, as held by its timeline cache.</summary>
    public class TimelineRepository : ITimelineRepository
    {
        private readonly TimelineCache _timelineCache;

        public TimelineRepository(TimelineCache timelineCache)
        {
            _timelineCache = timelineCache;
        }

        public Timeline GetLocalTimeline(string timelineTypeName)
        {
            return _timelineCache.AllTimelines.FirstOrDefault(t => t.IsLocal && t.TypeName == timelineTypeName);
        }
    }
}
