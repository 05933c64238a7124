/*
 * Registers the tag commands for the day view in context, source, activity, details-color and
 * summary menus, plus a "Tags" toolbar command and a stopwatch toolbar group. Everything happens
 * in the constructor through the two registries passed in.
 */
using Oblatix.CyveTor.Client.Main.Plugins;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Client.Plugins.Tags;
using Oblatix.CyveTor.Client.Plugins.Tags.Commands;
using Oblatix.CyveTor.Plugins;

namespace ClientPlugins.Core
{
    [Plugin]
    public class TagTimelineClientPlugin
    {
        public TagTimelineClientPlugin(IDayCommandRegistry dayCommandRegistry, IDayToolbarRegistry dayToolbarRegistry)
        {
            // ShowTagEditorCommand, AddTagCommand and UpdateTagCommand omit the number, while
            // PasteCommand passes null explicitly, so that parameter accepts null.
            dayCommandRegistry.RegisterCommand<ShowTagEditorCommand>(TimelineCommandLocation.ContextMenu);
            dayCommandRegistry.RegisterCommand<AddTagCommand>(TimelineCommandLocation.SourceMenu);
            dayCommandRegistry.RegisterCommand<PasteCommand>(TimelineCommandLocation.SourceMenu, null);
            // Activity-menu numbers 10, 20, 30, 40; DefaultPlugin also uses 30 and 40 in this
            // location.
            dayCommandRegistry.RegisterCommand<OpenCommand>(TimelineCommandLocation.ActivityMenu, 10);
            dayCommandRegistry.RegisterCommand<EditCommand>(TimelineCommandLocation.ActivityMenu, 20);
            dayCommandRegistry.RegisterCommand<DeleteCommand>(TimelineCommandLocation.ActivityMenu, 30);
            dayCommandRegistry.RegisterCommand<ChangeAllInstancesTagParentDetailsCommand>(TimelineCommandLocation.ActivityMenu, 40);
            dayCommandRegistry.RegisterCommand<ChangeTagListColorDetailsCommand>(TimelineCommandLocation.DetailsColorMenu, 0);
            dayCommandRegistry.RegisterCommand<RenameTagListDetailsCommand>(TimelineCommandLocation.DetailsColorMenu, 0);
            dayCommandRegistry.RegisterCommand<UpdateTagCommand>(TimelineCommandLocation.DetailsColorMenu);
            // -100 is the only negative number passed in these files; the stopwatch group's 200
            // sits above the smart-selection group's 100.
            dayToolbarRegistry.RegisterToolbarCommand<AddTagViewModel>("Tags", -100);
            dayToolbarRegistry.RegisterToolbarGroup<StopWatchViewModel>(200);
            // Summary-menu numbers 10, 20 and 40 are all below DefaultPlugin's lowest summary
            // number, 100.
            dayCommandRegistry.RegisterCommand<EditTagGroupCommand>(TimelineCommandLocation.SummaryMenu, 10);
            dayCommandRegistry.RegisterCommand<TagGroupCommand>(TimelineCommandLocation.SummaryMenu, 20);
            dayCommandRegistry.RegisterCommand<ChangeAllInstancesTagParentSummaryCommand>(TimelineCommandLocation.SummaryMenu, 40);
            dayCommandRegistry.RegisterCommand<ChangeTagListColorSummaryCommand>(TimelineCommandLocation.DetailsColorMenu, 0);
            dayCommandRegistry.RegisterCommand<RenameTagListSummaryCommand>(TimelineCommandLocation.DetailsColorMenu, 0);
        }
    }
}
