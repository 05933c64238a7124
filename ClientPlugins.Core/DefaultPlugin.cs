/*
 * Registers the default day-view commands with the command registry, each by type with a menu
 * location and a number. All work happens in the constructor; the class keeps no state.
 */
using Oblatix.CyveTor.Client.Main.Plugins;
using Oblatix.CyveTor.Client.Plugins.Default.Commands;
using Oblatix.CyveTor.Plugins;

namespace ClientPlugins.Core
{
    [Plugin]
    public class DefaultPlugin
    {
        public DefaultPlugin(
            IDayCommandRegistry dayCommandRegistry)
        {
            // Activity-menu numbers here are 30, 40 and 900; TagTimelineClientPlugin registers
            // DeleteCommand at 30 and another parent command at 40 in the same location.
            dayCommandRegistry.RegisterCommand<CopyCommand>(TimelineCommandLocation.ActivityMenu, 30);
            dayCommandRegistry.RegisterCommand<FilterByTitleCommand>(TimelineCommandLocation.ActivityMenu, 900);

            dayCommandRegistry.RegisterCommand<ChangeAllInstancesParentDetailsCommand>(TimelineCommandLocation.ActivityMenu, 40);
            // Every DetailsColorMenu registration in this class, details and summary variants
            // alike, passes 0, so the number does not tell them apart.
            dayCommandRegistry.RegisterCommand<RenameAllInstancesDetailsCommand>(TimelineCommandLocation.DetailsColorMenu, 0);
            dayCommandRegistry.RegisterCommand<ChangeColorAllInstancesDetailsCommand>(TimelineCommandLocation.DetailsColorMenu, 0);
            dayCommandRegistry.RegisterCommand<ResetIconAllInstancesDetailsCommand>(TimelineCommandLocation.DetailsColorMenu, 0);
            // The only registration here in the Less location.
            dayCommandRegistry.RegisterCommand<AdvancedSearchCommand>(TimelineCommandLocation.Less, 0);

            // Summary-menu numbers run 100, 300, 400, 500, 595, 600, 700, 800, so the separator at
            // 500 falls between the filter at 400 and the folder commands from 595 onwards.
            dayCommandRegistry.RegisterCommand<ChangeAllInstancesParentSummaryCommand>(TimelineCommandLocation.SummaryMenu, 100);

            dayCommandRegistry.RegisterCommand<ChangeColorAllInstancesSummaryCommand>(TimelineCommandLocation.DetailsColorMenu, 0);
            dayCommandRegistry.RegisterCommand<RenameAllInstancesSummaryCommand>(TimelineCommandLocation.DetailsColorMenu, 0);
            dayCommandRegistry.RegisterCommand<ResetIconAllInstancesSummaryCommand>(TimelineCommandLocation.DetailsColorMenu, 0);
            dayCommandRegistry.RegisterCommand<CopyGroupsCommand>(TimelineCommandLocation.SummaryMenu, 300);
            dayCommandRegistry.RegisterCommand<FilterByGroupCommand>(TimelineCommandLocation.SummaryMenu, 400);
            dayCommandRegistry.RegisterCommand<SeparatorCommand>(TimelineCommandLocation.SummaryMenu, 500);
            dayCommandRegistry.RegisterCommand<AddFolderCommand>(TimelineCommandLocation.SummaryMenu, 595);
            dayCommandRegistry.RegisterCommand<MoveToFolderCommand>(TimelineCommandLocation.SummaryMenu, 600);
            dayCommandRegistry.RegisterCommand<RemoveFromFolderCommand>(TimelineCommandLocation.SummaryMenu, 700);
            dayCommandRegistry.RegisterCommand<DeleteFolderCommand>(TimelineCommandLocation.SummaryMenu, 800);
        }
    }
}
