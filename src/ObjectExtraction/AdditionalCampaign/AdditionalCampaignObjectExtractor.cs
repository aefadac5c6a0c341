/*
 * Builds calculation unit groups for an additional campaign from cashback rewards that other
 * campaigns' tracks earned on the current document. GetCampaignToTracks maps each processed
 * campaign code to per-track TrackInfo records. GetTrackInfo keeps only track blocks whose
 * increment units reference this document, its items, or additional-campaign objects for it.
 * Process pools each campaign's rewards into a stack and merges its positions. It then runs rounds
 * in which every configured campaign group pops the rewards its criteria need; each productive
 * round becomes one CalculationUnitGroup, and groups reach the context's calculation only after
 * the loop stops.
 */
using System.Collections.Immutable;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.AdditionalCampaign;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.Receipt;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.ReceiptItem;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.UniversalDocument;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.UniversalDocumentItem;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Defs.ObjectsExtraction.AdditionalCampaign;
using Platform.Campaigns.Primitives.Defs.Rewards.Cashback;
using Platform.Campaigns.Primitives.Documents;
using Platform.Campaigns.Primitives.Processing;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.ObjectExtraction.AdditionalCampaign;

public class AdditionalCampaignObjectExtractor
    : ObjectExtractor<AdditionalCampaignExtractionDef, AdditionalCampaignExtractionDefFactory>
{
    public override void Process(Context.Context @in)
    {
        // With no processed campaign results there are no rewards to combine, so no groups are
        // added.
        if (@in.ReceiptProcessedResults.Count == 0)
            return;

        var campaignToTracks = GetCampaignToTracks(@in.Document, @in.ReceiptProcessedResults);
        // Rewards go into a stack, so later rounds pop from the end of the concatenated reward
        // sequence first. Positions from all of a campaign's tracks are merged with duplicates
        // removed, and IsReceiptObject is true if any track had it.
        var campaignsToRewards = campaignToTracks.ToDictionary(x => x.Key,
            x => (
                new Stack<CashbackDef>(x.Value.SelectMany(y => y.Rewards)),
                new PossiblePositions(x.Value.Any(y => y.IsReceiptObject),
                    x.Value.SelectMany(y => y.Positions).Distinct().ToImmutableArray())));

        var groups = new List<CalculationUnitGroup>();
        var additionalCampaignDefFactory = new AdditionalCampaignDefFactory();

        // Each round gives every campaign group one chance to claim rewards; the loop ends on the
        // first round that produces no unit.
        while (true)
        {
            var units = new List<CalculationUnit>();
            foreach (var additionalCampaign in Def.CampaignGroups)
            {
                // A campaign group is satisfied only if every criteria group's campaign has at
                // least the TriggerCounts of all its criteria groups in unused rewards left.
                // Validity is checked before anything is popped, so a group never takes rewards
                // partially.
                var isValid = additionalCampaign.CriteriaGroups.All(criteriaGroup =>
                    campaignsToRewards.ContainsKey(criteriaGroup.CampaignCode) &&
                    campaignsToRewards[criteriaGroup.CampaignCode].Item1.Count >= additionalCampaign.CriteriaGroups
                        .Where(x => x.CampaignCode == criteriaGroup.CampaignCode).Sum(x => x.TriggerCount));

                // The Count check is needed because All over an empty list returns true, which
                // would otherwise make an empty group valid.
                if (isValid && additionalCampaign.CriteriaGroups.Count != 0)
                {
                    var rewards = new List<(string, CashbackDef)>();
                    var positions = new List<PossiblePositions>();
                    foreach (var criteriaGroup in additionalCampaign.CriteriaGroups)
                    {
                        (Stack<CashbackDef> trackRewards, PossiblePositions possiblePositions) =
                            campaignsToRewards[criteriaGroup.CampaignCode];
                        // Positions are collected once per criteria group, even when two criteria
                        // groups name the same campaign; duplicates are removed when the def is
                        // built.
                        positions.Add(possiblePositions);

                        // Pop cannot underflow here: validity required the stack to hold the
                        // summed TriggerCount for this campaign across all criteria groups.
                        for (var i = 0; i < criteriaGroup.TriggerCount; i++)
                            rewards.Add((criteriaGroup.CampaignCode, trackRewards.Pop()));
                    }

                    // Quantity is one and the amount is the sum of the popped rewards; for
                    // example, popping rewards of 5 and 3 gives 8. The def records which campaign
                    // each reward came from, so later documents can trace it.
                    units.Add(new CalculationUnit(
                        decimal.One,
                        rewards.Sum(x => x.Item2.Amount),
                        additionalCampaign.IsAccountable,
                        additionalCampaignDefFactory.Deconstruct(new AdditionalCampaignDef
                        {
                            DocumentId = @in.Document.Id,
                            Code = Def.CampaignCode,
                            RewardSources = rewards.Select(x => new RewardSource(x.Item1, x.Item2)).ToImmutableArray(),
                            PossiblePositions = new PossiblePositions(
                                positions.Any(x => x.IsReceiptObject),
                                positions.SelectMany(x => x.Positions).Distinct().ToImmutableArray())
                        })));
                }
            }

            if (units.Count <= 0)
                break;

            // All units from one round share Def.Branch and form a single group.
            groups.Add(new CalculationUnitGroup(units, Def.Branch));
        }

        foreach (var group in groups)
            @in.Calculation.Groups.Add(group);
    }

    private Dictionary<string, List<TrackInfo>> GetCampaignToTracks(IDocument document,
        IList<ProcessorResultElement> resultElements)
    {
        Dictionary<string, List<TrackInfo>> campaignToTracks = new();
        foreach (var resultElement in resultElements)
        {
            // A campaign with no tracks is left out of the map, so any criteria group that names
            // it becomes invalid in Process.
            if (!resultElement.ChangedTracks.Any() && !resultElement.PreviouslyCalculatedTracks.Any())
                continue;

            var tracksCampaign = resultElement.ChangedTracks.Concat(resultElement.PreviouslyCalculatedTracks)
                .ToArray();
            var tracksCampaignInfo = new List<TrackInfo>(tracksCampaign.Length);
            var tracksId = new List<Guid>();
            foreach (var track in tracksCampaign)
            {
                // Tracks are deduplicated by Id across changed and previously calculated tracks,
                // but tracks with the default Id are never treated as duplicates.
                if (track.Id == default || !tracksId.Contains(track.Id))
                {
                    TrackInfo trackInfo = GetTrackInfo(document, track);

                    tracksCampaignInfo.Add(trackInfo);
                    tracksId.Add(track.Id);
                }
            }

            // Dictionary.Add throws if two result elements carry the same campaign code.
            campaignToTracks.Add(resultElement.Campaign.Code, tracksCampaignInfo);
        }

        return campaignToTracks;
    }

    private TrackInfo GetTrackInfo(IDocument document, TrackDef trackDef)
    {
        var blocks = trackDef.Blocks.ToArray();
        // Pairs every block with each unit of its progress and reward increments, then groups by
        // source object. Each distinct object then lists every block that referenced it, possibly
        // with repeats.
        var groups = blocks.SelectMany(b => b.ForProgressIncrements, (def, incrementDef) => (Block: def, Increment: incrementDef))
            .Concat(blocks.SelectMany(b => b.ForRewardIncrements, (def, incrementDef) => (Block: def, Increment: incrementDef)))
            .SelectMany(i => i.Increment.Group.Units, (i, unit) => (i.Block, Unit: unit))
            .Select(u => (u.Block, u.Unit.SourceObject))
            .GroupBy(u => u.SourceObject)
            .Select(g => (SourceObject: g.Key, Blocks: g.Select(t => t.Block).ToArray()))
            .ToArray();

        // Whole receipts and universal documents count only when their Id equals the current
        // document's Id.
        var receiptDefQuery = groups.Where(o => Singleton<ReceiptDefFactory>.Instance.Verify(o.SourceObject))
            .Select(o => new { o.Blocks, DefId = Singleton<ReceiptDefFactory>.Instance.Construct(o.SourceObject).Id });
        IEnumerable<(TrackBlockDef[], Guid)> receiptQuery = receiptDefQuery.Select(o => (o.Blocks, o.DefId));

        var universalDocumentDefQuery = groups.Where(o => Singleton<UniversalDocumentDefFactory>.Instance.Verify(o.SourceObject))
            .Select(o => new { o.Blocks, DefId = Singleton<UniversalDocumentDefFactory>.Instance.Construct(o.SourceObject).Id });
        IEnumerable<(TrackBlockDef[], Guid)> universalDocumentQuery = universalDocumentDefQuery.Select(o => (o.Blocks, o.DefId));

        receiptQuery = receiptQuery.Where(o => o.Item2 == document.Id);
        universalDocumentQuery = universalDocumentQuery.Where(o => o.Item2 == document.Id);

        // Receipt items and universal document items contribute their positions when they belong
        // to the current document.
        var receiptItemDefFilterByPositionQuery = groups.Where(o => Singleton<ReceiptItemDefFactory>.Instance.Verify(o.SourceObject))
            .Select(o => new { o.Blocks, ReceiptItemDef = Singleton<ReceiptItemDefFactory>.Instance.Construct(o.SourceObject)})
            .Select(o => new { o.Blocks, o.ReceiptItemDef.ReceiptId, o.ReceiptItemDef.Position });
        
        IEnumerable<(TrackBlockDef[], Guid, uint)> items = receiptItemDefFilterByPositionQuery
            .Select(o => ( o.Blocks, o.ReceiptId, o.Position));
        items = items.Where(o => o.Item2 == document.Id);
        
        var universalDocumentItemDefFilterByPositionQuery = groups.Where(o => Singleton<UniversalDocumentItemDefFactory>.Instance.Verify(o.SourceObject))
            .Select(o => new { o.Blocks, UniversalDocumentItemDef = Singleton<UniversalDocumentItemDefFactory>.Instance.Construct(o.SourceObject)})
            .Select(o => new { o.Blocks, o.UniversalDocumentItemDef.DocumentId, o.UniversalDocumentItemDef.Position});
        
        items = items.Concat(universalDocumentItemDefFilterByPositionQuery
            .Select(o => ( o.Blocks, o.DocumentId, o.Position)));
        items = items.Where(o => o.Item2 == document.Id);

        ImmutableArray<(TrackBlockDef[], Guid)> documents = receiptQuery.Concat(universalDocumentQuery).ToImmutableArray();
        
        (TrackBlockDef[], Guid, uint)[] receiptItemPositions = items.ToArray();
        
        (TrackBlockDef[], AdditionalCampaignDef)[] additionalCampaignDefs = groups
            .Where(o => Singleton<AdditionalCampaignDefFactory>.Instance.Verify(o.SourceObject))
            .Select(o => (o.Blocks, Singleton<AdditionalCampaignDefFactory>.Instance.Construct(o.SourceObject)))
            .Where(o => o.Item2.DocumentId == document.Id)
            .ToArray();

        // The track is a receipt-level object if it references the whole document or any earlier
        // additional campaign was one.
        var isReceiptObject = documents.Length > 0 || additionalCampaignDefs.Any(x => x.Item2.PossiblePositions.IsReceiptObject);

        var positions = additionalCampaignDefs.SelectMany(x => x.Item2.PossiblePositions.Positions)
            .Distinct()
            .ToArray();

        var receiptItemPositionsFilter = receiptItemPositions.Select(o => o.Item3);
        
        // Positions are not deduplicated here; Process removes duplicates when merging a
        // campaign's tracks.
        var allPositions = receiptItemPositionsFilter.Concat(positions).ToArray();
        
        // Rewards come only from blocks that referenced a relevant object. Blocks are made
        // distinct with IdTrackBlockDefEqualityComparer so that a block hit through several
        // objects adds its rewards once, and the rewards are then turned into CashbackDef values
        // by ConstructAllOfType.
        var rewards = documents.SelectMany(o => o.Item1)
            .Concat(receiptItemPositions.SelectMany(o => o.Item1))
            .Concat(additionalCampaignDefs.SelectMany(o => o.Item1))
            .Distinct(new IdTrackBlockDefEqualityComparer())
            .ToImmutableArray()
            .SelectMany(tb => tb.Rewards)
            .ConstructAllOfType<CashbackDef, CashbackDefFactory>()
            .ToImmutableArray();

        return new TrackInfo(isReceiptObject, allPositions, rewards);
    }

    /// <summary>
    /// Per-track summary: whether it is receipt-level, the item positions it touched, and the
    /// cashback rewards it can offer.
    /// </summary>
    private record TrackInfo(bool IsReceiptObject, IReadOnlyCollection<uint> Positions,
        IReadOnlyCollection<CashbackDef> Rewards);
}
