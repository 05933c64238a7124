// Stand-in for the CyveTor client's common layer (Oblatix.CyveTor.Common.*): settings, plug-in
// context, the generic and computer-usage timeline parts that the core plug-ins register, the server
// source type's base plug-in, the event hub, the data layer's update events and local dates.
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Client.ActivityTimelines;
using Oblatix.CyveTor.Client.Plugins.ServerSourceType;
using Oblatix.CyveTor.Common.ObjectBuilding;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Folders;
using Oblatix.CyveTor.Plugins.GroupLists;
using Oblatix.CyveTor.Plugins.Groups;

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

    /// <summary>Local dates as whole days (days since 0001-01-01), as the activities keep them.</summary>
    public static class DateTimeHelper
    {
        public static int AsStartDate(this DateTime dateTime)
        {
            return (int)(dateTime.Date.Ticks / TimeSpan.TicksPerDay);
        }

        /// <summary>The day of the last moment before the time: the last day of a range that ends there.</summary>
        public static int AsEndDate(this DateTime dateTime)
        {
            return dateTime.AddTicks(-1).AsStartDate();
        }

        public static DateTime AsStartDateTime(int date)
        {
            return new DateTime(date * TimeSpan.TicksPerDay);
        }

        // The stand-in's days start at midnight (no day shift), so shifted and unshifted times are the same.
        public static int FromUnshiftedDateTime(DateTime dateTime)
        {
            return dateTime.AsStartDate();
        }

        public static DateTime GetShiftedTime(DateTime dateTime)
        {
            return dateTime;
        }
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
    public class GenericSingleGroupActivity : Activity, Core.Activities.ICanSetIsActive
    {
        public void SetIsActive(bool isActive)
        {
            IsActive = isActive;
        }
    }
}

namespace Oblatix.CyveTor.Common.Core.Activities
{
    public interface ICanSetIsActive
    {
        void SetIsActive(bool isActive);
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

namespace Oblatix.CyveTor.Common
{
    public interface IEventHub
    {
        void Subscribe<TEvent>(Action<TEvent> handler);
        void Publish<TEvent>(TEvent @event);
    }

    /// <summary>Hands each published event to the subscribers of its type, in the order they subscribed.</summary>
    public class EventHub : IEventHub
    {
        private readonly List<KeyValuePair<Type, Action<object>>> _subscriptions = new List<KeyValuePair<Type, Action<object>>>();

        public void Subscribe<TEvent>(Action<TEvent> handler)
        {
            lock (_subscriptions)
            {
                _subscriptions.Add(new KeyValuePair<Type, Action<object>>(typeof(TEvent), e => handler((TEvent)e)));
            }
        }

        public void Publish<TEvent>(TEvent @event)
        {
            KeyValuePair<Type, Action<object>>[] subscriptions;
            lock (_subscriptions)
            {
                subscriptions = _subscriptions.Where(s => s.Key.IsInstanceOfType(@event)).ToArray();
            }
            foreach (var subscription in subscriptions)
            {
                subscription.Value(@event);
            }
        }
    }
}

// Events that the client's data layer publishes when it has committed changes of timeline entities.
namespace Oblatix.CyveTor.Common.ActivityTimelines
{
    public abstract class EntityUpdateCommitedEvent<TEntity>
    {
        protected EntityUpdateCommitedEvent(IEnumerable<TEntity> created, IEnumerable<TEntity> updated, IEnumerable<TEntity> deleted)
        {
            Created = created;
            Updated = updated;
            Deleted = deleted;
        }

        public IEnumerable<TEntity> Created { get; private set; }
        public IEnumerable<TEntity> Updated { get; private set; }
        public IEnumerable<TEntity> Deleted { get; private set; }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.Activities
{
    public class ActivityUpdateCommitedEvent : EntityUpdateCommitedEvent<Activity>
    {
        public ActivityUpdateCommitedEvent(bool batchUpdated, IEnumerable<Activity> created, IEnumerable<Activity> updated, IEnumerable<Activity> deleted)
            : base(created, updated, deleted)
        {
            BatchUpdated = batchUpdated;
        }

        public bool BatchUpdated { get; private set; }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.Groups
{
    public class GroupUpdateCommitedEvent : EntityUpdateCommitedEvent<Group>
    {
        public GroupUpdateCommitedEvent(IEnumerable<Group> created, IEnumerable<Group> updated, IEnumerable<Group> deleted)
            : base(created, updated, deleted)
        {
        }
    }
}

namespace Oblatix.CyveTor.Common.ActivityTimelines.GroupLists
{
    public class GroupListUpdateCommitedEvent : EntityUpdateCommitedEvent<GroupList>
    {
        public GroupListUpdateCommitedEvent(IEnumerable<GroupList> created, IEnumerable<GroupList> updated, IEnumerable<GroupList> deleted)
            : base(created, updated, deleted)
        {
        }
    }
}
