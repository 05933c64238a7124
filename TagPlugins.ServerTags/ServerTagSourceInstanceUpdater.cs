/*
 * Keeps the server tag source instances in step with the servers that have SyncTagsFromServer set.
 * Each run snapshots the existing instances of the "CyveTor.TagSource.ServerTags" source and the
 * qualifying servers. It saves an instance for each server that lacks one or whose URL or approval
 * changed, and removes instances whose server is no longer in the list. Runs are triggered by
 * server update events and messages and are serialized by a lock.
 */
namespace Oblatix.CyveTor.Common.Servers.ServerTags
{
    using System.Linq;
    using Oblatix.CyveTor.Common.Messaging.Messages;
    using Oblatix.CyveTor.Common.Servers.Repositories;
    using Oblatix.CyveTor.Common.TagSources;

    public class ServerTagSourceInstanceUpdater
    {
        /// <summary>
        /// Serializes UpdateTagSourceInstances so event-triggered runs cannot interleave their
        /// creates and deletes.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly IEventHub _eventHub;
        private readonly TagSourceService _tagSourceService;
        private readonly IServerRepository _serverRepository;

        public ServerTagSourceInstanceUpdater(IEventHub eventHub, TagSourceService tagSourceService, IServerRepository serverRepository)
        {
            _eventHub = eventHub;
            _tagSourceService = tagSourceService;
            _serverRepository = serverRepository;
        }

        public void SubscribeToServerUpdateEvents()
        {
            // The local event and the message both cause a full resync; their contents are
            // ignored.
            _eventHub.Subscribe<ServerUpdateCommitedEvent>(e => UpdateTagSourceInstances());
            _eventHub.Subscribe<ServerUpdateCommitedMessage>(e => UpdateTagSourceInstances());
        }

        public void UpdateTagSourceInstances()
        {
            lock (_syncRoot)
            {
                // This snapshot is taken before any change and is used by both steps below.
                var serverTagSourceInstances = _tagSourceService.GetTagSourceInstances()
                                                                .Where(i => i.TagSource != null && i.TagSource.ServiceInfo.Id == "CyveTor.TagSource.ServerTags")
                                                                .ToArray();

                // Servers with SyncTagsFromServer off are left out, so their instances are deleted
                // in the next step.
                Server[] servers = _serverRepository.GetAll()
                                                    .Where(s => s.SyncTagsFromServer)
                                                    .ToArray();

                CreateOrUpdateTagSourceInstances(serverTagSourceInstances, servers);
                DeleteTagSourceInstances(serverTagSourceInstances, servers);
            }
        }
        
        private void CreateOrUpdateTagSourceInstances(TagSourceInstance[] serverTagSourceInstances, System.Collections.Generic.IEnumerable<Server> servers)
        {
            // Single throws unless exactly one registered tag source has this id.
            var serverTagSource = _tagSourceService.GetTagSources().Single(ts => ts.ServiceInfo.Id == "CyveTor.TagSource.ServerTags");

            foreach (var server in servers)
            {
                // SingleOrDefault throws if two instances point at the same ServerId.
                var tagSourceInstance = serverTagSourceInstances.SingleOrDefault(i => ((ServerTagSourceSettings)i.Settings).ServerId == server.ServerId);

                string name = server.Url;
                // Any value other than the enum's default counts as approved.
                bool approved = server.ApproveServerTagsType != default(ApproveServerTagsType);

                // An instance is saved only when it is new, its URL changed, or its approval
                // changed; otherwise it is left untouched.
                if (tagSourceInstance == null || tagSourceInstance.Name != name || tagSourceInstance.IsApprovedTagSource != approved)
                {
                    // A new instance gets id 0, while an existing one keeps its id and carries
                    // over its last success time, last update time and last error.
                    tagSourceInstance = new TagSourceInstance((tagSourceInstance == null) ? 0 : tagSourceInstance.Id,
                                                              serverTagSource,
                                                              name,
                                                              null,
                                                              approved,
                                                              new ServerTagSourceSettings
                                                                  {
                                                                      ServerId = server.ServerId
                                                                  },
                                                              tagSourceInstance == null ? null : tagSourceInstance.LastSuccessUpdateTime,
                                                              tagSourceInstance == null ? null : tagSourceInstance.LastUpdateTime,
                                                              tagSourceInstance == null ? null : tagSourceInstance.LastUpdateError);

                    _tagSourceService.SaveTagSourceInstance(tagSourceInstance);
                }
            }
        }

        private void DeleteTagSourceInstances(System.Collections.Generic.IEnumerable<TagSourceInstance> serverTagSourceInstances, Server[] servers)
        {
            foreach (var tagSourceInstance in serverTagSourceInstances)
            {
                // Newly saved instances are not in the snapshot, so this loop cannot delete them.
                var server = servers.SingleOrDefault(s => s.ServerId == ((ServerTagSourceSettings)tagSourceInstance.Settings).ServerId);

                if (server == null)
                {
                    _tagSourceService.RemoveTagSourceInstance(tagSourceInstance.Id);
                }
            }
        }
    }
}
