// Stand-in for the CyveTor client program (Oblatix.CyveTor.Client.*): its registries of source
// types, day-view commands, toolbar items and content types, which keep what is registered and
// hand it back by name; the day-view contracts; the timeline cache; and the client's own types that
// the core plug-ins register (commands and view models, local source, autotag content type).
using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Common.ActivityTimelines.Timelines;
using Oblatix.CyveTor.Client.Views;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Folders;
using Oblatix.CyveTor.Plugins.GroupLists;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;

namespace Oblatix.CyveTor.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public interface IDayViewUpdater
    {
        void BeginGetUpdates(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewUpdateResult>, Exception> onGetUpdatesComplete,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    /// <summary>What a loader loaded for a timeline: its activities and folders and the timestamp to get updates after.</summary>
    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public DayViewLoadResult(Dictionary<Timeline, Activity[]> activitiesByTimeline)
        {
            ActivitiesByTimeline = activitiesByTimeline;
        }

        public Activity[] Activities { get; private set; }
        public Folder[] Folders { get; private set; }
        public object Timestamp { get; private set; }
        public Dictionary<Timeline, Activity[]> ActivitiesByTimeline { get; private set; }
    }

    /// <summary>What changed in a timeline since a timestamp, and the timestamp to get the next updates after.</summary>
    public class DayViewUpdateResult
    {
        public DayViewUpdateResult(Activity[] updatedActivities, string[] deletedActivityIds, Group[] updatedGroups, string[] deletedGroupIds,
            GroupList[] updatedGroupLists, string[] deletedGroupListIds, Folder[] updatedFolders, string[] deletedFolderIds, object timestamp)
        {
            UpdatedActivities = updatedActivities;
            DeletedActivityIds = deletedActivityIds;
            UpdatedGroups = updatedGroups;
            DeletedGroupIds = deletedGroupIds;
            UpdatedGroupLists = updatedGroupLists;
            DeletedGroupListIds = deletedGroupListIds;
            UpdatedFolders = updatedFolders;
            DeletedFolderIds = deletedFolderIds;
            Timestamp = timestamp;
        }

        public Activity[] UpdatedActivities { get; private set; }
        public string[] DeletedActivityIds { get; private set; }
        public Group[] UpdatedGroups { get; private set; }
        public string[] DeletedGroupIds { get; private set; }
        public GroupList[] UpdatedGroupLists { get; private set; }
        public string[] DeletedGroupListIds { get; private set; }
        public Folder[] UpdatedFolders { get; private set; }
        public string[] DeletedFolderIds { get; private set; }
        public object Timestamp { get; private set; }
    }
}

namespace Oblatix.CyveTor.Client.ActivityTimelines
{
    public interface ISourceTypeRegistry
    {
        void RegisterDayViewLoader(string sourceTypeName, Views.DayView.IDayViewLoader loader);
        void RegisterDayViewUpdater(string sourceTypeName, Views.DayView.IDayViewUpdater updater);
        void RegisterActivityFetcher(string sourceTypeName, Plugins.IActivityFetcher fetcher);
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
    }

    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int order = 0)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Order = order;
        }

        public string Name { get; private set; }
        public Func<string> GetDisplayName { get; private set; }
        public int Order { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }
        public WebTopicId HelpTopic { get; private set; }

        public SourceType WithHelpTopic(WebTopicId helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    /// <summary>The host's registry of source types and of what each one loads and fetches with.</summary>
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public readonly Dictionary<string, SourceType> SourceTypes = new Dictionary<string, SourceType>();
        public readonly Dictionary<string, Views.DayView.IDayViewLoader> DayViewLoaders = new Dictionary<string, Views.DayView.IDayViewLoader>();
        public readonly Dictionary<string, Views.DayView.IDayViewUpdater> DayViewUpdaters = new Dictionary<string, Views.DayView.IDayViewUpdater>();
        public readonly Dictionary<string, Plugins.IActivityFetcher> ActivityFetchers = new Dictionary<string, Plugins.IActivityFetcher>();
        public readonly Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories =
            new Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>>();

        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel)
        {
            AddTimelineViewModelFactories[sourceTypeName] = createViewModel;
        }

        public void RegisterDayViewLoader(string sourceTypeName, Views.DayView.IDayViewLoader loader)
        {
            DayViewLoaders[sourceTypeName] = loader;
        }

        public void RegisterDayViewUpdater(string sourceTypeName, Views.DayView.IDayViewUpdater updater)
        {
            DayViewUpdaters[sourceTypeName] = updater;
        }

        public void RegisterActivityFetcher(string sourceTypeName, Plugins.IActivityFetcher fetcher)
        {
            ActivityFetchers[sourceTypeName] = fetcher;
        }

        public void RegisterSourceType(SourceType sourceType)
        {
            SourceTypes[sourceType.Name] = sourceType;
        }
    }
}

