/*
 * Registers the custom web source type with the client while the plug-in is being constructed. It
 * registers the factory for the wizard page that adds such timelines, along with the source type's
 * translated name, help topic and description.
 */
using Oblatix.CyveTor.Client.ActivityTimelines;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Shared.Ioc;
using ClientPlugins.Timelines.WebSource.Wizard;

namespace ClientPlugins.Timelines.WebSource
{
	[Plugin]
	public class WebSourceLoaderPlugin
	{
		private const string TranslationKeyWebSource = "CyveTor.Plugin.CustomWebSource.Name";
		public const string SourceTypeName = "CyveTor/Web";

		private readonly ITranslator _translator;

		public WebSourceLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ISourceTypeRegistry sourceTypeRegistry)
		{
			_translator = translator;

			// GetInstance is passed as a delegate, so the view model is resolved each time the
			// wizard asks for one, not at registration.
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, serviceLocator.GetInstance<AddWebSourceTimelineViewModel>);
			// The name and description are delegates, so they are translated whenever they are
			// read rather than once here.
			sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => _translator.GetTranslation(TranslationKeyWebSource))
				.WithHelpTopic(WebTopics.HelpAddCustomWebTimeline)
				.WithGetDescription(() => translator.GetTranslation("CyveTor.Plugin.CustomWebSource.Description")));
		}
	}
}
