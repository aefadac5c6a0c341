/*
 * Describes a campaign and the state it builds for a customer. A CampaignDef carries its identity,
 * type and finish time, its additional-campaign settings, and stored UntypedDef lists for objects,
 * input processors, group translators and output processors, which factories turn into typed defs.
 * A TrackDef follows one ladder in blocks. Each block holds progress and reward increments that
 * point back at the CalculationUnitGroup and the units they came from. Comparers give id-based
 * equality for campaigns and for blocks.
 */
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Defs.Ladders;

namespace Platform.Campaigns.Primitives.Defs.Campaign
{
    public class CampaignDef
    {
        public CampaignDef()
        {
        }

        /// <summary>
        /// Assigns each member by reference, so a copy shares its lists and its CalculationInfo
        /// object with the source.
        /// </summary>
        protected CampaignDef(CampaignDef other)
        {
            Id = other.Id;
            Code = other.Code;
            Type = other.Type;
            FinishedAt = other.FinishedAt;
            CalculationInfo = other.CalculationInfo;
            Ladders = other.Ladders;
            ObjectDefs = other.ObjectDefs;
            InputProcessorDefs = other.InputProcessorDefs;
            CalculationGroupsTranslatorDefs = other.CalculationGroupsTranslatorDefs;
            OutputProcessorDefs = other.OutputProcessorDefs;
        }

        public Guid Id { get; init; }

        public string Code { get; init; } = string.Empty;

        public CampaignDefType Type { get; init; }

        public DateTimeOffset FinishedAt { get; init; }

        /// <summary>
        /// The defaults give an empty AdditionalCampaignGroups list, so a def built without
        /// calculation info can be read without null checks.
        /// </summary>
        public CalculationInfoDef CalculationInfo { get; init; } = new();

        public IReadOnlyList<LadderUntypedDef> Ladders { get; init; } = [];

        public IReadOnlyList<UntypedDef> ObjectDefs { get; init; } = [];

        public IReadOnlyList<UntypedDef> InputProcessorDefs { get; init; } = [];

        public IReadOnlyList<UntypedDef> CalculationGroupsTranslatorDefs { get; init; } = [];

        public IReadOnlyList<UntypedDef> OutputProcessorDefs { get; init; } = [];
    }

    public enum CampaignDefType
    {
        DocumentOwner,
        Additional
    }

    public class CalculationInfoDef
    {
        public AdditionalCampaignInfoDef AdditionalCampaign { get; init; } = new();
    }

    public class AdditionalCampaignInfoDef
    {
        public IReadOnlyList<AdditionalCampaignGroupDef> AdditionalCampaignGroups { get; init; } = [];
    }

    /// <summary>
    /// One unit of an additional campaign: TriggerCount rewards of each listed campaign.
    /// </summary>
    public class AdditionalCampaignGroupDef
    {
        public IReadOnlyList<AdditionalCampaignCriteriaGroupDef> CriteriaGroups { get; init; } = [];

        public bool IsAccountable { get; init; }
    }

    public class AdditionalCampaignCriteriaGroupDef
    {
        public string CampaignCode { get; init; } = string.Empty;

        public int TriggerCount { get; init; }
    }

    public class IdCampaignDefEqualityComparer : IEqualityComparer<CampaignDef>
    {
        /// <summary>
        /// Two nulls compare equal, and a null never equals a def. GetHashCode reads obj.Id
        /// directly, so it needs a non-null def.
        /// </summary>
        public bool Equals(CampaignDef? x, CampaignDef? y) => x?.Id == y?.Id;

        public int GetHashCode(CampaignDef obj) => obj.Id.GetHashCode();
    }
}

namespace Platform.Campaigns.Primitives.Defs.Campaign.Tracks
{
    /// <summary>
    /// A customer's way along a ladder: one block for each stage reached.
    /// </summary>
    public class TrackDef
    {
        public Guid Id { get; init; }

        public string LadderCode { get; init; } = string.Empty;

        public bool IsActive { get; set; }

        public List<TrackBlockDef> Blocks { get; init; } = [];
    }

    public class TrackBlockDef
    {
        public Guid Id { get; init; }

        public int CampaignStageIndex { get; init; }

        public bool IsActive { get; set; }

        public List<TrackIncrementDef> ForProgressIncrements { get; init; } = [];

        public List<TrackIncrementDef> ForRewardIncrements { get; init; } = [];

        /// <summary>
        /// Unlike the block's other lists, RewardSpecs can be replaced as a whole after
        /// construction.
        /// </summary>
        public List<UntypedDef> RewardSpecs { get; set; } = [];

        public List<UntypedDef> Rewards { get; init; } = [];
    }

    public class TrackIncrementDef
    {
        public Guid Id { get; init; }

        public decimal Value { get; set; }

        /// <summary>
        /// Holds null unless it is set at initialization, despite its non-nullable type.
        /// </summary>
        public CalculationUnitGroup Group { get; init; } = null!;

        public IReadOnlyList<CalculationUnit> SourceUnits { get; init; } = [];
    }

    /// <summary>
    /// Blocks with the same id are equal; a new block, whose id is still empty, equals only itself.
    /// </summary>
    public class IdTrackBlockDefEqualityComparer : IEqualityComparer<TrackBlockDef>
    {
        /// <summary>
        /// Traced cases: two different blocks that both have Guid.Empty fail the reference check
        /// and the empty-id check, so they differ. Two blocks with the same non-empty id are equal.
        /// Two nulls are equal through ReferenceEquals.
        /// </summary>
        public bool Equals(TrackBlockDef? x, TrackBlockDef? y) =>
            ReferenceEquals(x, y) || (x?.Id != Guid.Empty && x?.Id == y?.Id);

        /// <summary>
        /// For an empty id, the identity hash matches the reference-only equality above, so a hash
        /// set keeps each new block as its own entry.
        /// </summary>
        public int GetHashCode(TrackBlockDef obj) =>
            obj.Id == Guid.Empty ? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj) : obj.Id.GetHashCode();
    }

    /// <summary>
    /// Yields, block by block, the groups of the progress increments and then those of the reward
    /// increments. A group shared by several increments appears once per increment, and nothing
    /// runs until the result is enumerated.
    /// </summary>
    public static class TrackBlockDefExtensions
    {
        /// <summary>
        /// The groups of the blocks' progress and reward increments.
        /// </summary>
        public static IEnumerable<CalculationUnitGroup> EnumerateAllUnitGroups(this IEnumerable<TrackBlockDef> blocks) =>
            blocks.SelectMany(b => b.ForProgressIncrements.Concat(b.ForRewardIncrements)).Select(i => i.Group);
    }
}
