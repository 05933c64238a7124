/*
 * Registers a Google Calendar source with the client's plugin registries, and defines the plain
 * data classes that hold calendar groups and events. When the plugin host builds
 * GoogleCalendarLoaderPlugin, its constructor does all the work. It registers a shared calendar
 * service and importer, then uses them to build a day-view loader and an activity fetcher. It also
 * registers timeline, timeline-entity and source-type descriptions under one key read from the
 * assembly string table. CalendarEvent.FromGoogleEvent turns a Google API event into the local
 * CalendarEvent shape, handling date-only and date-time event times.
 */
namespace ClientPlugins.Timelines.GoogleCalendar {
    using Oblatix.CyveTor.Client.ActivityTimelines;
    using Oblatix.CyveTor.Client.Plugins;
    using Oblatix.CyveTor.Client.Views;
    using Oblatix.CyveTor.Client.Views.DayView;
    using Oblatix.CyveTor.Common.ObjectBuilding;
    using Oblatix.CyveTor.Common.Plugins.Timelines.Generic.GenericSingleGroup;
    using Oblatix.CyveTor.Common.ServiceProviders.Manager;
    using Oblatix.CyveTor.Common;
    using Oblatix.CyveTor.Plugins;
    using Oblatix.CyveTor.Plugins.Timelines;
    using Oblatix.CyveTor.Shared.Ioc;
    using System;
    using Google.Apis.Calendar.v3.Data;
    using ClientPlugins.Timelines.GoogleCalendar.Wizard;
    using System.Globalization;
    
    
    /// <summary>
    /// All registration happens in the constructor. The calendar service and importer are
    /// registered before the objectBuilder.Build calls, so the loader and fetcher are built only
    /// after both are in the service registry.
    /// </summary>
    [Plugin]
    public class GoogleCalendarLoaderPlugin {
        
        /// <summary>
        /// Public identifier constant; the constructor registers everything under the key read from
        /// the string table, not under this constant.
        /// </summary>
        public const string SourceTypeName = "CyveTor/GoogleCalendar";
        
        public const string TimelineTypeName = "CyveTor/GoogleCalendar";
        
        private const string PluginNameKey = "CyveTor.Plugin.GoogleCalendar.Name";
        
