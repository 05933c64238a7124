/*
 * These tests check tag sources against the example plugin host: a typed-in repository of tag
 * combinations, a timeline read from the database, and per-server tags fetched over HTTP. Each
 * test sets up input, either by typing host commands or by writing rows into the shared database
 * file. It then reads what the host shows through the "tags" command or the tag source cache. Some
 * tests publish update events and wait for the cache to react. The server test also disposes the
 * host and starts a new one on the same data folder to check that cached tags and ETags persist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Common.ActivityTimelines.Activities;
using Oblatix.CyveTor.Common.DataAccess;
using Oblatix.CyveTor.Common.Servers.Repositories;
using Oblatix.CyveTor.Common.Servers.ServerTags;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Timelines;
using TagPlugins.LocalTagRepository;
using Xunit;

namespace Backend.Tests
{
    public class TagSourcesTests : HostTests
    {
        /// <summary>
        /// Creates the data folder if needed and opens the CyveTor.db file in it, so rows written
        /// here show up in the host's later output.
        /// </summary>
        private LocalDatabase NewDatabase()
        {
            Directory.CreateDirectory(DataFolder);
            return new LocalDatabase(Path.Combine(DataFolder, "CyveTor.db"));
        }

        [Fact]
        public void TheLocalTagRepositoryPreviewsAndFillsTheCacheWithTheDistinctCombinations()
        {
            // The command string holds escaped newlines. The second line repeats the first with
            // different case and a doubled "call", and an empty line sits before "B", so only two
            // distinct combinations should remain.
            var output = Host.Execute("tagsource CyveTor.TagSource.LocalTagRepository \"UserTagCombinations=Client A, Call\\nclient a,call, CALL\\n\\nB\"");
            Assert.Contains("Preview=Client A,Call\\nB\\n\nShowError=False\n", output);

            Assert.Contains("(CyveTor.TagSource.LocalTagRepository)\n  Client A, Call\n  B\n", Host.Execute("tags"));
        }

        [Fact]
        public async Task TheLocalTagRepositoryShowsAnErrorForAMalformedLine()
        {
            var viewModel = new LocalTagRepositoryTagSettingsViewModel();
            // The second line has an empty tag between its commas, which counts as malformed.
            viewModel.Initialize(new LocalTagRepositoryTagSourceSettings { UserTagCombinations = "a, b\na, , b" });
            Assert.True(viewModel.ShowError);

            viewModel.Initialize(new LocalTagRepositoryTagSourceSettings { UserTagCombinations = "a, b" });
            Assert.False(viewModel.ShowError);
            viewModel.UserTagCombinations = "c";
            // OnOk copies the edited text into Settings; before it, Settings still holds the text
            // passed to Initialize.
            await viewModel.OnOk();
            Assert.Equal("c", ((LocalTagRepositoryTagSourceSettings)viewModel.Settings).UserTagCombinations);
        }

        [Fact]
        public void TheLocalTagTimelineFillsTheCacheFromTheTagsTimelineAndRefreshesOnItsUpdates()
        {
            // List 1 orders group 1 (DisplayOrder 0) before group 2, so it reads "client a,
            // project x". The three activities have timestamps 4, 5 and 6, which makes 6 the cache
            // timestamp.
            NewDatabase().Execute(
                "insert into [Group] (TimelineId, DisplayName) values (1, 'client a'), (1, 'project x'), (1, 'client b');" +
                "insert into GroupList (TimelineId) values (1), (1);" +
                "insert into GroupListItem (GroupListId, GroupId, DisplayOrder) values (1, 2, 1), (1, 1, 0), (2, 3, 0);" +
                "insert into Activity (TimelineId, GroupListId, TextData, UpdatedTimestamp) values " +
                "(1, 1, '<TagActivityTextData><Notes>call</Notes></TagActivityTextData>', 4), (1, 1, null, 5), (1, 2, null, 6);");

            Assert.Equal("Instance 1 Local Tag Timeline (CyveTor.TagSource.LocalTagTimeline), timestamp 6\n" +
                         "  client a, project x; UpdatedTimestamp=5\n" +
                         "  client a, project x; Notes=call; UpdatedTimestamp=4\n" +
                         "  client b; UpdatedTimestamp=6\n", Host.Execute("tags"));

            // The edited row keeps timestamp 4, which is not newer than the cached 6, so after
            // this update the cache is still expected to hold "call".
            Host.Database.Execute("update Activity set TextData = '<TagActivityTextData><Notes>mail</Notes></TagActivityTextData>' where UpdatedTimestamp = 4");
            PublishActivityUpdate(1);
            // The refresh runs asynchronously. A negative check has nothing to spin on, so the
            // test sleeps instead.
            Thread.Sleep(500);
            Assert.Equal("call", ((dynamic)CachedItems(1)[1]).Notes);

            Host.Database.Execute("update Activity set UpdatedTimestamp = 7 where UpdatedTimestamp = 6; delete from Activity where UpdatedTimestamp = 5");
            // The update names timeline 2, so it should be ignored even though a row now has
            // timestamp 7.
            PublishActivityUpdate(2);
            Thread.Sleep(500);
            Assert.Equal(3, CachedItems(1).Length);

            PublishActivityUpdate(1);
            // Now the update names timeline 1 and a newer row exists, so the cache reloads: the
            // deleted row disappears and the edited notes appear.
            Assert.True(SpinWait.SpinUntil(() => CachedItems(1).Length == 2, 5000));
            Assert.Equal("mail", ((dynamic)CachedItems(1)[0]).Notes);
        }

        private void PublishActivityUpdate(int timelineId)
        {
            // Only the timeline's type name and id are filled in, which are the fields this test
            // expects the tag timeline to match on.
            var activity = new Activity { Timeline = new Timeline(null, "CyveTor/Tags", null, null) { TimelineId = timelineId } };
            Host.EventHub.Publish(new ActivityUpdateCommitedEvent(false, new[] { activity }, new Activity[0], new Activity[0]));
        }

        private object[] CachedItems(int instanceId)
        {
            string cacheTimestamp;
            // The cache timestamp is read and then discarded; callers only need the items.
            return Host.TagSourceCache.GetItems(instanceId, out cacheTimestamp);
        }

        [Fact]
        public void ServerTagsFollowTheServersAndFillTheCacheFromEachServer()
        {
            var ifNoneMatch = new List<string>();
            using (var server = new LoopbackServer(context =>
            {
                // Records the ETag each request sends. The handler always answers with ETag "v1"
                // and returns null once the client already holds "v1".
                var etag = context.Request.Headers["If-None-Match"];
                ifNoneMatch.Add(etag);
                context.Response.Headers["ETag"] = "\"v1\"";
                return etag == "\"v1\"" ? null : context.Request.Url.AbsolutePath == "/TagCombinationList"
                    ? "{\"TagCombinations\": [\"Client A, project X, client a\", \"Project x\"]}" : "";
            }))
            {
                var database = NewDatabase();
                // Server 1 syncs and approves, server 2 syncs to a closed port, and server 3 does
                // not sync at all.
                database.Execute("insert into Server (Url, SyncTagsFromServer, ApproveServerTagsType) values (@p0, 1, 1), ('http://127.0.0.1:9', 1, 0), ('http://127.0.0.1:8', 0, 0)", server.Url);
                var events = new List<ServerTagCacheUpdatedEvent>();
                Host.EventHub.Subscribe<ServerTagCacheUpdatedEvent>(events.Add);

                var output = Host.Execute("tags");

                // The repeated "client a" collapses into "Client A" inside the first combination.
                Assert.Contains("Instance 2 " + server.Url + " (CyveTor.TagSource.ServerTags), approved, timestamp \"v1\"\n  Client A, project X\n  Project x\n", output);
                Assert.Contains("Instance 3 http://127.0.0.1:9 (CyveTor.TagSource.ServerTags), error:", output);
                Assert.Null(events.Single(e => e.Server.ServerId == 1).Error);
                Assert.NotNull(events.Single(e => e.Server.ServerId == 2).Error);

                Host.Dispose();
                // The new host reuses the data folder, so it must serve the cached tags and send
                // the stored ETag instead of fetching again.
                using (var restarted = new CyveTor.ExampleHost.PluginHost(DataFolder))
                {
                    Assert.Contains(server.Url + " (CyveTor.TagSource.ServerTags), approved, timestamp \"v1\"\n  Client A", restarted.Execute("tags"));
                    // Only two requests in total: the first run sent no ETag, and the restart sent
                    // "v1".
                    Assert.Equal(new[] { null, "\"v1\"" }, ifNoneMatch);

                    restarted.Database.Execute("update Server set ApproveServerTagsType = 0 where ServerId = 1; delete from Server where ServerId = 2");
                    restarted.EventHub.Publish(new ServerUpdateCommitedEvent());
                    var instances = restarted.TagSources.GetTagSourceInstances().Where(i => i.TagSource.ServiceInfo.Id == "CyveTor.TagSource.ServerTags");
                    var instance = Assert.Single(instances);
                    // The remaining server keeps its instance id 2 after the server list changes,
                    // but it loses approval.
                    Assert.Equal(2, instance.Id);
                    Assert.False(instance.IsApprovedTagSource);
                }
            }
        }
    }
}
