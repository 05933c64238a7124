/*
 * Registers a generic timeline type named "CyveTor/Generic/Group", with folder, group and
 * single-group activity factories. Its display name comes from the "Activities" translation.
 */
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Common.Plugins;
using Oblatix.CyveTor.Common.Plugins.Timelines.Generic;
using Oblatix.CyveTor.Common.Plugins.Timelines.Generic.GenericSingleGroup;
using Oblatix.CyveTor.Common.ServiceProviders.Manager;

namespace CommonPlugins.Core
{
    [Plugin]
    public class GenericGroupTimelinePlugin
    {
        private const string TranslationKeyActivities = "Activities";

        public GenericGroupTimelinePlugin(ITimelineTypeRegistry timelineTypeRegistry, ITranslator translator, PluginContext pluginContext)
        {
            // The chained With calls configure the type before it is registered: an activity is
            // limited to one group, and the timeline is flagged as a drag-drop source.
            timelineTypeRegistry.RegisterTimeline(
                new TimelineType(pluginContext.Spec, "CyveTor/Generic/Group", () => translator.GetTranslation(TranslationKeyActivities))
                    .WithActivityCanHaveMultipleGroups(false)
                    .WithIsDragDropSource(true)
                );

            // The name string is repeated literally here and matches the one given to
            // RegisterTimeline.
            timelineTypeRegistry.RegisterTimelineEntityFactory("CyveTor/Generic/Group", () => new GenericFolder());
            timelineTypeRegistry.RegisterTimelineEntityFactory("CyveTor/Generic/Group", () => new GenericGroup());
            timelineTypeRegistry.RegisterTimelineEntityFactory("CyveTor/Generic/Group", () => new GenericSingleGroupActivity());
        }
    }
}
