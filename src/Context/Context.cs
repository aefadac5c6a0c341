/*
 * Carries the state that processors read and write while handling one document for one customer:
 * the campaign being evaluated, the customer's active track, calculation results, bags, and
 * external processing requests and responses. The campaign constructor derives a per-campaign
 * context from another one, with fresh calculation state and Bag but shared receipt-level results
 * and bag. ActiveTrack hands out a deep copy on every read.
 */
using System.Collections.Immutable;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Defs.Campaign;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Defs.ExternalProcessing;
using Platform.Campaigns.Primitives.Defs.RewardSpecs;
using Platform.Campaigns.Primitives.Defs.Rewards;
using Platform.Campaigns.Primitives.Documents;
using Platform.Campaigns.Primitives.Processing;

namespace Platform.Campaigns.Processing.Context;

public class Context
{
    /// <summary>
    /// Stored as it was set and only exposed through CloneTrack.
    /// </summary>
    private TrackDef _activeTrack;

    public Context(IDocument document,
        PublisherWithCustomer customer,
        IEnumerable<ExternalProcessingUntypedDef> externalProcessingResponses)
    {
        Document = document;
        Customer = customer;
        // A null response list becomes an empty list, and otherwise the items are copied into a
        // new list owned by this context.
        ExternalProcessingResponses = externalProcessingResponses?.ToList() ?? new();
    }

    public Context(Context other, CampaignDef campaign)
    {
        Document = other.Document;
        Customer = other.Customer;
        // A new list, so responses added to either context afterwards do not show up in the other.
        ExternalProcessingResponses = other.ExternalProcessingResponses.ToList();
        
        Campaign = new(campaign);
        
        //the receipt results list and bag are shared with the originating context
        ReceiptProcessedResults = other.ReceiptProcessedResults;
        ReceiptBag = other.ReceiptBag;
    }

    public Context(IDocument document, PublisherWithCustomer customer)
        : this(document, customer, ImmutableArray<ExternalProcessingUntypedDef>.Empty)
    { }

    public IDocument Document { get; }

    public PublisherWithCustomer Customer { get; }

    public ExtendedCampaign Campaign { get; set; }

    public IList<ExternalProcessingUntypedDef> ExternalProcessingResponses { get; }

    public TrackDef ActiveTrack
    {
        // Each read builds a new copy, so edits to the returned track are lost unless it is
        // assigned back, and every read allocates.
        get => _activeTrack == null ? null : CloneTrack(_activeTrack);
        set => _activeTrack = value;
    }

    public IList<TrackDef> PreviousCalculations { get; } = new List<TrackDef>();

    public CalculationContext Calculation { get; } = new();

    public IList<ExternalProcessingUntypedDef> ExternalProcessingRequests { get; } =
        new List<ExternalProcessingUntypedDef>();

    public IList<ProcessorResultElement> ReceiptProcessedResults { get; } = new List<ProcessorResultElement>();

    /// <summary>
    /// Unlike ReceiptBag, this bag is new for every context, including those made by the campaign
    /// constructor.
    /// </summary>
    public ContextBag Bag { get; } = new();
    
    //bag for the receipt, that is shared between deepClones
    public ContextBag ReceiptBag { get; } = new();

    public void AddCampaignsBaseResults(ProcessorResultElement processorResult)
    {
        ReceiptProcessedResults.Add(processorResult);
    }

    /// <summary>
    /// Copies the track, its blocks, their increments, the unit groups and each unit into new
    /// objects. SourceObject, Branch and the RewardSpecs and Rewards items stay the same instances,
    /// placed in new lists.
    /// </summary>
    private static TrackDef CloneTrack(TrackDef original)
    {
        return new()
        {
            Id = original.Id,
            LadderCode = original.LadderCode,
            IsActive = original.IsActive,
            Blocks = original.Blocks.Select(b => new TrackBlockDef
                {
                    Id = b.Id,
                    CampaignStageIndex = b.CampaignStageIndex,
                    IsActive = b.IsActive,
                    ForProgressIncrements = b.ForProgressIncrements.Select(i => new TrackIncrementDef
                        {
                            Id = i.Id,
                            Value = i.Value,
                            Group = new(i.Group.Units.Select(u => new CalculationUnit(
                                    u.Quantity,
                                    u.Amount,
                                    u.IsAccountable,
                                    u.SourceObject)),
                                i.Group.Branch
                            )
                        })
                        .ToList(),
                    ForRewardIncrements = b.ForRewardIncrements.Select(i => new TrackIncrementDef
                        {
                            Id = i.Id,
                            Value = i.Value,
                            Group = new(i.Group.Units.Select(u => new CalculationUnit(
                                    u.Quantity,
                                    u.Amount,
                                    u.IsAccountable,
                                    u.SourceObject)),
                                i.Group.Branch
                            )
                        })
                        .ToList(),
                    RewardSpecs = b.RewardSpecs.ToList(),
                    Rewards = b.Rewards.ToList()
                })
                .ToList()
        };
    }
}
