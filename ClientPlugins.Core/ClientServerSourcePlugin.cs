/*
 * Passes the inherited server-source plugin three factories: one builds a
 * ServerTimelineResourceTranslator through the object builder, and two read translated description
 * and name text. Each runs only when the base class invokes it.
 */
namespace ClientPlugins.Core
{
    using Oblatix.CyveTor.Common.ObjectBuilding;
    using Oblatix.CyveTor.Common.Plugins.ServerSourceType;
    using Oblatix.CyveTor.Plugins;
    using Oblatix.CyveTor.Client.ActivityTimelines;
    using Oblatix.CyveTor.Client.Plugins.ServerSourceType;

    [Plugin]
    public class ClientServerSourcePlugin : ServerSourcePlugin
    {
        public ClientServerSourcePlugin(IObjectBuilder objectBuilder, ISourceTypeRegistry sourceTypeRegistry, ITranslator translator)
            : base(objectBuilder, sourceTypeRegistry, () => objectBuilder.Build<ServerTimelineResourceTranslator>(), () => translator.GetTranslation("CyveTor.Plugin.CyveTorServer.Description"), () => translator.GetTranslation("CyveTor.Plugin.CyveTorServer.Name"))
        {
        }
    }
}
