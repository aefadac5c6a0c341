using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.OutputProcessors.MultiplyCashback;
using Platform.Campaigns.Primitives.Defs.Rewards;
using Platform.Campaigns.Primitives.Defs.Rewards.Cashback;

namespace Platform.Campaigns.Processing.OutputProcessing;

/// <summary>
/// Scales the cashback rewards that this calculation grants by the configured ratio, optionally
/// only in blocks whose reward specs match the listed type names.
/// </summary>
public class MultiplyCashbackProcessor : SyncOutputProcessor<MultiplyCashbackDef, MultiplyCashbackDefFactory>
{
    public override void Process(Context.Context input)
    {
        var typeNames = this.Def.RewardSpecTypeNames ?? Array.Empty<string>();
        // The rewards the active track held when it was loaded were scaled when they were granted.
        var held = input.ActiveTrack?.Blocks.SelectMany(b => b.Rewards).ToHashSet() ?? new HashSet<UntypedDef>();

        // Materialised first because the loop below edits the reward collections it reads from.
        var cashbacks = input.Calculation.Tracks
            .SelectMany(t => t.Blocks)
            .Where(b => !typeNames.Any() || b.RewardSpecs.Any(rs => typeNames.Contains(rs.TypeName)))
            .SelectMany(t => t.Rewards, 
                (b, r) => (block: b, reward: r))
            .Where(t => !held.Contains(t.reward) && Singleton<CashbackDefFactory>.Instance.Verify(t.reward))
            .Select(t => (t.block, t.reward, cb: Singleton<CashbackDefFactory>.Instance.Construct(t.reward)))
            .ToImmutableArray();

        foreach (var (block, reward, cashback) in cashbacks)
        {
            // Rounded to whole units with Math.Round's default banker's rounding, so 2.5 becomes
            // 2.
            cashback.UpdateAmount((long)Math.Round(cashback.Amount * this.Def.Ratio, 0));
            block.Rewards.Remove(reward);
            // The reward is replaced instead of edited in place, so the stored form is rebuilt
            // from the updated cashback.
            block.Rewards.Add(Singleton<CashbackDefFactory>.Instance.Deconstruct(cashback));
        }
    }
}