        public GoogleCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, PluginContext pluginContext, IServiceRegistry serviceRegistry) {
            // One service instance, rooted at the plugin's content directory, is created and
            // registered so the rest of the plugin works with the same object.
            GoogleCalendarService calendarService = new GoogleCalendarService(pluginContext.ContentDir);
            serviceRegistry.RegisterInstance<GoogleCalendarService>(calendarService);
            serviceRegistry.RegisterInstance<GoogleCalendarImporter>();
            GoogleCalendarDayViewLoader dayViewLoader = objectBuilder.Build<GoogleCalendarDayViewLoader>();
            
            // The display name is a lambda, so the translator is asked each time the name is read
            // rather than once at registration. Multiple instances of this timeline type may be
            // added.
            TimelineType timelineType = new TimelineType(pluginContext.Spec, AssemblyMetadata.StringTable.ReadString(1), () => translator.GetTranslation(AssemblyMetadata.StringTable.ReadString(716))).WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each factory call creates a new timeline, but every one shares the single
            // timelineType captured above. Its name delegate returns the type's default display
            // name.
            timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(AssemblyMetadata.StringTable.ReadString(1), () => new GoogleCalendarTimeline(timelineType, AssemblyMetadata.StringTable.ReadString(1), AssemblyMetadata.StringTable.ReadString(669), timeline => timeline.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimelineEntityFactory<GenericSingleGroupActivity>(AssemblyMetadata.StringTable.ReadString(1), () => new GenericSingleGroupActivity());
            
            sourceTypeRegistry.RegisterDayViewLoader(AssemblyMetadata.StringTable.ReadString(1), dayViewLoader);
            // Passing the method group, not an instance, means a view model is resolved from the
            // service locator each time the factory is invoked.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(AssemblyMetadata.StringTable.ReadString(1), serviceLocator.GetInstance<AddGoogleCalendarTimelineViewModel>);
            SourceType sourceType = new SourceType(AssemblyMetadata.StringTable.ReadString(1), () => translator.GetTranslation(AssemblyMetadata.StringTable.ReadString(716)), 5).WithHelpTopic(WebTopicId.HelpAddGoogleTimeline).WithIcon32Path(AssemblyMetadata.StringTable.ReadString(50));
            // Like the display name, the description is translated lazily through a lambda when it
            // is requested.
            sourceTypeRegistry.RegisterSourceType(sourceType.WithGetDescription(() => translator.GetTranslation(AssemblyMetadata.StringTable.ReadString(1117))));
            // The fetcher is built once here and that single instance serves every timeline of
            // this source type.
            sourceTypeRegistry.RegisterActivityFetcher(AssemblyMetadata.StringTable.ReadString(1), objectBuilder.Build<GoogleCalendarActivityFetcher>());
        }
    }
    
    /// <summary>
    /// Mutable holder for one calendar: its id, title, integer colour and events. Nothing is
    /// validated, and CalendarEvents stays null until it is assigned.
    /// </summary>
    public class CalendarGroup {
        
        private string id;
        
        private string title;
        
        private int color;
        
        private CalendarEvent[] calendarEvents;
        
        public CalendarGroup() {
        }
        
        public string Id {
            get {
                return this.id;
            }
            set {
                this.id = value;
            }
        }
        
        public string Title {
            get {
                return this.title;
            }
            set {
                this.title = value;
            }
        }
        
        public int Color {
            get {
                return this.color;
            }
            set {
                this.color = value;
            }
        }
        
        public CalendarEvent[] CalendarEvents {
            get {
                return this.calendarEvents;
            }
            set {
                this.calendarEvents = value;
            }
        }
    }
    
    /// <summary>
    /// Local, API-independent copy of one calendar event. Start and end are stored as DateTime,
    /// with IsAllDay recording whether the source gave only dates.
    /// </summary>
    public class CalendarEvent {
        
        private string id;
        
        private DateTime startTime;
        
        private DateTime endTime;
        
        private string summary;
        
        private string description;
        
        private string location;
        
        private bool isAllDay;
        
        public CalendarEvent() {
        }
        
        public string Id {
            get {
                return this.id;
            }
            set {
                this.id = value;
            }
        }
        
        public System.DateTime StartTime {
            get {
                return this.startTime;
            }
            set {
                this.startTime = value;
            }
        }
        
        public System.DateTime EndTime {
            get {
                return this.endTime;
            }
            set {
                this.endTime = value;
            }
        }
        
        public string Summary {
            get {
                return this.summary;
            }
            set {
                this.summary = value;
            }
        }
        
        public string Description {
            get {
                return this.description;
            }
            set {
                this.description = value;
            }
        }
        
        public string Location {
            get {
                return this.location;
            }
            set {
                this.location = value;
            }
        }
        
        public bool IsAllDay {
            get {
                return this.isAllDay;
            }
            set {
                this.isAllDay = value;
            }
        }
        
        /// <summary>
        /// Copies the text fields directly and derives the times. For example, an event whose
        /// Start.DateTime is null but Start.Date is set gets IsAllDay true. Its StartTime then
        /// comes from parsing that date string with the string-table format under the invariant
        /// culture. If the string does not match the format, ParseExact throws.
        /// </summary>
        public static CalendarEvent FromGoogleEvent(Google.Apis.Calendar.v3.Data.Event googleEvent) {
            CalendarEvent calendarEvent = new CalendarEvent();
            calendarEvent.Id = googleEvent.Id;
            calendarEvent.Summary = googleEvent.Summary;
            calendarEvent.Description = googleEvent.Description;
            calendarEvent.Location = googleEvent.Location;
            // The all-day flag is decided from Start alone; End is checked separately below and
            // may take the other branch.
            calendarEvent.IsAllDay = googleEvent.Start.DateTime == null;
            calendarEvent.StartTime = googleEvent.Start.DateTime == null ? DateTime.ParseExact(googleEvent.Start.Date, AssemblyMetadata.StringTable.ReadString(242), CultureInfo.InvariantCulture) : googleEvent.Start.DateTime.Value;
            // Mirrors the start logic for the end, so a date-only end is parsed with the same
            // format and a timed end uses its DateTime value directly.
            calendarEvent.EndTime = googleEvent.End.DateTime == null ? DateTime.ParseExact(googleEvent.End.Date, AssemblyMetadata.StringTable.ReadString(242), CultureInfo.InvariantCulture) : googleEvent.End.DateTime.Value;
            return calendarEvent;
        }
    }
}
