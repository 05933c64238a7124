/*
 * These tests check what the core client plugins register through the test host: the day-view
 * commands and toolbar items, the local and server source types, and the autotag content type with
 * its one timeline type. They also check that mapping an autotag to its view item fills in the
 * names of its rules' timelines from the timeline cache. Each test reads registries from Host and
 * compares them with fixed values, so a change to a registration's place, order or key shows up
 * here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Oblatix.CyveTor.Client.Main.Plugins;
using Oblatix.CyveTor.Client.Plugins.AutoTagType;
using Oblatix.CyveTor.Client.Plugins.AutoTagType.AutoTagsEditorShell;
using Oblatix.CyveTor.Client.Plugins.AutoTagType.Dto;
using Oblatix.CyveTor.Client.Plugins.Default.Commands;
using Oblatix.CyveTor.Client.Plugins.SmartSelection;
using Oblatix.CyveTor.Client.Plugins.Tags;
using Oblatix.CyveTor.Client.Plugins.Tags.Commands;
using Oblatix.CyveTor.Plugins.Timelines;
using Xunit;

namespace Backend.Tests
{
    public class ClientCorePluginsTests : HostTests
    {
        [Fact]
        public void CommandsAndToolbarItemsAreRegisteredAtTheirPlaceAndOrder()
        {
            var commands = Host.DayView.Commands;
            // The total of 33 catches any command that is added or dropped. The Contains checks
            // pin a sample of (command type, location, order) entries; an order of null is part of
            // the expected tuple and must match as null.
            Assert.Equal(33, commands.Count);
            Assert.Contains(Tuple.Create(typeof(FilterByTitleCommand), TimelineCommandLocation.ActivityMenu, (int?)900), commands);
            Assert.Contains(Tuple.Create(typeof(AdvancedSearchCommand), TimelineCommandLocation.Less, (int?)0), commands);
            Assert.Contains(Tuple.Create(typeof(DeleteFolderCommand), TimelineCommandLocation.SummaryMenu, (int?)800), commands);
            Assert.Contains(Tuple.Create(typeof(ShowTagEditorCommand), TimelineCommandLocation.ContextMenu, (int?)null), commands);
            Assert.Contains(Tuple.Create(typeof(PasteCommand), TimelineCommandLocation.SourceMenu, (int?)null), commands);
            Assert.Contains(Tuple.Create(typeof(TagGroupCommand), TimelineCommandLocation.SummaryMenu, (int?)20), commands);

            // Assert.Equal compares the whole sequence in order. Each entry is (view model type,
            // group name or null, number), and the expected numbers 100, -100, 200 are not sorted,
            // so the check is on the collection as it is kept.
            Assert.Equal(new[]
            {
                Tuple.Create(typeof(SmartSelectionViewModel), (string)null, 100),
                Tuple.Create(typeof(AddTagViewModel), "Tags", -100),
                Tuple.Create(typeof(StopWatchViewModel), (string)null, 200)
            }, Host.DayView.ToolbarItems);
        }

        [Fact]
        public void TheLocalAndServerSourceTypesAreRegistered()
        {
            var local = Host.SourceTypes.SourceTypes["CyveTor/Local"];
            Assert.Equal("CyveTor.LocalTimeline.Name", local.GetDisplayName());
            Assert.Equal(1, local.Order);
            Assert.Equal("pack://application:,,,/ClientPlugins.Core;component/Images/LocalSource.png", local.Icon32Path);
            // Assert.Same checks that one object serves as both the loader and the updater for the
            // local source type.
            Assert.Same(Host.SourceTypes.DayViewLoaders["CyveTor/Local"], Host.SourceTypes.DayViewUpdaters["CyveTor/Local"]);
            Assert.True(Host.SourceTypes.ActivityFetchers.ContainsKey("CyveTor/Local"));

            var server = Host.SourceTypes.SourceTypes["CyveTor/Server"];
            Assert.Equal("CyveTor.Plugin.CyveTorServer.Name", server.GetDisplayName());
            Assert.Equal("CyveTor.Plugin.CyveTorServer.Description", server.GetDescription());
        }

        [Fact]
        public void TheAutotagContentTypeIsRegisteredWithItsTimelineType()
        {
            var registry = Host.AutoTagContentType;
            Assert.Equal(new[] { "CyveTor.Autotag" }, registry.TypeNames);
            // TextProviders and Editors map keys to factory functions, and the test calls them.
            // The editor is looked up by the description key, not by the type name.
            Assert.Equal("AutotagType", registry.TextProviders["AutotagType"]());
            Assert.IsType<AutoTagActivity>(registry.Editors["CyveTor.Plugin.AutoTag.Description"]());

            // Assert.Single fails unless exactly one timeline type is registered, and it returns
            // that type for the checks below.
            var timelineType = Assert.Single(registry.TimelineTypes);
            Assert.Equal("CyveTor.Plugin.AutoTag.Description", timelineType.GetDescription());
            var timeline = Assert.IsType<AutoTagTimeline>(timelineType.CreateTimeline());
            Assert.Equal("CyveTor/Autotag", timeline.TypeName);
            Assert.Equal("CyveTor/Generic/Group", timeline.GenericTypeName);
            // The created timeline refers back to the very type object that made it, not to an
            // equal copy.
            Assert.Same(timelineType, timeline.TimelineType);
            Assert.Equal("AutoTags", timeline.DisplayName);
        }

        [Fact]
        public void MappingAnAutotagNamesTheTimelinesOfItsRules()
        {
            // Only timeline 7 is in the cache, so the rules below give one hit, one miss and one
            // rule with no timeline.
            Host.TimelineCache.AllTimelines.Add(new Timeline(null, "CyveTor/Tags", null, null) { TimelineId = 7, DisplayName = "My tags" });
            var autoTag = new AutoTag
            {
                Rules = new List<AutoTagRule> { new AutoTagRule { TimelineId = 7 }, new AutoTagRule { TimelineId = 9 }, new AutoTagRule() }
            };

            var viewItem = Mapper.Map<AutoTag, AutoTagViewItem>(autoTag);

            // Traced: the rule for id 7 gets "My tags", id 9 is not in the cache and gets
            // "Unknown", and the third rule, whose TimelineId is left unset, gets null.
            Assert.Equal(new[] { "My tags", "Unknown", null }, viewItem.Rules.Select(r => r.TimelineString));
            // Every mapped rule must point back to the view item that holds it.
            Assert.All(viewItem.Rules, r => Assert.Same(viewItem, r.AutoTagViewItem));
        }
    }
}
