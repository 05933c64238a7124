/*
 * Registers the "CyveTor/Generic/GroupList" timeline type, with factories for folders, groups,
 * group lists and multiple-group activities. Unlike the single-group generic type, it lets an
 * activity belong to several groups.
 */
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Common.ServiceProviders.Manager;
using Oblatix.CyveTor.Common.Plugins.Timelines.Generic;
using Oblatix.CyveTor.Common.Plugins.Timelines.Generic.GenericGroupList;

namespace CommonPlugins.Core
{
    [Plugin]
    public class GenericGroupListTimelinePlugin
    {
        private const string TranslationKeyActivities = "Activities";

        public GenericGroupListTimelinePlugin(ITimelineTypeRegistry timelineTypeRegistry, ITranslator translator, PluginContext pluginContext)
        {
            // The display name reuses the "Activities" translation key, resolved each time the
            // lambda runs. The type is also flagged as a drag-drop source.
            timelineTypeRegistry.RegisterTimeline(
                new TimelineType(pluginContext.Spec, "CyveTor/Generic/GroupList", () => translator.GetTranslation(TranslationKeyActivities))
                    .WithActivityCanHaveMultipleGroups(true)
                    .WithIsDragDropSource(true)
                );
            // All four factories share the same literal type name as the registration above.
            timelineTypeRegistry.RegisterTimelineEntityFactory("CyveTor/Generic/GroupList", () => new GenericFolder());
            timelineTypeRegistry.RegisterTimelineEntityFactory("CyveTor/Generic/GroupList", () => new GenericGroup());
            timelineTypeRegistry.RegisterTimelineEntityFactory("CyveTor/Generic/GroupList", () => new GenericGroupList());
            timelineTypeRegistry.RegisterTimelineEntityFactory("CyveTor/Generic/GroupList", () => new GenericMultipleGroupActivity());
        }
    }
}
