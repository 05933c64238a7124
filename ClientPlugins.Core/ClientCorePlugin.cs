/*
 * Exposes one public constant identifier string, Id, for shared use.
 */
namespace ClientPlugins.Core
{
    public static class ClientCorePlugin
    {
        public const string Id = "CyveTor.Client.Core";
    }
}
