/*
 * Grants cashback on each track based on its cheapest accountable unit. Increment values from the
 * eligible blocks are summed per unit, and the unit with the lowest Amount, times the spec's
 * Percent, sets the base. Cashback already on the track in that currency is subtracted from the
 * base. What remains is split across the eligible blocks as new cashback rewards.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Core.Extensions;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.RewardSpecs.PercentOfCheapestPositionCashback;
using Platform.Campaigns.Primitives.Defs.Rewards.Cashback;

namespace Platform.Campaigns.Processing.RewardProcessing.Early
{
    public class
        PercentOfCheapestPositionCashbackProcessor : SyncEarlyRewardProcessor<PercentOfCheapestPositionCashbackDef,
            PercentOfCheapestPositionCashbackDefFactory> {
        public override void Process(Context.Context @in) {
            foreach (var track in @in.Calculation.Tracks) {
                // A block qualifies only if it has increments, holds no rewards yet and carries at
                // least one spec of this type, so this step never gives a block a second reward.
                var eligibleBlocks = track.Blocks
                    .Where(b => b.ForRewardIncrements.Any() && !b.Rewards.Any())
                    .Select(b => (b, b.RewardSpecs.ConstructAllOfType<PercentOfCheapestPositionCashbackDef, PercentOfCheapestPositionCashbackDefFactory>()))
                    .Where(b => b.Item2.Any())
                    .ToImmutableArray();
                
                if(!eligibleBlocks.Any())
                    continue;

                // Each non-null accountable unit gets the sum of the Values of every increment
                // whose group contains it, so increments 2 and 3 that share a unit give it 5.
                var tiers = eligibleBlocks
                    .Select(b => b.Item1.ForRewardIncrements)
                    .Flatten()
                    .SelectMany(inc => from unit in inc.Group.Units where unit != null where unit.IsAccountable select (inc, unit))
                    .GroupBy(x => x.unit, x => x.inc)
                    .Select(unit => (unit.Key!, unit.Sum(inc => inc.Value)))
                    .ToImmutableArray();
                
                if(!tiers.Any())
                    continue;

                // Single throws if the block with the highest CampaignStageIndex carries more than
                // one spec of this type.
                var specDef = eligibleBlocks
                    .MaxBy(x => x.Item1.CampaignStageIndex)
                    .Item2
                    .Single();

                decimal rewardBase = tiers.MinBy(x => x.Item1.Amount).Item2 * specDef.Percent;

                // This counts cashback on every block of the track, including ineligible ones.
                long rewardUsedBase = track.Blocks.Select(tb => tb.Rewards).Flatten()
                    .ConstructAllOfType<CashbackDef, CashbackDefFactory>()
                    .Where(cb => cb.Currency == specDef.Currency)
                    .Sum(cb => cb.Amount);
                
                // The clamp turns already-paid cashback above the base into zero-value rewards
                // instead of negative ones.
                decimal budget = Math.Max(rewardBase - rewardUsedBase, decimal.Zero);
                int addCount = eligibleBlocks.Length;
                // With a budget of 10 over 3 blocks, baseAdd is 3 and the remainder is 1, giving
                // 3, 3 and 4. A fractional remainder is rounded to even, so the total can differ
                // from the budget by at most one half.
                long baseAdd = (long)(budget / addCount),
                    oddAdd = (long)Math.Round(budget % addCount, 0);
                
                var last = eligibleBlocks.Last();

                foreach(var block in eligibleBlocks) {
                    long add = baseAdd;
                    if (block.Equals(last))
                        add += oddAdd;
                    
                    // Every eligible block gets a cashback with a new Guid, even when add is zero.
                    block.Item1.Rewards.Add(Singleton<CashbackDefFactory>.Instance.Deconstruct(new CashbackDef(Guid.NewGuid(), add, specDef.Currency)));
                }
            }
        }
    }
}
