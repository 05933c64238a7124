/*
 * Plugin entry point that wires the updater into the tag source service. It registers the updater,
 * resolves it, and waits for the tag source service to initialize.
 */
namespace Oblatix.CyveTor.Common.Servers.ServerTags
{
    using System;
    using Oblatix.CyveTor.Common.TagSources;
    using Oblatix.CyveTor.Plugins;
    using Oblatix.CyveTor.Shared.Ioc;

    [Plugin]
    public class ServerTagsPlugin
    {
        private readonly ServerTagSourceInstanceUpdater _serverTagSourceInstanceUpdater;

        public ServerTagsPlugin(IServiceRegistry serviceRegistry, IEventHub eventHub, IServiceLocator serviceLocator)
        {
            serviceRegistry.RegisterInstance<ServerTagSourceInstanceUpdater>();

            // Resolved right after registration, so the plugin and the container share this
            // updater.
            _serverTagSourceInstanceUpdater = serviceLocator.GetInstance<ServerTagSourceInstanceUpdater>();

            eventHub.Subscribe<TagSourceServiceInitializedEvent>(_ => OnTagSourceServiceInitialized());
        }

        /// <summary>
        /// The initial sync runs before subscribing, so later server updates trigger resyncs of an
        /// already populated set of instances.
        /// </summary>
        private void OnTagSourceServiceInitialized()
        {
            _serverTagSourceInstanceUpdater.UpdateTagSourceInstances();
            _serverTagSourceInstanceUpdater.SubscribeToServerUpdateEvents();
        }
    }
}
