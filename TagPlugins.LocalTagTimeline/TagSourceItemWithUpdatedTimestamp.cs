namespace Oblatix.CyveTor.Common.TagSources.LocalTagTimeline
{
    /// <summary>A tag combination of the local tag timeline with its notes and when it was last updated.</summary>
    public class TagSourceItemWithUpdatedTimestamp : TagSourceItem
    {
        public string Notes { get; set; }

        public int? UpdatedTimestamp { get; set; }
    }
}
