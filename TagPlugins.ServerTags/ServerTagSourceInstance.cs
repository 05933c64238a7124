/*
 * Refreshes one server's tags into the shared tag source cache. Update finds the configured
 * server, fetches its tag combinations and turns each one into a cache item. It reports the
 * outcome through a ServerTagCacheUpdatedEvent that carries a null exception on success. On
 * failure it logs, publishes the exception when the server was found, and rethrows. UpdateSettings
 * can swap the settings between updates.
 */
namespace Oblatix.CyveTor.Common.Servers.ServerTags
{
    using System;
    using System.Linq;
    using Oblatix.CyveTor.Common.Plugins.Timelines.Tags;
    using Oblatix.CyveTor.Common.Servers.Resources;
    using Oblatix.CyveTor.Common.Servers.Web;
    using Oblatix.CyveTor.Common.TagSources;
    using Oblatix.CyveTor.Shared.Logging;
    using Oblatix.CyveTor.Shared.Tags;

    public class ServerTagSourceInstance : BasicTagSourceInstance
    {
        /// <summary>
        /// Not readonly because UpdateSettings replaces it, and the next Update then reads the new
        /// ServerId.
        /// </summary>
        private ServerTagSourceSettings _settings;
        private readonly string _cacheTimestamp;
        private readonly ServerCache _serverCache;
        private readonly IWebClientService _webClientService;
        private readonly IEventHub _eventHub;

        public ServerTagSourceInstance(ServerTagSourceSettings settings, string cacheTimestamp, ServerCache serverCache, IWebClientService webClientService, IEventHub eventHub)
        {
            _settings = settings;
            _cacheTimestamp = cacheTimestamp;
            _serverCache = serverCache;
            _webClientService = webClientService;
            _eventHub = eventHub;
        }

        protected override void Update()
        {
            Server server = null;

            try
            {
                // Single throws when no cached server has this id, or when more than one does;
                // server then stays null in the catch block.
                server = _serverCache.GetAll().Single(s => s.ServerId == _settings.ServerId);
                
                ServerResponse<TagCombinationListResource> response = _webClientService.GetTagCombinationList(server, _cacheTimestamp);
                
                // When the response is null the cache is left as it was, yet the success event
                // below is still published.
                if (response != null)
                {
                    // Each tag combination becomes one item holding all of its single tags in one
                    // casing.
                    var tagSourceItems = response.Resource.TagCombinations.Select(tc => new TagSourceItem
                                                                                               {
                                                                                                   Tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tc)
                                                                                               }).ToArray();

                    // The response's ETag header is passed to the cache along with the new items.
                    TagSourceCache.Update(InstanceId, tagSourceItems, response.Headers["ETag"], true);
                }

                _eventHub.Publish(new ServerTagCacheUpdatedEvent(server, null));
            }
            catch (Exception exc)
            {
                // Names the server by URL when the lookup succeeded, otherwise by the configured
                // id.
                ApplicationLog.WriteError("Error updating server tag cache for server {0}.", server == null ? _settings.ServerId.ToString() : server.Url);

                // The failure event needs a server object, so a failed lookup is only logged.
                if (server != null)
                {
                    _eventHub.Publish(new ServerTagCacheUpdatedEvent(server, exc));
                }

                // Rethrows so the caller of Update still sees the failure.
                throw;
            }
        }

        public override void UpdateSettings(ITagSourceSettings settings)
        {
            _settings = (ServerTagSourceSettings)settings;
        }
    }
}
