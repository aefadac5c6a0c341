/*
 * Declares the settings of the output processor steps and their factories. As with the other defs,
 * the stored TypeName is the factory name without DefFactory, and factories over VoidDef select a
 * step by TypeName alone. Six of the settings classes carry OnlyForLadderCode, which is null when
 * left out. One def shape, GroupCampaignRestrictionDef, is shared by two factories and told apart
 * only by their TypeNames.
 */
namespace Platform.Campaigns.Primitives.Defs.OutputProcessors.Accept
{
    public class AcceptDef
    {
        public bool IsAutomaticallyAcceptable { get; init; }
    }

    public class AcceptDefFactory : DefFactory<AcceptDef>;
}

namespace Platform.Campaigns.Primitives.Defs.OutputProcessors.Arbitrage
{
    public class ArbitrageDefFactory : DefFactory<VoidDef>;
}

namespace Platform.Campaigns.Primitives.Defs.OutputProcessors.DeclineAllIfDocumentIsUsedForOtherPublisher
{
    public class DeclineAllIfDocumentIsUsedForOtherPublisherDefFactory : DefFactory<VoidDef>;
}

namespace Platform.Campaigns.Primitives.Defs.OutputProcessors.DeclineTracksWithoutRewardIncrements
{
    public class DeclineTracksWithoutRewardIncrementsDefFactory : DefFactory<VoidDef>;
}

namespace Platform.Campaigns.Primitives.Defs.OutputProcessors.MaxRewardForOneBuyerAddress
{
    /// <summary>
    /// Maximum is a long, like the one in MaxTrackCashbackRewardDef, while the track count limits
    /// use int.
    /// </summary>
    public class MaxRewardForOneBuyerAddressDef
    {
        public string? OnlyForLadderCode { get; init; }

        public long Maximum { get; init; }
    }

    public class MaxRewardForOneBuyerAddressDefFactory : DefFactory<MaxRewardForOneBuyerAddressDef>;
}

namespace Platform.Campaigns.Primitives.Defs.OutputProcessors.MaxTrackCashbackReward
{
    public class MaxTrackCashbackRewardDef
    {
        public string? OnlyForLadderCode { get; init; }

        public long Maximum { get; init; }
    }

    public class MaxTrackCashbackRewardDefFactory : DefFactory<MaxTrackCashbackRewardDef>;
}

namespace Platform.Campaigns.Primitives.Defs.OutputProcessors.MaxTracks
{
    public class MaxTracksDef
    {
        public string? OnlyForLadderCode { get; init; }

        public int Maximum { get; init; }
    }

    public class MaxTracksDefFactory : DefFactory<MaxTracksDef>;
}

namespace Platform.Campaigns.Primitives.Defs.OutputProcessors.MaxTracksForOneDocument
{
    public class MaxTracksForOneDocumentDef
    {
        public string? OnlyForLadderCode { get; init; }

        public int Maximum { get; init; }
    }

    public class MaxTracksForOneDocumentDefFactory : DefFactory<MaxTracksForOneDocumentDef>;
}

namespace Platform.Campaigns.Primitives.Defs.OutputProcessors.MaxTracksForPeriod
{
    public class MaxTracksForPeriodDef
    {
        public string? OnlyForLadderCode { get; init; }

        public PeriodDef Period { get; init; } = new();

        /// <summary>
        /// Separate from Period.Value: the Value in PeriodDef is paired with its Units, while this
        /// one belongs to the def itself.
        /// </summary>
        public int Value { get; init; }
    }

    public class MaxTracksForPeriodDefFactory : DefFactory<MaxTracksForPeriodDef>;

    public class PeriodDef
    {
        public int Value { get; init; }

        public PeriodUnits Units { get; init; }
    }

    /// <summary>
    /// Day is the first member, so a Units that is left out reads as Day.
    /// </summary>
    public enum PeriodUnits
    {
        Day,
        Month
    }
}

namespace Platform.Campaigns.Primitives.Defs.OutputProcessors.MultiplyCashback
{
    public class MultiplyCashbackDef
    {
        /// <summary>
        /// Nullable, so a def without this list reads as null rather than an empty list.
        /// </summary>
        public IReadOnlyList<string>? RewardSpecTypeNames { get; init; }

        public decimal Ratio { get; init; }
    }

    public class MultiplyCashbackDefFactory : DefFactory<MultiplyCashbackDef>;
}

namespace Platform.Campaigns.Primitives.Defs.OutputProcessors.SqueezeTracksIntoOne
{
    /// <summary>
    /// Its only setting is OnlyForLadderCode, so content without it constructs a def whose every
    /// member is null.
    /// </summary>
    public class SqueezeTracksIntoOneDef
    {
        public string? OnlyForLadderCode { get; init; }
    }

    public class SqueezeTracksIntoOneDefFactory : DefFactory<SqueezeTracksIntoOneDef>;
}

namespace Platform.Campaigns.Primitives.Defs.OutputProcessors.GroupCampaignRestrictions
{
    /// <summary>
    /// A limit shared by the child campaigns of a group campaign.
    /// </summary>
    public class GroupCampaignRestrictionDef
    {
        public Guid GroupCampaignId { get; init; }

        public long Maximum { get; init; }
    }

    /// <summary>
    /// TypeName comes from the factory name, giving MaxReward here and MaxNumberOfParticipations
    /// below. Each Verify accepts only its own name, so a def stored under one name is not verified
    /// by the other factory, even though both share the same shape.
    /// </summary>
    public class MaxRewardDefFactory : DefFactory<GroupCampaignRestrictionDef>;

    public class MaxNumberOfParticipationsDefFactory : DefFactory<GroupCampaignRestrictionDef>;
}