namespace Oblatix.CyveTor.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData);
    }

    public interface IContentTypeRegistry<TModel, TViewItem>
    {
        void RegisterTypeName(string typeName);
        void RegisterTextProvider(string key, Func<string> getText);
        void RegisterEditor(string name, Func<object> createEditor);
        void RegisterTimelineType(TimelineType timelineType);
    }

    /// <summary>The host's registry of one content type: its name, texts, editors and timeline types.</summary>
    public class ContentTypeRegistry<TModel, TViewItem> : IContentTypeRegistry<TModel, TViewItem>
    {
        public readonly List<string> TypeNames = new List<string>();
        public readonly Dictionary<string, Func<string>> TextProviders = new Dictionary<string, Func<string>>();
        public readonly Dictionary<string, Func<object>> Editors = new Dictionary<string, Func<object>>();
        public readonly List<TimelineType> TimelineTypes = new List<TimelineType>();

        public void RegisterTypeName(string typeName)
        {
            TypeNames.Add(typeName);
        }

        public void RegisterTextProvider(string key, Func<string> getText)
        {
            TextProviders[key] = getText;
        }

        public void RegisterEditor(string name, Func<object> createEditor)
        {
            Editors[name] = createEditor;
        }

        public void RegisterTimelineType(TimelineType timelineType)
        {
            TimelineTypes.Add(timelineType);
        }
    }

    /// <summary>The timelines that the client keeps.</summary>
    public class TimelineCache
    {
        public readonly List<Timeline> AllTimelines = new List<Timeline>();
    }
}

namespace Oblatix.CyveTor.Client.Plugins.LocalServerType
{
    // The client's own local database of recorded activities is not part of the host stand-in yet:
    // the local source type's loader and fetcher are registered, and say so when asked.
    public class LocalDayViewLoader : Views.DayView.IDayViewLoader, Views.DayView.IDayViewUpdater
    {
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, Views.DayView.DayViewLoadResult>, Exception> onLoadComplete)
        {
            onLoadComplete(null, new NotSupportedException("The host stand-in records no local activities"));
        }

        public void BeginGetUpdates(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, Views.DayView.DayViewUpdateResult>, Exception> onGetUpdatesComplete,
            Action<Dictionary<Timeline, Views.DayView.DayViewLoadResult>, Exception> onLoadComplete)
        {
            onGetUpdatesComplete(null, new NotSupportedException("The host stand-in records no local activities"));
        }
    }

    public class LocalActivityFetcher : IActivityFetcher
    {
        public IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            throw new NotSupportedException("The host stand-in records no local activities");
        }
    }
}

namespace Oblatix.CyveTor.Client.Plugins.ServerSourceType
{
    /// <summary>Translates a CyveTor server's timeline resources; the server source type is only registered here.</summary>
    public class ServerTimelineResourceTranslator
    {
    }
}

namespace Oblatix.CyveTor.Client.Plugins.AutoTagType
{
    public class AutoTagActivity : Activity
    {
    }

    public class AutoTagTimeline : Timeline
    {
        public AutoTagTimeline(ITimelineRepository timelineRepository, IGroupRepository groupRepository, TimelineType timelineType,
            string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
            TimelineRepository = timelineRepository;
            GroupRepository = groupRepository;
        }

        public ITimelineRepository TimelineRepository { get; private set; }
        public IGroupRepository GroupRepository { get; private set; }
    }
}

namespace Oblatix.CyveTor.Client.Plugins.AutoTagType.Dto
{
    public class AutoTag
    {
        public List<AutoTagRule> Rules { get; set; }
    }

    public class AutoTagRule
    {
        public int TimelineId { get; set; }
    }
}

