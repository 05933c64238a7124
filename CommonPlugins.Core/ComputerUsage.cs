/*
 * Sets up the computer usage timeline. It builds three overnight-inactivity objects through the
 * object builder and registers them as service instances, then registers the timeline type and
 * factories for its activities and groups. Those factories get callbacks that derive default
 * display names from translations, and an activity simply takes its group's name.
 */
using Oblatix.CyveTor.Common.ActivityTimelines.Activities;
using Oblatix.CyveTor.Common.Plugins.Timelines.ComputerUsage.OvernightInactivity;
using Oblatix.CyveTor.Common.ObjectBuilding;
using Oblatix.CyveTor.Common.ServiceProviders.Manager;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Plugins.Timelines.ComputerUsage;

namespace CommonPlugins.Core
{
    [Plugin]
    public class ComputerUsageTimelinePlugin
    {
        private const string TimelineTypeName = "CyveTor/ComputerUsage";

        private readonly ITranslator _translator;

        public ComputerUsageTimelinePlugin(IServiceRegistry serviceRegistry, IObjectBuilder objectBuilder, ITimelineTypeRegistry timelineTypeRegistry, ITranslator translator, PluginContext pluginContext)
        {
            _translator = translator;

            // The filter is registered under the IDefaultActivityFilter interface, while the
            // updater and handler are registered without an explicit type argument.
            serviceRegistry.RegisterInstance<IDefaultActivityFilter>(objectBuilder.Build<OvernightInactivityFilter>());
            serviceRegistry.RegisterInstance(objectBuilder.Build<OvernightInactivityUpdater>());
            serviceRegistry.RegisterInstance(objectBuilder.Build<OvernightInactivityUpdateHandler>());

            timelineTypeRegistry.RegisterTimeline(new TimelineType(pluginContext.Spec, TimelineTypeName, () => _translator.GetTranslation("ComputerUsage")));

            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new ComputerUsageActivity(GetDefaultActivityDisplayName));
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new ComputerUsageGroup(GetDefaultGroupDisplayName));
        }

        private string GetDefaultActivityDisplayName(Activity activity)
        {
            return GetDefaultGroupDisplayName(activity.Group);
        }

        /// <summary>
        /// A translation is sought only when the group's KeyHashStored is true. Otherwise, or when
        /// the translator returns null, the name falls back to an empty string, so callers never
        /// get null.
        /// </summary>
        private string GetDefaultGroupDisplayName(Group group)
        {
            string text = group.KeyHashStored ? _translator.GetTranslation(ComputerUsageKeys.GetTranslationKeyFromKey(group.Key)) : null;
            if (text == null)
            {
                text = string.Empty;
            }
            return text;
        }

    }
}
