/*
 * Per-instance settings naming the server whose tags are fetched.
 */
namespace Oblatix.CyveTor.Common.Servers.ServerTags
{
    using Oblatix.CyveTor.Common.TagSources;

    public class ServerTagSourceSettings : ITagSourceSettings
    {
        public int ServerId { get; set; }
    }
}
