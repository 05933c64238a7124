/*
 * Registers the local source type under one name: a single LocalDayViewLoader serves as both
 * day-view loader and day-view updater, a LocalActivityFetcher fetches activities, and the
 * SourceType itself carries a lazily translated name, the value 1 and an icon resource path.
 */
using Oblatix.CyveTor.Client.ActivityTimelines;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Client.Plugins.LocalServerType;
using Oblatix.CyveTor.Client.Views.DayView;
using Oblatix.CyveTor.Common.ObjectBuilding;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Timelines;

namespace ClientPlugins.Core
{
    [Plugin]
    public class LocalSourcePlugin
    {
        public const string SourceTypeName = "CyveTor/Local";

        public LocalSourcePlugin(ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, ITranslator translator)
        {
            // Built once and reused for both roles, so loading and updating share this object.
            var localDayViewLoader = objectBuilder.Build<LocalDayViewLoader>();
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, localDayViewLoader);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, objectBuilder.Build<LocalActivityFetcher>());
            sourceTypeRegistry.RegisterDayViewUpdater(SourceTypeName, localDayViewLoader);
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation("CyveTor.LocalTimeline.Name"), 1).WithIcon32Path("pack://application:,,,/ClientPlugins.Core;component/Images/LocalSource.png"));
        }
    }
}
