/*
 * Declares the defs of objects taken from documents, the extraction defs that set how each kind is
 * taken, and the cashback and reward spec defs. Factories turn object defs into UntypedDefs.
 * UntypedDef equality compares the TypeName plus the compact JSON content, so two object defs of
 * one kind with the same field values count as the same object. The receipt, receipt item and
 * additional campaign factories expose Instance, which returns the shared Singleton, the same
 * instance ConstructAllOfType uses.
 */
using Platform.Campaigns.Primitives.Defs.Campaign;
using Platform.Campaigns.Primitives.Defs.Rewards.Cashback;

namespace Platform.Campaigns.Primitives.Defs.Campaign.Objects.Receipt
{
    /// <summary>
    /// The whole receipt as the source of a unit.
    /// </summary>
    public class ReceiptDef
    {
        public Guid Id { get; init; }
    }

    public class ReceiptDefFactory : DefFactory<ReceiptDef>
    {
        /// <summary>
        /// Returns Singleton&lt;ReceiptDefFactory&gt;.Instance, so it is one object for the whole
        /// process rather than a new factory on each call.
        /// </summary>
        public static ReceiptDefFactory Instance => Singleton<ReceiptDefFactory>.Instance;
    }
}

namespace Platform.Campaigns.Primitives.Defs.Campaign.Objects.ReceiptItem
{
    public class ReceiptItemDef
    {
        /// <summary>
        /// ReceiptId, Position and the other fields all form the content. Two items that differ
        /// only in SerialNumber or Gtin therefore give different UntypedDefs.
        /// </summary>
        public Guid ReceiptId { get; init; }

        public uint Position { get; init; }

        public int? PaymentType { get; init; }

        public string? SerialNumber { get; init; }

        public string? Gtin { get; init; }
    }

    public class ReceiptItemDefFactory : DefFactory<ReceiptItemDef>
    {
        public static ReceiptItemDefFactory Instance => Singleton<ReceiptItemDefFactory>.Instance;
    }
}

namespace Platform.Campaigns.Primitives.Defs.Campaign.Objects.UniversalDocument
{
    public class UniversalDocumentDef
    {
        public Guid Id { get; init; }
    }

    public class UniversalDocumentDefFactory : DefFactory<UniversalDocumentDef>;
}

namespace Platform.Campaigns.Primitives.Defs.Campaign.Objects.UniversalDocumentItem
{
    public class UniversalDocumentItemDef
    {
        public Guid DocumentId { get; init; }

        public uint Position { get; init; }
    }

    public class UniversalDocumentItemDefFactory : DefFactory<UniversalDocumentItemDef>;
}

namespace Platform.Campaigns.Primitives.Defs.Campaign.Objects.AdditionalCampaign
{
    /// <summary>
    /// A unit of an additional campaign, built from cashback that other campaigns granted on the
    /// document.
    /// </summary>
    public class AdditionalCampaignDef
    {
        public Guid DocumentId { get; init; }

        public string Code { get; init; } = string.Empty;

        public IReadOnlyList<RewardSource> RewardSources { get; init; } = [];

        /// <summary>
        /// Defaults to IsReceiptObject false and an empty Positions collection, so it is not null
        /// when left out.
        /// </summary>
        public PossiblePositions PossiblePositions { get; init; } = new(false, []);
    }

    public class AdditionalCampaignDefFactory : DefFactory<AdditionalCampaignDef>
    {
        public static AdditionalCampaignDefFactory Instance => Singleton<AdditionalCampaignDefFactory>.Instance;
    }

    /// <summary>
    /// Cashback is a CashbackDef whose amount can change through UpdateAmount, so every source that
    /// shares one CashbackDef instance sees a later update.
    /// </summary>
    public record RewardSource(string CampaignCode, CashbackDef Cashback);

    /// <summary>
    /// Record equality compares Positions by reference, so two instances with equal positions held
    /// in different collections are unequal.
    /// </summary>
    public record PossiblePositions(bool IsReceiptObject, IReadOnlyCollection<uint> Positions);
}

namespace Platform.Campaigns.Primitives.Defs.ObjectsExtraction.Receipt
{
    public class ReceiptExtractionDef
    {
        /// <summary>
        /// Progress unless set, since Progress is the first member of PipelineBranchType.
        /// </summary>
        public PipelineBranchType Branch { get; init; }
    }

    public class ReceiptExtractionDefFactory : DefFactory<ReceiptExtractionDef>;
}

namespace Platform.Campaigns.Primitives.Defs.ObjectsExtraction.ReceiptItem
{
    public class ReceiptItemExtractionDef
    {
        public IReadOnlyList<CampaignFacetGroup> FacetGroups { get; init; } = [];

        public PipelineBranchType Branch { get; init; }

        public string CampaignCode { get; init; } = string.Empty;
    }

    public class ReceiptItemExtractionDefFactory : DefFactory<ReceiptItemExtractionDef>;

    /// <summary>
    /// Picks one receipt item for a group: by class, excluded facets and criteria groups.
    /// </summary>
    public class CampaignFacetGroup
    {
        public IReadOnlyList<CriteriaGroup> CriteriaGroups { get; init; } = [];

        public IReadOnlyList<Guid> ExcludedFacetIds { get; init; } = [];

        public IReadOnlyList<Guid> IncludeClassIds { get; init; } = [];

