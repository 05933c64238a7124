namespace Oblatix.CyveTor.Common.Servers.ServerTags
{
    using System;

    /// <summary>Published when a server's tags were fetched into the tag cache, or with the error that stopped it.</summary>
    public class ServerTagCacheUpdatedEvent
    {
        public ServerTagCacheUpdatedEvent(Server server, Exception error)
        {
            Server = server;
            Error = error;
        }

        public Server Server { get; private set; }

        public Exception Error { get; private set; }
    }
}
