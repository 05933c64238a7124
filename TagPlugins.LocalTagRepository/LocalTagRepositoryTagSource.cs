/*
 * Connects the local tag combinations to BasicTagSource: the cache is handed to the base class,
 * and each instance it asks for is built from the settings cast to
 * LocalTagRepositoryTagSourceSettings.
 */
namespace TagPlugins.LocalTagRepository
{
    using Oblatix.CyveTor.Common.TagSources;

    public class LocalTagRepositoryTagSource : BasicTagSource
    {
        public LocalTagRepositoryTagSource(ITagSourceCache tagSourceCache)
            : base(tagSourceCache)
        {
        }

        protected override BasicTagSourceInstance CreateServerTagSourceInstance(ITagSourceSettings settings, string cacheTimestamp)
        {
            return new LocalTagRepositoryTagSourceInstance((LocalTagRepositoryTagSourceSettings)settings);
        }
    }
}
