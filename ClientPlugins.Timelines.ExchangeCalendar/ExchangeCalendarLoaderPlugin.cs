/*
 * Registers the calendar source with the host when the plugin is constructed. It first defines a
 * timeline type that allows several instances. Alongside it, it registers a factory producing
 * calendar timelines and one producing generic single-group activities as entities. It then
 * registers the day view loader, the add-timeline view model factory, the source type with its
 * translated name, help topic, icon and description, and finally the activity fetcher. The
 * timeline type and the source type are registered under the same key string.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Oblatix.CyveTor.Client.ActivityTimelines;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Common.ObjectBuilding;
using Oblatix.CyveTor.Common.Plugins.Timelines.Generic.GenericSingleGroup;
using Oblatix.CyveTor.Common.ServiceProviders.Manager;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.Ioc;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarLoaderPlugin
    {
        /// <summary>
        /// The display-name delegates look up this key on every call, so the name follows the
        /// current translation instead of being fixed here.
        /// </summary>
        private const string TranslationKeyExchangeCalendar = "CyveTor.Plugin.ExchangeCalendar.Name";
        private readonly ITranslator _translator;

        public ExchangeCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, PluginContext pluginContext)
        {
            _translator = translator;

            var dayViewLoader = objectBuilder.Build<ExchangeCalendarDayViewLoader>();
            {
                var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => _translator.GetTranslation(TranslationKeyExchangeCalendar)).WithAllowMultipleInstances(true);
                timelineTypeRegistry.RegisterTimeline(timelineType);
                // Each created timeline gets the generic group type name and a display name taken
                // from its type's default.
                timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new ExchangeCalendarTimeline(timelineType,
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    "CyveTor/Generic/Group",
                    t => t.TimelineType.GetDefaultDisplayName()));
                timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new GenericSingleGroupActivity());
            }

            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, dayViewLoader);
            // The view model is resolved from the service locator each time the factory is
            // invoked.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, serviceLocator.GetInstance<AddExchangeCalendarSourceTimelineViewModel>);
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => _translator.GetTranslation(TranslationKeyExchangeCalendar), 4)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.ExchangeCalendar;component/Images/Office365.png")
                .WithGetDescription(() => translator.GetTranslation("CyveTor.Plugin.ExchangeCalendar.Description")));
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, objectBuilder.Build<ExchangeCalendarActivityFetcher>());
        }
    }
}
