/*
 * Registers a database-backed timeline source type with the client when the plugin is constructed:
 * a reader service, one loader serving as both day-view loader and updater, an activity fetcher,
 * an add-timeline view model factory and the source type's display metadata, all keyed by the same
 * source type name.
 */
using Oblatix.CyveTor.Client.ActivityTimelines;
using Oblatix.CyveTor.Client.Views;
using Oblatix.CyveTor.Client.Views.DayView;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Common.ObjectBuilding;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.Ioc;
using ClientPlugins.Timelines.CyveTorDatabase.Wizard;

namespace ClientPlugins.Timelines.CyveTorDatabase
{
	[Plugin]
	public class CyveTorDatabaseLoaderPlugin
	{
		public const string TranslationKeyCyveTorDatabase = "CyveTor.Plugin.CyveTorDatabase.Name";
		/// <summary>
		/// Every registration in the constructor is keyed by this string.
		/// </summary>
		public const string SourceTypeName = "CyveTor/CyveTorDatabase";
        private readonly ITranslator _translator;

        public CyveTorDatabaseLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, IServiceRegistry serviceRegistry)
        {
            _translator = translator;

            // Registered before the Build calls below run.
            serviceRegistry.RegisterInstance<CyveTorDatabaseReader>();

            // One instance is built so the loader and updater registrations share it.
            var cyveTorDatabaseDayViewLoader = objectBuilder.Build<CyveTorDatabaseDayViewLoader>();
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, cyveTorDatabaseDayViewLoader);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, objectBuilder.Build<CyveTorDatabaseActivityFetcher>());
            sourceTypeRegistry.RegisterDayViewUpdater(SourceTypeName, cyveTorDatabaseDayViewLoader);
            // A method group is passed, so the locator is asked each time the factory runs.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, serviceLocator.GetInstance<AddCyveTorDatabaseSourceTimelineViewModel>);
            // The name and description are lambdas, so translations are looked up when read rather
            // than at registration.
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(SourceTypeName, () => _translator.GetTranslation(TranslationKeyCyveTorDatabase))
                .WithHelpTopic(WebTopics.HelpAddCyveTorDatabaseTimeline)
                .WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.CyveTorDatabase;component/Images/CyveTorDatabase.png")
                .WithGetDescription(() => translator.GetTranslation("CyveTor.Plugin.CyveTorDatabase.Description"))
                );
        }
	}
}
