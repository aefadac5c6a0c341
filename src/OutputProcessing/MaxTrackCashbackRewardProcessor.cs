using System.Collections.Immutable;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.OutputProcessors.MaxTrackCashbackReward;
using Platform.Campaigns.Primitives.Defs.Rewards.Cashback;

namespace Platform.Campaigns.Processing.OutputProcessing;

/// <summary>
/// Caps the cashback of each track at the maximum, taking the blocks in stage order.
/// </summary>
public class MaxTrackCashbackRewardProcessor
    : SyncOutputProcessor<MaxTrackCashbackRewardDef, MaxTrackCashbackRewardDefFactory>
{
    public override void Process(Context.Context input)
    {
        if (!input.IsCurrentLadderCodeFits(Def.OnlyForLadderCode))
            return;

        var factory = Singleton<CashbackDefFactory>.Instance;
        foreach (var track in input.Calculation.Tracks)
        {
            var left = Def.Maximum;
            foreach (var block in track.Blocks.OrderBy(b => b.CampaignStageIndex))
            foreach (var reward in block.Rewards.Where(factory.Verify).ToImmutableArray())
            {
                var cashback = factory.Construct(reward);
                // A negative top-up is left as it is; the maximum caps the rest.
                if (cashback.Amount < 0)
                    continue;

                var allowed = Math.Clamp(left, 0, cashback.Amount);
                left -= allowed;
                if (allowed == cashback.Amount)
                    continue;

                // The reward is replaced, as MultiplyCashbackProcessor does.
                cashback.UpdateAmount(allowed);
                block.Rewards.Remove(reward);
                block.Rewards.Add(factory.Deconstruct(cashback));
            }
        }
    }
}
