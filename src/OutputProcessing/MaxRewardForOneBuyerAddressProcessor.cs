using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Defs.OutputProcessors.MaxRewardForOneBuyerAddress;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Shims.Tracks;

namespace Platform.Campaigns.Processing.OutputProcessing;

/// <summary>
/// Caps the cashback of a campaign for one buyer address: the cashback already written for the
/// address and this calculation's together stay within the maximum.
/// </summary>
public class MaxRewardForOneBuyerAddressProcessor
    : OutputProcessor<MaxRewardForOneBuyerAddressDef, MaxRewardForOneBuyerAddressDefFactory>
{
    private const string DeclineReason = "maxRewardForOneBuyerAddressReached";

    private readonly BuyerAddressRewardBlocker _blocker;
    private readonly ITracksRetriever _retriever;

    public MaxRewardForOneBuyerAddressProcessor(BuyerAddressRewardBlocker blocker, ITracksRetriever retriever)
    {
        _blocker = blocker;
        _retriever = retriever;
    }

    public override async Task ProcessAsync(Context.Context input, CancellationToken ct = default)
    {
        if (!input.IsCurrentLadderCodeFits(Def.OnlyForLadderCode) ||
            input.Document is not ReceiptDocument { BuyerAddress: { Length: > 0 } buyerAddress })
        {
            return;
        }

        // The address stays locked while its cashback is counted.
        using var addressLock = await _blocker.TryLock(buyerAddress);

        // The active track is stored already, so only what this calculation adds to it is counted.
        var active = input.ActiveTrack;
        long Added(TrackDef track) => new[] { track }.SumCashback() - (track.Id == active?.Id ? new[] { active }.SumCashback() : 0);

        var total = await _retriever.SumCashbackForBuyerAddress(input.Campaign.Id, buyerAddress, ct) +
                    input.Calculation.Tracks.Sum(Added);

        // Tracks are declined from the end until the total is within the maximum.
        while (total > Def.Maximum && input.Calculation.Tracks.Any())
        {
            var track = input.Calculation.Tracks.Last();
            total -= Added(track);
            input.Calculation.Tracks.Decline(track, DeclineReason);
            foreach (var declineBlock in track.Blocks)
            {
                input.Calculation.TrackBlocks.Decline(declineBlock, DeclineReason);
            }
        }
    }
}