namespace Oblatix.CyveTor.Client.Plugins.AutoTagType.AutoTagsEditorShell
{
    public class AutoTagViewItem
    {
        public List<RulesEditor.AutoTagRuleViewItem> Rules { get; set; }
    }

    public class AutoTagTimelineViewItem
    {
    }
}

namespace Oblatix.CyveTor.Client.Plugins.AutoTagType.AutoTagsEditorShell.RulesEditor
{
    public class AutoTagRuleViewItem
    {
        public AutoTagViewItem AutoTagViewItem { get; set; }
        public string TimelineString { get; set; }
    }
}

namespace Oblatix.CyveTor.Client.Main.Plugins
{
    public enum TimelineCommandLocation
    {
        ContextMenu,
        SourceMenu,
        ActivityMenu,
        SummaryMenu,
        DetailsColorMenu,
        Less
    }

    public interface IDayCommandRegistry
    {
        void RegisterCommand<TCommand>(TimelineCommandLocation location, int? order = null);
    }

    public interface IDayToolbarRegistry
    {
        void RegisterToolbarGroup<TViewModel>(int order);
        void RegisterToolbarCommand<TViewModel>(string group, int order);
    }

    /// <summary>The host's registry of the day view's commands and toolbar items, each with its place and order.</summary>
    public class DayViewRegistry : IDayCommandRegistry, IDayToolbarRegistry
    {
        public readonly List<Tuple<Type, TimelineCommandLocation, int?>> Commands = new List<Tuple<Type, TimelineCommandLocation, int?>>();
        /// <summary>Toolbar items: the view model, its group (none for a group of its own) and its order.</summary>
        public readonly List<Tuple<Type, string, int>> ToolbarItems = new List<Tuple<Type, string, int>>();

        public void RegisterCommand<TCommand>(TimelineCommandLocation location, int? order = null)
        {
            Commands.Add(Tuple.Create(typeof(TCommand), location, order));
        }

        public void RegisterToolbarGroup<TViewModel>(int order)
        {
            ToolbarItems.Add(Tuple.Create(typeof(TViewModel), (string)null, order));
        }

        public void RegisterToolbarCommand<TViewModel>(string group, int order)
        {
            ToolbarItems.Add(Tuple.Create(typeof(TViewModel), group, order));
        }
    }
}

// The client's day-view commands and toolbar view models: the plug-ins register them by type.
namespace Oblatix.CyveTor.Client.Plugins.Default.Commands
{
    public class CopyCommand { }
    public class FilterByTitleCommand { }
    public class ChangeAllInstancesParentDetailsCommand { }
    public class RenameAllInstancesDetailsCommand { }
    public class ChangeColorAllInstancesDetailsCommand { }
    public class ResetIconAllInstancesDetailsCommand { }
    public class AdvancedSearchCommand { }
    public class ChangeAllInstancesParentSummaryCommand { }
    public class ChangeColorAllInstancesSummaryCommand { }
    public class RenameAllInstancesSummaryCommand { }
    public class ResetIconAllInstancesSummaryCommand { }
    public class CopyGroupsCommand { }
    public class FilterByGroupCommand { }
    public class SeparatorCommand { }
    public class AddFolderCommand { }
    public class MoveToFolderCommand { }
    public class RemoveFromFolderCommand { }
    public class DeleteFolderCommand { }
}

namespace Oblatix.CyveTor.Client.Plugins.Tags.Commands
{
    public class ShowTagEditorCommand { }
    public class AddTagCommand { }
    public class PasteCommand { }
    public class OpenCommand { }
    public class EditCommand { }
    public class DeleteCommand { }
    public class ChangeAllInstancesTagParentDetailsCommand { }
    public class ChangeTagListColorDetailsCommand { }
    public class RenameTagListDetailsCommand { }
    public class UpdateTagCommand { }
    public class EditTagGroupCommand { }
    public class TagGroupCommand { }
    public class ChangeAllInstancesTagParentSummaryCommand { }
    public class ChangeTagListColorSummaryCommand { }
    public class RenameTagListSummaryCommand { }
}

namespace Oblatix.CyveTor.Client.Plugins.Tags
{
    public class AddTagViewModel { }
    public class StopWatchViewModel { }
}

namespace Oblatix.CyveTor.Client.Plugins.SmartSelection
{
    public class SmartSelectionViewModel { }
}
