/*
 * These tests check the timeline types that six plugins register in the host's timeline-type
 * registry, with their flags, default names and Spec, and the entity factories of the group-list
 * type. They also check how entities created through the registry get their DisplayName.
 * Computer-usage groups and document folders take a translation key of their Key only while
 * KeyHashStored is true, and tag activities join the names of their groups.
 */
using System.Linq;
using Oblatix.CyveTor.Plugins.Folders;
using Oblatix.CyveTor.Plugins.GroupLists;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines.ComputerUsage;
using Oblatix.CyveTor.Plugins.Timelines.Tags;
using Xunit;

namespace Backend.Tests
{
    public class CoreTimelineTypesTests : HostTests
    {
        [Fact]
        public void TheSixPluginsRegisterTheirTimelineTypesWithFlagsAndEntityFactories()
        {
            var registry = Host.TimelineTypes;
            // Only types whose Spec is the core plugins' name are kept, keyed by type name. Each
            // value joins IsDragDropSource, ActivityCanHaveMultipleGroups, IsEditable and the
            // default name, so the group list gives "True,True,False,Activities". ToDictionary
            // throws if two such types share a name.
            var flags = registry.TimelineTypes.Where(t => (string)t.Spec == "CommonPlugins.Core").ToDictionary(t => t.TypeName,
                t => string.Join(",", t.IsDragDropSource, t.ActivityCanHaveMultipleGroups, t.IsEditable, t.GetDefaultDisplayName()));

            Assert.Equal("False,False,False,Applications", flags["CyveTor/Applications"]);
            Assert.Equal("False,False,False,ComputerUsage", flags["CyveTor/ComputerUsage"]);
            Assert.Equal("False,False,False,Documents", flags["CyveTor/Documents"]);
            Assert.Equal("True,False,False,Activities", flags["CyveTor/Generic/Group"]);
            Assert.Equal("True,True,False,Activities", flags["CyveTor/Generic/GroupList"]);
            Assert.Equal("False,True,True,Tags", flags["CyveTor/Tags"]);
            // The count of 6 rules out any seventh type registered with the same Spec.
            Assert.Equal(6, flags.Count);
            Assert.Equal("CommonPlugins.Core", registry.GetTimelineType("CyveTor/Tags").Spec);

            // EntityFactories holds key/value pairs, so one key can have several factories. The
            // test calls each group-list factory and compares the class names in the order they
            // are kept.
            var entities = registry.EntityFactories.Where(f => f.Key == "CyveTor/Generic/GroupList").Select(f => f.Value().GetType().Name);
            Assert.Equal(new[] { "GenericFolder", "GenericGroup", "GenericGroupList", "GenericMultipleGroupActivity" }, entities);
        }

        [Fact]
        public void ComputerUsageEntitiesAreNamedByTheTranslationOfTheirGroupKey()
        {
            var group = Host.TimelineTypes.CreateEntity<Group>("CyveTor/ComputerUsage");
            var activity = Host.TimelineTypes.CreateEntity<ComputerUsageActivity>("CyveTor/ComputerUsage");
            group.Key = "Locked";
            // The group is named from its Key only while KeyHashStored is true. The activity takes
            // its name from its group.
            group.KeyHashStored = true;
            activity.Group = group;

            Assert.Equal(ComputerUsageKeys.GetTranslationKeyFromKey("Locked"), group.DisplayName);
            Assert.Equal(group.DisplayName, activity.DisplayName);

            // With KeyHashStored false, the activity's name becomes the empty string, not the key.
            group.KeyHashStored = false;
            Assert.Equal("", activity.DisplayName);
        }

        [Fact]
        public void DocumentFoldersAreNamedByTheTranslationOfTheirKeyWhenItIsStored()
        {
            var folder = Host.TimelineTypes.CreateEntity<Folder>("CyveTor/Documents");
            folder.Key = "Recent";
            // Before KeyHashStored is set the folder's name is empty. Afterwards it is
            // "DocumentFolder." followed by the key.
            Assert.Equal("", folder.DisplayName);

            folder.KeyHashStored = true;
            Assert.Equal("DocumentFolder.Recent", folder.DisplayName);
        }

        [Fact]
        public void ATagActivityIsNamedByItsGroupsJoinedByCommas()
        {
            var activity = Host.TimelineTypes.CreateEntity<TagActivity>("CyveTor/Tags");
            // An activity with no group list is named with the empty string.
            Assert.Equal("", activity.DisplayName);

            activity.GroupList = new GroupList();
            foreach (var name in new[] { "Project", "Meeting" })
            {
                var tag = Host.TimelineTypes.CreateEntity<TagGroup>("CyveTor/Tags");
                tag.DisplayName = name;
                activity.GroupList.Groups.Add(tag);
            }
            // The group names are joined with ", " in the order they were added.
            Assert.Equal("Project, Meeting", activity.DisplayName);
        }
    }
}
