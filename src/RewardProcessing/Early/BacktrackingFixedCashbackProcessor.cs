/*
 * For each track, tops up cashback on blocks carrying the backtracking fixed spec so the track's
 * cumulative cashback reaches each spec's fixed amount. Existing cashback rewards give a running
 * total and the highest stage index already paid. Only spec blocks with no cashback, at or after
 * that stage, receive new rewards, taken in stage order.
 */
using Platform.Campaigns.Primitives.Defs.RewardSpecs.BacktrackingFixedCashback;
using Platform.Campaigns.Primitives.Defs.Rewards.Cashback;
using Platform.Campaigns.Primitives;
using System.Collections.Immutable;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.RewardProcessing.Early;

public class BacktrackingFixedCashbackProcessor :
    SyncEarlyRewardProcessor<BacktrackingFixedCashbackDef, BacktrackingFixedCashbackDefFactory>
{
    public override void Process(Context.Context @in)
    {
        foreach (var track in @in.Calculation.Tracks)
        {
            var blocks = track.Blocks
                .OrderBy(b => b.CampaignStageIndex)
                .Where(b => b.RewardSpecs.Any(rs => Factory.Verify(rs)))
                .ToImmutableArray();

            // Cashback already paid on any block of the track counts, with or without this spec.
            var trackPaidRewards = track.Blocks
                .SelectMany(b => b.Rewards, (b, r) => (b, r))
                .Where(t => Singleton<CashbackDefFactory>.Instance.Verify(t.r))
                .ToImmutableArray();

            var sum = trackPaidRewards
                .Select(t => Singleton<CashbackDefFactory>.Instance.Construct(t.r))
                .Select(v => v.Amount)
                .Sum();

            // With nothing paid, DefaultIfEmpty yields 0, so every spec block at stage 0 or later
            // qualifies.
            var lastPaidBlockIndex = trackPaidRewards
                .Select(t => t.b.CampaignStageIndex)
                .DefaultIfEmpty()
                .Max();

            // This set is materialized before the loop, so rewards added below do not remove
            // blocks from it.
            var backtrackableBlocks = blocks
                .Where(b => !b.Rewards.Any(r => Singleton<CashbackDefFactory>.Instance.Verify(r)) && b.CampaignStageIndex >= lastPaidBlockIndex)
                .ToImmutableArray();

            foreach (var backtrackableBlock in backtrackableBlocks)
            {
                var rewardSpecs = backtrackableBlock.RewardSpecs
                    .Where(rs => Factory.Verify(rs))
                    .ToImmutableArray();

                foreach (var spec in rewardSpecs)
                {
                    var directRewardSpec = Factory.Construct(spec);

                    // The sum holds the running target, so each spec adds only the gap. With 30
                    // paid, a spec of 100 adds 70, then a later spec of 150 adds 50. A spec below
                    // the total gives a negative amount.
                    var diff = directRewardSpec.Amount - sum;
                    if (diff == 0) continue;

                    sum += diff;

                    var cashbackReward = new CashbackDef(
                        Guid.NewGuid(),
                        diff,
                        directRewardSpec.Currency);

                    var newReward = Singleton<CashbackDefFactory>.Instance.Deconstruct(cashbackReward);

                    backtrackableBlock.Rewards.Add(newReward);
                }
            }
        }
    }
}
