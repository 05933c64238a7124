/*
 * Registers an editable tags timeline type on which an activity may carry several groups, plus
 * factories for tag activities and tag groups. A tag activity's default display name is built from
 * the display names of its groups.
 */
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Plugins.Timelines.Tags;
using Oblatix.CyveTor.Common.ServiceProviders.Manager;
using System.Linq;
using Oblatix.CyveTor.Plugins.Groups;

namespace CommonPlugins.Core
{
    [Plugin]
    public class TagTimelinePlugin
    {
        private const string TimelineTypeName = "CyveTor/Tags";
        private const string TranslationKeyTags = "Tags";
        /// <summary>
        /// These public string constants name stopwatch settings, and each value equals its own
        /// constant name.
        /// </summary>
        public const string StopwatchName = "StopwatchName";
        public const string StopwatchNotes = "StopwatchNotes";
        public const string StopwatchNotificationEveryXMinutes = "StopwatchNotificationEveryXMinutes";
        public const string StopwatchStartTime = "StopwatchStartTime";


        private readonly ITranslator _translator;

        public TagTimelinePlugin(ITimelineTypeRegistry timelineTypeRegistry, ITranslator translator, PluginContext pluginContext)
        {
            _translator = translator;
            timelineTypeRegistry.RegisterTimeline(
                new TimelineType(pluginContext.Spec, TimelineTypeName, () => _translator.GetTranslation(TranslationKeyTags))
                    .WithActivityCanHaveMultipleGroups(true)
                    .WithIsEditable(true)
            );
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new TagActivity(GetDefaultDisplayName));
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new TagGroup());
        }

        /// <summary>
        /// Casts the activity to TagActivity and joins its groups' display names with ", ". Groups
        /// "Work" and "Client" give "Work, Client", and no groups give an empty string.
        /// </summary>
        private static string GetDefaultDisplayName(Oblatix.CyveTor.Plugins.Activities.Activity activity)
        {
            return string.Join(", ", ((TagActivity)activity).Groups.Select(g => g.DisplayName).ToArray());
        }

    }
}
