using Platform.Campaigns.Primitives.Defs.RewardSpecs.BacktrackingPercentCashback;
using Platform.Campaigns.Primitives.Defs.Rewards.Cashback;
using Platform.Campaigns.Primitives;
using System.Collections.Immutable;

namespace Platform.Campaigns.Processing.RewardProcessing.Early;

/// <summary>
/// Selects blocks carrying a percent-backtracking spec on every track.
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

            // Finds blocks that have reward increments but no rewards yet.
            var applicableTrackBlocksWithIncrements = @in.Calculation.Tracks
                .SelectMany(t => t.Blocks)
                .Where(tb => tb.ForRewardIncrements.Any() && !tb.Rewards.Any())
                .Select(b => b.CampaignStageIndex);
        }
    }
}
