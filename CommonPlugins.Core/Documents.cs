/*
 * Registers the documents timeline type with factories for document activities, groups and
 * folders. Only folders get a display-name callback, which maps a folder's key to a translation
 * key and looks it up.
 */
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Folders;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Plugins.Timelines.Documents;
using Oblatix.CyveTor.Common.ServiceProviders.Manager;

namespace CommonPlugins.Core
{
    [Plugin]
    public class DocumentTimelinePlugin
    {
        private const string TimelineTypeName = "CyveTor/Documents";

        private readonly ITranslator _translator;

        public DocumentTimelinePlugin(ITimelineTypeRegistry timelineTypeRegistry, ITranslator translator, PluginContext pluginContext)
        {
            _translator = translator;
            timelineTypeRegistry.RegisterTimeline(
                new TimelineType(pluginContext.Spec, TimelineTypeName, () => _translator.GetTranslation("Documents"))
            );
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new DocumentActivity());
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new DocumentGroup());
            // Passing the instance method as a delegate lets each created folder call back into
            // this plugin's stored translator.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new DocumentFolder(GetDefaultFolderDisplayName));
        }

        /// <summary>
        /// Returns the translation only when KeyHashStored is set and the translator yields a
        /// non-null string; every other case gives an empty string.
        /// </summary>
        private string GetDefaultFolderDisplayName(Folder folder)
        {
            string text = folder.KeyHashStored ? _translator.GetTranslation(DocumentFolderKeys.GetTranslationKeyFromKey(folder.Key)) : null;
            if (text == null)
            {
                text = string.Empty;
            }
            return text;
        }

    }
}
