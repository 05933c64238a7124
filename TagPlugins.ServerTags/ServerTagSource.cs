/*
 * Creates the per-server tag source instances. Each instance is built from its settings plus the
 * server cache, web client and event hub this source was constructed with.
 */
namespace Oblatix.CyveTor.Common.Servers.ServerTags
{
    using Oblatix.CyveTor.Common.TagSources;

    public class ServerTagSource : BasicTagSource
    {
        private readonly IWebClientService _webClientService;
        private readonly ServerCache _serverCache;
        private readonly IEventHub _eventHub;

        public ServerTagSource(ITagSourceCache tagSourceCache, IWebClientService webClientService, ServerCache serverCache, IEventHub eventHub) 
            : base(tagSourceCache)
        {
            _webClientService = webClientService;
            _serverCache = serverCache;
            _eventHub = eventHub;
        }

        /// <summary>
        /// The settings must be a ServerTagSourceSettings; any other type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        protected override BasicTagSourceInstance CreateServerTagSourceInstance(ITagSourceSettings settings, string cacheTimestamp)
        {
            return new ServerTagSourceInstance((ServerTagSourceSettings)settings, cacheTimestamp, _serverCache, _webClientService, _eventHub);
        }
    }
}
