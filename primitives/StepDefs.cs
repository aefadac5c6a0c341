using Newtonsoft.Json.Linq;

namespace Platform.Campaigns.Primitives.Defs.CalculationGroupsTranslators.ChooseFieldTranslator
{
    public class ChooseFieldTranslatorDef
    {
        public string? OnlyForLadderCode { get; init; }

        /// <summary>
        /// Branch is not nullable here, unlike in the input-processor defs. If unset, it takes the
        /// enum's first member.
        /// </summary>
        public PipelineBranchType Branch { get; init; }

        public CalculationGroupField Field { get; init; }
    }

    public class ChooseFieldTranslatorDefFactory : DefFactory<ChooseFieldTranslatorDef>;

    public enum CalculationGroupField
    {
        /// <summary>
        /// Quantity is the first member, so a def without Field chooses Quantity.
        /// </summary>
        Quantity,
        Amount
    }
}

namespace Platform.Campaigns.Primitives.Defs.ExternalProcessing
{
    /// <summary>
    /// A request to, or a response from, a service outside the pipeline.
    /// </summary>
    public class ExternalProcessingUntypedDef : UntypedDef
    {
        public ExternalProcessingUntypedDef()
        {
        }

        public ExternalProcessingUntypedDef(string typeName, JObject content) : base(typeName, content)
        {
        }
    }
}

namespace Platform.Campaigns.Primitives.Defs.ExternalProcessing.CymelioCardNumber
{
    public class CymelioCardNumberRequestDef
    {
        public Guid DocumentId { get; init; }

        public Guid PublisherId { get; init; }

        /// <summary>
        /// CustomerId is a string, while the document and publisher ids are Guids.
        /// </summary>
        public string CustomerId { get; init; } = string.Empty;
    }

    /// <summary>
    /// Request factories derive from ExternalProcessingDefFactory, while the matching response
    /// factories use the plain DefFactory.
    /// </summary>
    public class CymelioCardNumberRequestDefFactory : ExternalProcessingDefFactory<CymelioCardNumberRequestDef>
    {
        public static CymelioCardNumberRequestDefFactory Instance => Singleton<CymelioCardNumberRequestDefFactory>.Instance;
    }

    public class CymelioCardNumberResponseDef
    {
        public bool IsValid { get; init; }
    }

    public class CymelioCardNumberResponseDefFactory : DefFactory<CymelioCardNumberResponseDef>;
}

namespace Platform.Campaigns.Primitives.Defs.ExternalProcessing.LorriTiaCard
{
    public class LorriTiaCardRequestDef
    {
        public Guid DocumentId { get; init; }

        public Guid PublisherId { get; init; }

        public string CustomerId { get; init; } = string.Empty;
    }

    public class LorriTiaCardRequestDefFactory : ExternalProcessingDefFactory<LorriTiaCardRequestDef>;

    public class LorriTiaCardResponseDef
    {
        public bool IsValid { get; init; }
    }

    public class LorriTiaCardResponseDefFactory : DefFactory<LorriTiaCardResponseDef>;
}

namespace Platform.Campaigns.Primitives.Defs.Ladders
{
    /// <summary>
    /// A ladder as a campaign lists it: its own def and the fields that select it.
    /// </summary>
    public class LadderUntypedDef : UntypedDef
    {
        /// <summary>
        /// Id, Code and IsDefault sit on the untyped def itself, so a ladder can be selected
        /// without reading its content.
        /// </summary>
        public Guid Id { get; init; }

        public string Code { get; init; } = string.Empty;

        public bool IsDefault { get; init; }
    }

    public class StagedLadderDef
    {
        public IReadOnlyList<StageDef> Stages { get; init; } = [];
    }

    public class StageDef
    {
        public int Index { get; init; }

        /// <summary>
        /// ProgressGoal is a decimal, the same type as TrackIncrementDef.Value.
        /// </summary>
        public decimal ProgressGoal { get; init; }

        public IReadOnlyList<UntypedDef> Rewards { get; init; } = [];
    }
}

namespace Platform.Campaigns.Primitives.Defs.Ladders.Accumulative
{
    /// <summary>
    /// Neither ladder type adds members to StagedLadderDef, so they differ only by type and
    /// factory.
    /// </summary>
    public class AccumulativeLadderDef : StagedLadderDef;

    public class AccumulativeLadderDefFactory : DefFactory<AccumulativeLadderDef>;
}

namespace Platform.Campaigns.Primitives.Defs.Ladders.Instant
{
    public class InstantLadderDef : StagedLadderDef;

    public class InstantLadderDefFactory : DefFactory<InstantLadderDef>;
}
