/*
 * Registers the Outlook calendar timeline and source types with the host when the plugin is
 * constructed. The constructor builds the day-view loader and the activity fetcher, and registers
 * a timeline type that allows multiple instances, together with factories for the timeline and its
 * entities. It then registers a source type with its wizard view model, help topic, icon and
 * description.
 */
using Oblatix.CyveTor.Client.ActivityTimelines;
using Oblatix.CyveTor.Client.Views;
using Oblatix.CyveTor.Client.Views.DayView;
using Oblatix.CyveTor.Common.Localization;
using Oblatix.CyveTor.Common.ObjectBuilding;
using Oblatix.CyveTor.Common.Plugins.Timelines.Generic.GenericSingleGroup;
using Oblatix.CyveTor.Common.ServiceProviders.Manager;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Timelines;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Oblatix.CyveTor.Shared.Ioc;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	[Plugin]
	public class OutlookCalendarLoaderPlugin
	{
		private const string TranslationKeyOutlookCalendar = "CyveTor.Plugin.OutlookCalendar.Name";
		/// <summary>
		/// The source and timeline names are the same string, but the registrations below are keyed
		/// by one or the other, so a change to either value affects each registration that uses it.
		/// </summary>
		public const string SourceTypeName = "CyveTor/OutlookCalendar";
		public const string TimelineTypeName = "CyveTor/OutlookCalendar";

		private readonly ITranslator _translator;
		
		public OutlookCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, PluginContext pluginContext)
		{
			_translator = translator;
			var calendarViewDayLoader = objectBuilder.Build<OutlookCalendarDayViewLoader>();

			// The display name is passed as a lambda, so the translation is looked up each time
			// the name is requested rather than once at startup.
			var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => _translator.GetTranslation(TranslationKeyOutlookCalendar)).WithAllowMultipleInstances();
			timelineTypeRegistry.RegisterTimeline(timelineType);
			// Each new timeline gets this shared type, the generic group type name and a default
			// display name taken from the type.
			timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, "CyveTor/Generic/Group", t => t.TimelineType.GetDefaultDisplayName()));
			timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new GenericSingleGroupActivity());

			sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, calendarViewDayLoader);
			// Passing the method group means the wizard view model is resolved when the registry
			// asks for it, not at registration.
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, serviceLocator.GetInstance<AddOutlookCalendarSourceTimelineViewModel>);
			sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => _translator.GetTranslation(TranslationKeyOutlookCalendar), 4)
				.WithHelpTopic(Oblatix.CyveTor.Common.WebTopics.HelpAddOutlookTimeline)
				.WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.OutlookCalendar;component/Images/OutlookSource.png")
				.WithGetDescription(()=>translator.GetTranslation("CyveTor.Plugin.OutlookCalendar.Description")));
			sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, objectBuilder.Build<OutlookCalendarActivityFetcher>());
		}
	}
}
