/*
 * Registers the auto-tag content type when the plugin is constructed: a type name, a translated
 * label and an editor factory, then the AutoMapper maps from auto-tag DTOs to view items, and a
 * timeline type whose factory builds AutoTagTimeline objects. Translations sit inside lambdas, so
 * they are read when a registry calls them rather than here. The rule map reads the shared
 * TimelineCache each time it maps.
 */
using System.Linq;
using AutoMapper;
using ClientPlugins.Core.Views.DayView.SummaryView.TimelineView.GenericSource;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Client.Plugins.AutoTagType;
using Oblatix.CyveTor.Client.Plugins.AutoTagType.AutoTagsEditorShell;
using Oblatix.CyveTor.Client.Plugins.AutoTagType.AutoTagsEditorShell.RulesEditor;
using Oblatix.CyveTor.Client.Plugins.AutoTagType.Dto;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using ITimelineRepository = Oblatix.CyveTor.Common.ActivityTimelines.Timelines.ITimelineRepository;

namespace ClientPlugins.Core
{
    [Plugin]
    public class AutoTagLoaderPlugin
    {
        /// <summary>
        /// Used both as the text provider key and as the translation key it looks up.
        /// </summary>
        private const string TranslationKeyAutotagType = "AutotagType";

        public AutoTagLoaderPlugin(IContentTypeRegistry<AutoTag, AutoTagViewItem> registry,
            IGroupRepository groupRepository,
            ITranslator translator,
            ITimelineRepository timelineRepository,
            TimelineCache timelineCache)
        {
           
            registry.RegisterTypeName("CyveTor.Autotag");
            registry.RegisterTextProvider(TranslationKeyAutotagType, () => translator.GetTranslation(TranslationKeyAutotagType));
            registry.RegisterEditor(translator.GetTranslation("CyveTor.Plugin.AutoTag.Description"), () => new AutoTagActivity());

            // AfterMap runs after the members are copied, so each mapped rule gets a
            // back-reference to its parent view item.
            Mapper.CreateMap<AutoTag, AutoTagViewItem>()
                .AfterMap((s, d) =>
                {
                    foreach (var rule in d.Rules)
                        rule.AutoTagViewItem = d;
                });

            // A TimelineId above 0 resolves to the cached timeline's DisplayName, or the
            // translated "Unknown" if no cached timeline has that id; 0 or below gives null. Two
            // cached timelines with the same id make SingleOrDefault throw.
            Mapper.CreateMap<AutoTagRule, AutoTagRuleViewItem>()
                .ForMember(x => x.TimelineString, x => x.MapFrom(src => src.TimelineId > 0
                    ? (timelineCache.AllTimelines.SingleOrDefault(t => t.TimelineId == src.TimelineId) != null ? timelineCache.AllTimelines.SingleOrDefault(t => t.TimelineId == src.TimelineId).DisplayName : translator.GetTranslation("Unknown"))
                    : null));

            Mapper.CreateMap<AutoTagTimeline, AutoTagTimelineViewItem>();
            // Declared before assignment so the factory lambda can capture it; the lambda runs
            // later and passes the finished TimelineType into each AutoTagTimeline.
            TimelineType timelineType = null;
            timelineType = new TimelineType(() => translator.GetTranslation("CyveTor.Plugin.AutoTag.Description"),
                () =>
                    new AutoTagTimeline(timelineRepository, groupRepository, timelineType, "CyveTor/Autotag", "CyveTor/Generic/Group", t => translator.GetTranslation("AutoTags"))
                    , () => translator.GetTranslation("AutoTags"));

            registry.RegisterTimelineType(timelineType);
            Mapper.CreateMap<AutoTagViewItem, AutoTagSummaryViewItem>();

         
        }
    }
}
