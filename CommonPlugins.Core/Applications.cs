/*
 * Registers an applications timeline type and attaches two entity factories to it, one for
 * activities and one for groups. The type's display name is a lambda, so the translation is looked
 * up whenever it is invoked, not once at construction.
 */
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Plugins.Timelines.Applications;
using Oblatix.CyveTor.Common.ServiceProviders.Manager;

namespace CommonPlugins.Core
{
    [Plugin]
    public class ApplicationTimelinePlugin
    {
        private const string TimelineTypeName = "CyveTor/Applications";
        private const string TranslationKeyApplications = "Applications";
        public ApplicationTimelinePlugin(ITimelineTypeRegistry timelineTypeRegistry, ITranslator translator, PluginContext pluginContext)
        {
            timelineTypeRegistry.RegisterTimeline(
                new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(TranslationKeyApplications))
            );
            // Both factories are keyed by the same name passed to RegisterTimeline, tying them to
            // that timeline type.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new ApplicationActivity());
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new ApplicationGroup());
        }
    }
}
