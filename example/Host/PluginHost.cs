/*
 * Sets up the client's services over a data folder, builds the plug-in types found in the
 * assemblies beside the program, and runs text commands against what those plug-ins registered.
 * The constructor does all set-up in a fixed order: sign-in environment variables, instances
 * registered in the ServiceContainer, database-backed repositories built from them, plug-in
 * construction, then the built-in tag sources and their initialization. Execute splits a line,
 * dispatches on its first word to one command method, and returns everything that method wrote as
 * one string. The add, edit, day, updates and search commands are declared alongside in the same
 * partial class. Dispose releases the sign-in service and each plug-in or tag source that is
 * disposable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Oblatix.CyveTor.Client;
using Oblatix.CyveTor.Client.ActivityTimelines;
using Oblatix.CyveTor.Client.Main.Plugins;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Client.Plugins.AutoTagType.AutoTagsEditorShell;
using Oblatix.CyveTor.Client.Plugins.AutoTagType.Dto;
using Oblatix.CyveTor.Client.Views;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Common.ActivityTimelines.Activities;
using Oblatix.CyveTor.Common.ActivityTimelines.DeletedEntities;
using Oblatix.CyveTor.Common.ActivityTimelines.Folders;
using Oblatix.CyveTor.Common.ActivityTimelines.GroupLists;
using Oblatix.CyveTor.Common.ActivityTimelines.Groups;
using Oblatix.CyveTor.Common.ActivityTimelines.Timelines;
using Oblatix.CyveTor.Common.Core;
using Oblatix.CyveTor.Common.DataAccess;
using Oblatix.CyveTor.Common.DocumentDb;
using Oblatix.CyveTor.Common.Infrastructure.UnitOfWork;
using Oblatix.CyveTor.Common.ObjectBuilding;
using Oblatix.CyveTor.Common.Servers;
using Oblatix.CyveTor.Common.Servers.Repositories;
using Oblatix.CyveTor.Common.Servers.ServerTags;
using Oblatix.CyveTor.Common.ServiceProviders.Manager;
using Oblatix.CyveTor.Common.TagSources;
using Oblatix.CyveTor.Common.TagSources.LocalTagTimeline;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Documents;
using Oblatix.CyveTor.Plugins.GroupLists;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using TagPlugins.LocalTagRepository;

namespace CyveTor.ExampleHost
{
    /// <summary>The host's part: the stand-in services over a data folder, the plug-ins built into them, and the commands.</summary>
    public partial class PluginHost : IDisposable
    {
        /// <summary>
        /// An assembly counts as a plug-in only if it references an assembly with this simple name;
        /// see FindPluginAssemblies.
        /// </summary>
        private const string HostAssemblyName = "Oblatix.CyveTor.Client";

        /// <summary>
        /// Shared services go in here so that built plug-ins and types can reach them. The
        /// registries below are also kept as fields so the commands can read what the plug-ins put
        /// into them.
        /// </summary>
        public readonly ServiceContainer Services = new ServiceContainer();
        public readonly TimelineTypeRegistry TimelineTypes = new TimelineTypeRegistry();
        public readonly SourceTypeRegistry SourceTypes = new SourceTypeRegistry();
        public readonly DayViewRegistry DayView = new DayViewRegistry();
        public readonly ContentTypeRegistry<AutoTag, AutoTagViewItem> AutoTagContentType = new ContentTypeRegistry<AutoTag, AutoTagViewItem>();
        public readonly TimelineCache TimelineCache = new TimelineCache();
        public readonly EventHub EventHub = new EventHub();
        /// <summary>
        /// These four are assigned once in the constructor, each after the registrations it is
        /// built from.
        /// </summary>
        public readonly LocalDatabase Database;
        public readonly TimelineRepository Timelines;
        public readonly TagSourceCache TagSourceCache;
        public readonly TagSourceService TagSources;
        /// <summary>
        /// Plug-in instances in build order: assemblies by file name, then types by full name.
        /// </summary>
        public readonly List<object> Plugins = new List<object>();
        /// <summary>
        /// The second argument is a new random Guid written as 32 hex digits, so it differs on
        /// every run. The constructor then publishes this service's id, secret and URLs through
        /// environment variables.
        /// </summary>
        public readonly GoogleSignInService GoogleSignIn = new GoogleSignInService("cyvetor-example-host", Guid.NewGuid().ToString("N"));
        private readonly string _dataFolder;

        public PluginHost(string dataFolder)
        {
            // The path is made absolute so the database, settings and plug-in folders below keep
            // pointing at the same place even if the current directory changes later.
            _dataFolder = Path.GetFullPath(dataFolder);
            // CreateDirectory does nothing when the folder already exists, so a reused data folder
            // keeps its database and settings.
            Directory.CreateDirectory(_dataFolder);
            // Google's sign-in goes to its stand-in, and its page opens in this program as the browser.
            Environment.SetEnvironmentVariable("CYVETOR_GOOGLE_CLIENT_ID", GoogleSignIn.ClientId);
            Environment.SetEnvironmentVariable("CYVETOR_GOOGLE_CLIENT_SECRET", GoogleSignIn.ClientSecret);
            Environment.SetEnvironmentVariable("CYVETOR_GOOGLE_AUTH_URI", GoogleSignIn.AuthorizationUrl);
            Environment.SetEnvironmentVariable("CYVETOR_GOOGLE_TOKEN_URI", GoogleSignIn.TokenUrl);
            Environment.SetEnvironmentVariable("BROWSER", new Uri(typeof(PluginHost).Assembly.CodeBase).LocalPath);

            // All of these instances are registered before any Services.Build call below. A new
            // registration that a built type may draw on belongs ahead of that type's Build call.
            Services.RegisterInstance<ITranslator>(new KeyTranslator());
            Services.RegisterInstance(new ApplicationSettings(Path.Combine(_dataFolder, "Settings")));
            Services.RegisterInstance<ITimelineTypeRegistry>(TimelineTypes);
            // The one TimelineTypes object is registered under its concrete type and several
            // interfaces, including the two factory interfaces further down, so every such lookup
            // yields this same registry.
            Services.RegisterInstance(TimelineTypes);
            Services.RegisterInstance<ISourceTypeRegistry>(SourceTypes);
            // DayView serves both day-view interfaces, so commands and toolbar items land in the
            // one object that ListPlugins reads.
            Services.RegisterInstance<IDayCommandRegistry>(DayView);
            Services.RegisterInstance<IDayToolbarRegistry>(DayView);
            Services.RegisterInstance<IContentTypeRegistry<AutoTag, AutoTagViewItem>>(AutoTagContentType);
            Services.RegisterInstance(TimelineCache);
            Services.RegisterInstance<IGroupRepository>(new GroupRepository());
            Services.RegisterInstance<IEventHub>(EventHub);

            // The database file sits in the data folder. The single LocalDatabase object is
            // registered under its own type and three interfaces.
            Database = new LocalDatabase(Path.Combine(_dataFolder, "CyveTor.db"));
            Services.RegisterInstance(Database);
            Services.RegisterInstance<IDbGateway>(Database);
            Services.RegisterInstance<IDbCommandFactory>(Database);
            Services.RegisterInstance<IDbConnectionPool>(Database);
            // A factory delegate is registered rather than one instance, so each call to it begins
            // a new unit of work through Database.BeginUnitOfWork.
            Services.RegisterInstance<Func<IUnitOfWork>>(Database.BeginUnitOfWork);
            Services.RegisterInstance<ITimelineFactory>(TimelineTypes);
            Services.RegisterInstance<ITimelineEntityFactory>(TimelineTypes);
            Services.RegisterInstance<IPasswordEncryptor>(new PasswordEncryptor());
            Services.RegisterInstance<IDatabaseManager>(new DatabaseManager());
            // One SqlSelectCommands object is built and then registered under each of the seven
            // command interfaces that follow.
            var selectCommands = Services.Build<SqlSelectCommands>();
            Services.RegisterInstance<IDbActivityCommands>(selectCommands);
            Services.RegisterInstance<IDbGroupCommands>(selectCommands);
            Services.RegisterInstance<IDbGroupListCommands>(selectCommands);
            Services.RegisterInstance<IDbFolderCommands>(selectCommands);
            Services.RegisterInstance<IDbDeletedEntityCommands>(selectCommands);
            Services.RegisterInstance<IDbTimelineCommands>(selectCommands);
            Services.RegisterInstance<IDbDocumentCommands>(selectCommands);
            // Kept in a field as well, because the timeline commands read and save timelines
            // through it.
            Timelines = Services.Build<TimelineRepository>();
            Services.RegisterInstance<ITimelineRepository>(Timelines);
            Services.RegisterInstance<IGroupListRepository>(Services.Build<GroupListRepository>());
            Services.RegisterInstance<IServerRepository>(Services.Build<ServerRepository>());
            Services.RegisterInstance(Services.Build<ServerCache>());
            Services.RegisterInstance<IWebClientService>(new WebClientService());
            // Kept in a field for RefreshTags, which reads cached items by instance id, and
            // registered under both its interface and its own type.
            TagSourceCache = Services.Build<TagSourceCache>();
            Services.RegisterInstance<ITagSourceCache>(TagSourceCache);
            Services.RegisterInstance(TagSourceCache);
            TagSources = Services.Build<TagSourceService>();
            Services.RegisterInstance(TagSources);

            // Plug-ins are built only after every host service above is registered, and before the
            // built-in tag sources. Each plug-in gets a PluginContext holding its assembly name,
            // its own folder at DATA/Plugins/NAME, and the folder its assembly was loaded from.
            foreach (var assembly in FindPluginAssemblies(AppDomain.CurrentDomain.BaseDirectory))
            {
                var name = assembly.GetName().Name;
                var context = new PluginContext(name, Path.Combine(_dataFolder, "Plugins", name), Path.GetDirectoryName(assembly.Location));
                // Only types carrying PluginAttribute directly are built, since inherit is false.
                // Sorting by full name keeps the build order, and so the Plugins list, the same
                // from run to run.
                foreach (var type in LoadableTypes(assembly).Where(t => t.IsDefined(typeof(PluginAttribute), false)).OrderBy(t => t.FullName))
                {
                    // The context is passed to Build together with the type. The returned object
                    // is kept for the plugins listing and for Dispose.
                    Plugins.Add(Services.Build(type, context));
                }
            }

            // Only the third of these built-in tag sources comes with a settings view-model
            // factory, so it is the only one of them that the tagsource command can edit.
            TagSources.RegisterTagSource(new TagSourceDescriptor("CyveTor.TagSource.ServerTags", Services.Build<ServerTagSource>()));
            TagSources.RegisterTagSource(new TagSourceDescriptor("CyveTor.TagSource.LocalTagTimeline", Services.Build<LocalTagTimelineTagSource>()));
            TagSources.RegisterTagSource(new TagSourceDescriptor("CyveTor.TagSource.LocalTagRepository",
                Services.Build<LocalTagRepositoryTagSource>(), () => new LocalTagRepositoryTagSettingsViewModel()));
            // Initialize is called once, after the plug-ins and all three built-in tag sources are
            // registered.
            TagSources.Initialize();
        }

        /// <summary>The assembly's types but its views, whose WPF does not run here.</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            // When some types cannot load, GetTypes throws ReflectionTypeLoadException, whose
            // Types array has nulls in their places. The loaded rest is still returned, so the
            // plug-ins among them can be built.
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>The assemblies in the folder that are built against the client.</summary>
        private static IEnumerable<Assembly> FindPluginAssemblies(string folder)
        {
            // Files are taken in ordinal name order, so assemblies, and with them plug-ins, load
            // in the same order on every machine.
            foreach (var file in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                AssemblyName assemblyName;
                try
                {
                    // GetAssemblyName reads the name without loading the file. A DLL that is not a
                    // managed assembly throws BadImageFormatException and is skipped.
                    assemblyName = AssemblyName.GetAssemblyName(file);
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                // Every managed DLL in the folder is loaded, including those that turn out not to
                // reference the client.
                var assembly = Assembly.Load(assemblyName);
                // The reference is matched by simple name only, so a reference to any version of
                // the client qualifies.
                if (assembly.GetReferencedAssemblies().Any(r => r.Name == HostAssemblyName))
                {
                    yield return assembly;
                }
            }
        }

        /// <summary>Runs one command line and returns what it prints.</summary>
        public string Execute(string commandLine)
        {
            var words = CommandLine.Split(commandLine);
            // An empty or blank line prints nothing.
            if (words.Count == 0)
            {
                return "";
            }
            var output = new StringBuilder();
            // Any exception from a command becomes one Error line, such as an index past the words
            // given or a failed Single, so one bad line does not end the input loop. Output
            // written before the exception is kept.
            try
            {
                // Command names are case-sensitive. add and edit share the wizard, which tells
                // them apart by words[0].
                switch (words[0])
                {
                    case "plugins":
                        ListPlugins(output);
                        break;
                    case "title":
                        FindDocument(words, output);
                        break;
                    case "tagsource":
                        EditTagSource(words, output);
                        break;
                    case "tags":
                        RefreshTags(output);
                        break;
                    case "add":
                    case "edit":
                        RunTimelineWizard(words, output);
                        break;
                    case "day":
                        LoadDay(words, output);
                        break;
                    case "updates":
                        GetUpdates(words, output);
                        break;
                    case "search":
                        Search(words, output);
                        break;
                    default:
                        output.AppendLine("Unknown command: " + words[0]);
                        break;
                }
            }
            catch (Exception e)
            {
                output.AppendLine("Error: " + e.Message);
            }
            return output.ToString();
        }

        /// <summary>
        /// Prints the plug-ins and then everything they registered, one line per entry, registry by
        /// registry in a fixed order. Optional flags and details are appended only when they are
        /// set.
        /// </summary>
        private void ListPlugins(StringBuilder output)
        {
            foreach (var plugin in Plugins)
            {
                output.AppendLine("Plugin " + plugin.GetType().FullName);
            }
            foreach (var timelineType in TimelineTypes.TimelineTypes)
            {
                output.AppendLine(string.Format("Timeline type {0} \"{1}\" from {2}{3}{4}{5}{6}", timelineType.TypeName,
                    timelineType.GetDefaultDisplayName(), timelineType.Spec,
                    timelineType.IsDragDropSource ? ", drag-drop source" : "",
                    timelineType.ActivityCanHaveMultipleGroups ? ", multiple groups" : "",
                    timelineType.IsEditable ? ", editable" : "",
                    timelineType.AllowMultipleInstances ? ", multiple instances" : ""));
            }
            // Entity factories are grouped by key, so one line lists every factory under the same
            // key. Each factory is called here just to name the class it makes.
            foreach (var factories in TimelineTypes.EntityFactories.GroupBy(f => f.Key))
            {
                output.AppendLine(string.Format("Entity factories {0}: {1}", factories.Key,
                    string.Join(", ", factories.Select(f => f.Value().GetType().Name))));
            }
            // A HelpTopic of None, a null icon path or a null description delegate each leave that
            // part out of the line.
            foreach (var sourceType in SourceTypes.SourceTypes.Values)
            {
                output.AppendLine(string.Format("Source type {0} \"{1}\" order {2}{3}{4}{5}", sourceType.Name, sourceType.GetDisplayName(), sourceType.Order,
                    sourceType.HelpTopic == WebTopicId.None ? "" : ", help " + sourceType.HelpTopic,
                    sourceType.Icon32Path == null ? "" : ", icon " + sourceType.Icon32Path,
                    sourceType.GetDescription == null ? "" : ", description \"" + sourceType.GetDescription() + "\""));
            }
            ListByName(output, "Day-view loader", SourceTypes.DayViewLoaders);
            ListByName(output, "Day-view updater", SourceTypes.DayViewUpdaters);
            ListByName(output, "Activity fetcher", SourceTypes.ActivityFetchers);
            foreach (var wizard in SourceTypes.AddTimelineViewModelFactories)
            {
                output.AppendLine(string.Format("Add-timeline wizard {0}: {1}", wizard.Key, wizard.Value().GetType().Name));
            }
            foreach (var command in DayView.Commands)
            {
                output.AppendLine(string.Format("Day command {0} at {1} order {2}", command.Item1.Name, command.Item2,
                    command.Item3.HasValue ? command.Item3.ToString() : "none"));
            }
            foreach (var item in DayView.ToolbarItems)
            {
                // A null second item marks a toolbar group; otherwise the item is a command, and
                // the second item names the group it sits in.
                output.AppendLine(item.Item2 == null
                    ? string.Format("Toolbar group {0} order {1}", item.Item1.Name, item.Item3)
                    : string.Format("Toolbar command {0} in {1} order {2}", item.Item1.Name, item.Item2, item.Item3));
            }
            foreach (var typeName in AutoTagContentType.TypeNames)
            {
                output.AppendLine("Content type " + typeName);
            }
            foreach (var text in AutoTagContentType.TextProviders)
            {
                output.AppendLine(string.Format("Content text {0} \"{1}\"", text.Key, text.Value()));
            }
            foreach (var editor in AutoTagContentType.Editors)
            {
                output.AppendLine(string.Format("Content editor \"{0}\" makes {1}", editor.Key, editor.Value().GetType().Name));
            }
            foreach (var timelineType in AutoTagContentType.TimelineTypes)
            {
                // A timeline is created from each content timeline type only to show its class,
                // type name and display name; nothing here saves it.
                var timeline = timelineType.CreateTimeline();
                output.AppendLine(string.Format("Content timeline type \"{0}\" makes {1} {2} \"{3}\"", timelineType.GetDescription(),
                    timeline.GetType().Name, timeline.TypeName, timeline.DisplayName));
            }
            // Retrievers are listed in the same order in which the title command asks them.
            foreach (var retreiver in GetDocumentRetreivers())
            {
                output.AppendLine("Document retriever " + retreiver.GetType().Name);
            }
        }

        private static void ListByName<T>(StringBuilder output, string what, Dictionary<string, T> registered)
        {
            foreach (var item in registered)
            {
                // Shows each entry's key and the runtime class of its value, not the declared type
                // T.
                output.AppendLine(string.Format("{0} {1}: {2}", what, item.Key, item.Value.GetType().Name));
            }
        }

        private IEnumerable<IDocumentRetreiver> GetDocumentRetreivers()
        {
            // Sorted ascending by the CallOrder of each retriever's DocumentRetreiverAttribute,
            // and a class without the attribute sorts as 0. OrderBy is stable, so ties keep the
            // order that GetAll returns.
            return Services.GetAll<IDocumentRetreiver>().OrderBy(r =>
            {
                var attribute = (DocumentRetreiverAttribute)Attribute.GetCustomAttribute(r.GetType(), typeof(DocumentRetreiverAttribute));
                return attribute == null ? 0 : attribute.CallOrder;
            });
        }

        private void FindDocument(IList<string> words, StringBuilder output)
        {
            if (words.Count != 3)
            {
                // Exactly two arguments are needed. A title with blanks must be quoted, as in
                // title editor "notes.txt - Editor".
                output.AppendLine("Usage: title PROCESS \"WINDOW TITLE\"");
                return;
            }
            var application = new ApplicationInfo(words[1], words[2]);
            // Select is lazy, so retrievers are asked one at a time in CallOrder. The first
            // non-null document ends the search, and later retrievers are never called.
            var document = GetDocumentRetreivers().Select(r => r.GetDocument(application)).FirstOrDefault(d => d != null);
            if (document == null)
            {
                output.AppendLine("No document found");
                return;
            }
            output.AppendLine("Document: " + document.DocumentName);
            output.AppendLine("Group: " + document.DocumentGroupName);
            output.AppendLine("Display name: " + document.DocumentDisplayName);
        }

        private void EditTagSource(IList<string> words, StringBuilder output)
        {
            // words[1] is a tag source id. Single throws unless exactly one registered tag source
            // has it, and Execute turns that into an Error line.
            var tagSource = TagSources.GetTagSources().Single(t => t.ServiceInfo.Id == words[1]);
            if (tagSource.CreateSettingsViewModel == null)
            {
                output.AppendLine("The tag source has no settings");
                return;
            }
            // Only the first saved instance of this tag source is edited. With none, the view
            // model starts from null settings and a new instance is created on save.
            var instance = TagSources.GetTagSourceInstances().FirstOrDefault(i => i.TagSource == tagSource);
            var viewModel = tagSource.CreateSettingsViewModel();
            viewModel.Initialize(instance == null ? null : instance.Settings);
            // Name=Value words are applied in order, then the dispatcher runs for a while so that
            // any timers the view model started can fire before the properties are printed.
            if (words.Count > 2)
            {
                foreach (var assignment in words.Skip(2))
                {
                    Properties.Set(viewModel, assignment);
                }
                Properties.LetTimersRun(TimeSpan.FromSeconds(2.5));
            }
            Properties.Print(viewModel, output);
            // BeforeOk and OnOk are awaited synchronously through Result and Wait. A false from
            // BeforeOk leaves everything unsaved.
            if (!viewModel.BeforeOk().Result)
            {
                output.AppendLine("Not saved");
                return;
            }
            viewModel.OnOk().Wait();
            // An existing instance keeps its id, name, description, approval flag and update
            // history, and takes only the new settings. Otherwise a new instance is made from the
            // tag source, its id and the new settings.
            var saved = instance == null
                ? TagSourceInstance.CreateNew(tagSource, tagSource.ServiceInfo.Id, null, false, viewModel.Settings)
                : new TagSourceInstance(instance.Id, tagSource, instance.Name, instance.Description, instance.IsApprovedTagSource, viewModel.Settings,
                    instance.LastSuccessUpdateTime, instance.LastUpdateTime, instance.LastUpdateError);
            TagSources.SaveTagSourceInstance(saved);
            output.AppendLine("Saved instance " + saved.Id);
        }

        private void RefreshTags(StringBuilder output)
        {
            foreach (var instance in TagSources.GetTagSourceInstances())
            {
                // Instances with a null TagSource are skipped, since both the refresh and the line
                // printed for the instance need it.
                if (instance.TagSource == null)
                {
                    continue;
                }
                // Refresh runs first, so that GetItems then reads the cache as this refresh left
                // it.
                TagSources.Refresh(instance);
                string cacheTimestamp;
                var items = TagSourceCache.GetItems(instance.Id, out cacheTimestamp);
                output.AppendLine(string.Format("Instance {0} {1} ({2}){3}{4}{5}", instance.Id, instance.Name, instance.TagSource.ServiceInfo.Id,
                    instance.IsApprovedTagSource ? ", approved" : "", cacheTimestamp == null ? "" : ", timestamp " + cacheTimestamp,
                    instance.LastUpdateError == null ? "" : ", error: " + instance.LastUpdateError));
                foreach (var item in items)
                {
                    output.Append("  " + string.Join(", ", item.Tags));
                    // Besides Tags, each non-null public property of an item is printed as
                    // Name=value. Item classes with extra data therefore show it without any code
                    // here.
                    foreach (var property in item.GetType().GetProperties().Where(p => p.Name != "Tags" && p.GetValue(item) != null))
                    {
                        output.Append("; " + property.Name + "=" + property.GetValue(item));
                    }
                    output.AppendLine();
                }
            }
        }

        public void Dispose()
        {
            GoogleSignIn.Dispose();
            // Plug-ins come first, then the registered tag sources. Only those that implement
            // IDisposable are disposed.
            foreach (var disposable in Plugins.Concat(TagSources.GetTagSources().Select(t => t.TagSource)).OfType<IDisposable>())
            {
                disposable.Dispose();
            }
        }
    }
}
