/*
 * Publishes the user's typed tag combinations into the tag source cache. Update parses the stored
 * text, removes duplicates, keeps the combinations that apply to the current Windows user, and
 * writes each one as an item under this instance's id. UpdateSettings only swaps the settings
 * reference, so the new text takes effect on the next Update.
 */
namespace TagPlugins.LocalTagRepository
{
    using System.Linq;
    using Oblatix.CyveTor.Common.TagSources;
	using Oblatix.CyveTor.Shared.Tags;
	using Oblatix.CyveTor.Shared.Tags.TagsParser;

    public class LocalTagRepositoryTagSourceInstance : BasicTagSourceInstance
    {
        public LocalTagRepositoryTagSourceInstance(LocalTagRepositoryTagSourceSettings settings)
        {
            _settings = settings;
        }

        protected override void Update()
        {
            var validTagCombinations = LineParser.ParseTagCombinationLists(_settings.UserTagCombinations);
            var distinctValidTagCombinations = TagCombinations.GetDistinctAndSingleCaseTagCombinations(validTagCombinations);
            var forTeamOrUser = TagCombinations.GetForTeamOrUser(distinctValidTagCombinations, System.Security.Principal.WindowsIdentity.GetCurrent().Name, new System.Collections.Generic.HashSet<string>());
            
            // Each combination string becomes one item whose tags are its comma-separated parts;
            // for example "a,b" gives Tags "a" and "b".
            var tagSourceItems = forTeamOrUser.Select(tc => new TagSourceItem { Tags = tc.Split(',') });
			TagSourceCache.Update(InstanceId, tagSourceItems, null, true);
        }

        public override void UpdateSettings(ITagSourceSettings settings)
        {
            _settings = (LocalTagRepositoryTagSourceSettings)settings;
        }

        private LocalTagRepositoryTagSourceSettings _settings;
    }
}