        public IReadOnlyList<Guid> ExcludeClassIds { get; init; } = [];

        public bool IsAccountable { get; init; }
    }

    public class CriteriaGroup
    {
        /// <summary>
        /// Unlike the tag lists, BrandNames is nullable. A list that is left out reads as null
        /// rather than empty, so it can be told apart from an explicit empty list.
        /// </summary>
        public IReadOnlyList<string>? BrandNames { get; init; }

        /// <summary>
        /// Include when left out, as it is the first member of IncludeOrExclude.
        /// </summary>
        public IncludeOrExclude BrandMode { get; init; }

        public IReadOnlyList<string> IncludeTags { get; init; } = [];

        public IReadOnlyList<string> ExcludeTags { get; init; } = [];
    }
}

namespace Platform.Campaigns.Primitives.Defs.ObjectsExtraction.UniversalDocument
{
    public class UniversalDocumentExtractionDef
    {
        public PipelineBranchType Branch { get; init; }
    }

    public class UniversalDocumentExtractionDefFactory : DefFactory<UniversalDocumentExtractionDef>;
}

namespace Platform.Campaigns.Primitives.Defs.ObjectsExtraction.UniversalDocumentItem
{
    public class UniversalDocumentItemExtractionDef
    {
        public IReadOnlyList<FacetGroup> FacetGroups { get; init; } = [];

        public PipelineBranchType Branch { get; init; }

        public string CampaignCode { get; init; } = string.Empty;
    }

    public class UniversalDocumentItemExtractionDefFactory : DefFactory<UniversalDocumentItemExtractionDef>;

    /// <summary>
    /// Has only the class filters and the accountable flag, without the criteria groups and
    /// excluded facets of CampaignFacetGroup.
    /// </summary>
    public class FacetGroup
    {
        public IReadOnlyList<Guid> IncludeClassIds { get; init; } = [];

        public IReadOnlyList<Guid> ExcludeClassIds { get; init; } = [];

        public bool IsAccountable { get; init; }
    }
}

namespace Platform.Campaigns.Primitives.Defs.ObjectsExtraction.SameAsOther
{
    public class SameAsOtherExtractionDef
    {
        public PipelineBranchType Branch { get; init; }
    }

    public class SameAsOtherExtractionDefFactory : DefFactory<SameAsOtherExtractionDef>;
}

namespace Platform.Campaigns.Primitives.Defs.ObjectsExtraction.AdditionalCampaign
{
    public class AdditionalCampaignExtractionDef
    {
        /// <summary>
        /// Reuses AdditionalCampaignGroupDef from the campaign defs, so each group lists campaign
        /// codes with trigger counts and has an accountable flag.
        /// </summary>
        public IReadOnlyList<AdditionalCampaignGroupDef> CampaignGroups { get; init; } = [];

        public string CampaignCode { get; init; } = string.Empty;

        public PipelineBranchType Branch { get; init; }
    }

    public class AdditionalCampaignExtractionDefFactory : DefFactory<AdditionalCampaignExtractionDef>;
}

namespace Platform.Campaigns.Primitives.Defs.Rewards.Cashback
{
    /// <summary>
    /// Having no parameterless constructor, this class is built by Newtonsoft.Json through its
    /// primary constructor, which matches id, amount and currency to JSON properties by name.
    /// </summary>
    public class CashbackDef(Guid id, long amount, string currency)
    {
        public Guid Id { get; } = id;

        public long Amount { get; private set; } = amount;

        public string Currency { get; } = currency;

        /// <summary>
        /// The only way to change Amount after construction, since its setter is private.
        /// </summary>
        public void UpdateAmount(long amount) => Amount = amount;
    }

    public class CashbackDefFactory : DefFactory<CashbackDef>;
}

namespace Platform.Campaigns.Primitives.Defs.RewardSpecs.BacktrackingFixedCashback
{
    /// <summary>
    /// Tops the track's cashback up to Amount.
    /// </summary>
    public class BacktrackingFixedCashbackDef
    {
        /// <summary>
        /// Amount is a whole long and Currency is free text; when left out they keep their
        /// defaults, 0 and empty.
        /// </summary>
        public long Amount { get; init; }

        public string Currency { get; init; } = string.Empty;
    }

    public class BacktrackingFixedCashbackDefFactory : DefFactory<BacktrackingFixedCashbackDef>;
}

namespace Platform.Campaigns.Primitives.Defs.RewardSpecs.BacktrackingPercentCashback
{
    /// <summary>
    /// Tops the track's cashback up to Percent of its reward increments.
    /// </summary>
    public class BacktrackingPercentCashbackDef
    {
        public decimal Percent { get; init; }

        public string Currency { get; init; } = string.Empty;
    }

    public class BacktrackingPercentCashbackDefFactory : DefFactory<BacktrackingPercentCashbackDef>;
}

namespace Platform.Campaigns.Primitives.Defs.RewardSpecs.PercentOfCheapestPositionCashback
{
    public class PercentOfCheapestPositionCashbackDef
    {
        public decimal Percent { get; init; }

        public string Currency { get; init; } = string.Empty;
    }

    /// <summary>
    /// Its TypeName is PercentOfCheapestPositionCashback, made by dropping DefFactory from the
    /// class name.
    /// </summary>
    public class PercentOfCheapestPositionCashbackDefFactory : DefFactory<PercentOfCheapestPositionCashbackDef>;
}
