using Platform.Campaigns.Primitives.Defs.RewardSpecs.BacktrackingPercentCashback;
using Platform.Campaigns.Primitives.Defs.Rewards.Cashback;
using Platform.Campaigns.Primitives;
using System.Collections.Immutable;

namespace Platform.Campaigns.Processing.RewardProcessing.Early;

/// <summary>
/// Tops up cashback on blocks carrying this spec so the track's total cashback reaches the spec's
/// percent of its reward increments.
/// </summary>
public class BacktrackingPercentCashbackProcessor :
    SyncEarlyRewardProcessor<BacktrackingPercentCashbackDef, BacktrackingPercentCashbackDefFactory>
{
    public override void Process(Context.Context @in)
    {
        var blocksWithRewardSpec = @in.Calculation.Tracks
            .SelectMany(t => t.Blocks)
            .Where(tb =>
                tb.RewardSpecs.Any(rs => Factory.Verify(rs)));

        foreach (var tb in blocksWithRewardSpec) { 
            var rewardSpecs = tb.RewardSpecs
                .Where(rs => Factory.Verify(rs));

            var track = @in.Calculation.Tracks.First(t => t.Blocks.Contains(tb));

            // Finds blocks that have reward increments but no rewards yet.
            var applicableTrackBlocksWithIncrements = track.Blocks
                .Where(tb => tb.ForRewardIncrements.Any() && !tb.Rewards.Any())
                .Select(b => b.CampaignStageIndex);

            if (!applicableTrackBlocksWithIncrements.Contains(tb.CampaignStageIndex)) continue;

            // The base is the track's reward increments up to and including this block.
            var rewardBase = track.Blocks
                .Where(b => b.CampaignStageIndex <= tb.CampaignStageIndex)
                .SelectMany(b => b.ForRewardIncrements)
                .Sum(i => i.Value);

            foreach (var specDef in rewardSpecs.Select(Factory.Construct).ToImmutableArray()) {
                // Only the difference to the cashback already given in the spec's currency is
                // added, e.g. 5% of 3000 with 50 given adds 100.
                var given = track.Blocks
                    .SelectMany(b => b.Rewards)
                    .ConstructAllOfType<CashbackDef, CashbackDefFactory>()
                    .Where(cb => cb.Currency == specDef.Currency)
                    .Sum(cb => cb.Amount);

                var diff = (long)Math.Round(rewardBase * specDef.Percent - given, 0);
                if (diff == 0) continue;

                tb.Rewards.Add(Singleton<CashbackDefFactory>.Instance.Deconstruct(new CashbackDef(Guid.NewGuid(), diff, specDef.Currency)));
            }
        }
    }
}
