/*
 * Stores the raw combination text that the dialog edits and the source instances parse.
 */
namespace TagPlugins.LocalTagRepository
{
    using Oblatix.CyveTor.Common.TagSources;

    public class LocalTagRepositoryTagSourceSettings : ITagSourceSettings
    {
        public string UserTagCombinations { get; set; }
    }
}
