/*
 * Declares the settings of each input processor step, each with a factory that reads and writes
 * them as UntypedDef. A factory's TypeName is its class name without DefFactory, so InnDefFactory
 * stores and verifies defs under Inn. Factories over VoidDef carry no settings: a stored def with
 * the matching TypeName is all they need, and Construct yields an empty VoidDef. Members that a
 * def's content leaves out keep their initial values, which means empty lists, null for nullable
 * fields and the first member for enums.
 */
namespace Platform.Campaigns.Primitives.Defs.InputProcessors.Age18Plus
{
    /// <summary>
    /// TypeName is Age18Plus, and whatever the content holds, Construct returns a VoidDef.
    /// </summary>
    public class Age18PlusDefFactory : DefFactory<VoidDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.CymelioCardNumber
{
    public class CymelioCardNumberDefFactory : DefFactory<VoidDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.ExcludeOzonPrepaid
{
    public class ExcludeOzonPrepaidDefFactory : DefFactory<VoidDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.LorriTiaCard
{
    public class LorriTiaCardDefFactory : DefFactory<VoidDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.SerialNumber
{
    public class SerialNumberDefFactory : DefFactory<VoidDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.Inn
{
    public class InnDef
    {
        public IReadOnlyList<string> Inns { get; init; } = [];

        /// <summary>
        /// Include unless the content sets Exclude, since Include is the enum's first member.
        /// </summary>
        public IncludeOrExclude Mode { get; init; }
    }

    public class InnDefFactory : DefFactory<InnDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.KktList
{
    public class KktListDef
    {
        public IReadOnlyList<string> KktListIds { get; init; } = [];

        public IncludeOrExclude Mode { get; init; }
    }

    public class KktListDefFactory : DefFactory<KktListDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.MaxConsiderableTotalAmount
{
    /// <summary>
    /// OnlyForLadderCode and Branch are null when left out. Maximum is a long here but an int in
    /// the quantity def.
    /// </summary>
    public class MaxConsiderableTotalAmountDef
    {
        public string? OnlyForLadderCode { get; init; }

        public PipelineBranchType? Branch { get; init; }

        public long Maximum { get; init; }
    }

    public class MaxConsiderableTotalAmountDefFactory : DefFactory<MaxConsiderableTotalAmountDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.MaxConsiderableTotalQuantity
{
    public class MaxConsiderableTotalQuantityDef
    {
        public string? OnlyForLadderCode { get; init; }

        public PipelineBranchType? Branch { get; init; }

        public int Maximum { get; init; }
    }

    public class MaxConsiderableTotalQuantityDefFactory : DefFactory<MaxConsiderableTotalQuantityDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.MultiplyAmount
{
    public class MultiplyAmountDef
    {
        /// <summary>
        /// Ratio is 0 when the content leaves it out.
        /// </summary>
        public decimal Ratio { get; init; }
    }

    public class MultiplyAmountDefFactory : DefFactory<MultiplyAmountDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.PaymentType
{
    public class PaymentTypeDef
    {
        public IReadOnlyList<string> ExcludedInns { get; init; } = [];

        public bool IsItemCampaign { get; init; }
    }

    public class PaymentTypeDefFactory : DefFactory<PaymentTypeDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.Permission
{
    public class PermissionDef
    {
        public PermissionMode Mode { get; init; }
    }

    public class PermissionDefFactory : DefFactory<PermissionDef>;

    public enum PermissionMode
    {
        /// <summary>
        /// DenyOthers is the enum's first member, so a PermissionDef gets it when Mode is left out.
        /// </summary>
        DenyOthers,
        AllowOthers
    }
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.Price
{
    public class PriceForSingleItemDef
    {
        public string? OnlyForLadderCode { get; init; }

        public PipelineBranchType? Branch { get; init; }

        /// <summary>
        /// Either bound may be null, and each can be left out on its own.
        /// </summary>
        public long? Minimum { get; init; }

        public long? Maximum { get; init; }
    }

    public class PriceForSingleItemDefFactory : DefFactory<PriceForSingleItemDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.ReceiptScanDate
{
    public class ReceiptScanDateDef
    {
        /// <summary>
        /// Each limit is nullable, and a limit that is left out stays null.
        /// </summary>
        public int? MaximumDaysBetweenRequestAndReceiptDate { get; init; }

        public int? MaximumDaysBetweenRequestAndCampaignFinishDate { get; init; }
    }

    public class ReceiptScanDateDefFactory : DefFactory<ReceiptScanDateDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.RetailName
{
    public class RetailNameDef
    {
        /// <summary>
        /// Include and exclude names are two separate lists, each empty by default, unlike the
        /// single list plus Mode that InnDef and KktListDef use.
        /// </summary>
        public IReadOnlyList<string> IncludeNames { get; init; } = [];

        public IReadOnlyList<string> ExcludeNames { get; init; } = [];
    }

    public class RetailNameDefFactory : DefFactory<RetailNameDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.Retailer
{
    public class RetailerDef
    {
        public IReadOnlyList<Guid> IncludeRetailerIds { get; init; } = [];

        public IReadOnlyList<Guid> ExcludeRetailerIds { get; init; } = [];
    }

    public class RetailerDefFactory : DefFactory<RetailerDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.RetailerGroups
{
    public class RetailerGroupsDef
    {
        public IReadOnlyList<Guid> IncludeRetailerGroupsIds { get; init; } = [];

        public IReadOnlyList<Guid> ExcludeRetailerGroupsIds { get; init; } = [];
    }

    public class RetailerGroupsDefFactory : DefFactory<RetailerGroupsDef>;
}

namespace Platform.Campaigns.Primitives.Defs.InputProcessors.TaxationType
{
    public class TaxationTypeDef
    {
        /// <summary>
        /// Being a set, repeated codes collapse into one entry; it is typed as ISet with a HashSet
        /// as the default.
        /// </summary>
        public ISet<int> Allowed { get; init; } = new HashSet<int>();
    }

    public class TaxationTypeDefFactory : DefFactory<TaxationTypeDef>;
}
