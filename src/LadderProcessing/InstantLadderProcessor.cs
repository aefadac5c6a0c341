using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Core.Extensions;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Defs.Ladders.Instant;

namespace Platform.Campaigns.Processing.LadderProcessing
{
    public class InstantLadderProcessor
        : StagedLadderProcessor<InstantLadderDef, InstantLadderDefFactory>
    {
        /// <summary>
        /// The active track joins the calculation before the base run, and its flags are cleared so
        /// only tracks the run re-marks end up active.
        /// </summary>
        public override void Process(Context.Context @in)
        {
            var initTrack = @in.ActiveTrack;
            if (initTrack != null)
            {
                @in.Calculation.Tracks.Add(initTrack);
                @in.Calculation.TrackBlocks.AddRange(initTrack.Blocks);

                // здесь вот он сбрасывает флаг активности чтобы удалить все лишнее
                // из стейта у клиента, этот флаг сейчас выполняет две функции - он и указывает
                // какой трек\блок активен, и указывает какие треки\блоки нужно отдать клиенту 
                initTrack.IsActive = false;
                initTrack.Blocks.ForAll(b => b.IsActive = false);
            }
            
            base.Process(@in);

            // а тут вот он убирает все треки\блоки у которых не должно быть флага активности
            @in.Calculation.Tracks.ForAll(t => t.IsActive = false);
            // Cleared again after the base run, so no track or block leaves this step marked
            // active.
            @in.Calculation.TrackBlocks.ForAll(tb => tb.IsActive = false);
        
            // а тут вот он переносит инкременты из блоков без наград в последний блок с наградами
            var lastTrackBlock = @in.Calculation.TrackBlocks.LastOrDefault(b => b.RewardSpecs.Any());
            if (lastTrackBlock != null)
            {
                var increments = new List<TrackIncrementDef>();
                // Increments move into the last block that has rewards, in the order the blocks
                // are listed; if no block has rewards, nothing moves.
                foreach (var block in @in.Calculation.TrackBlocks.Where(b => !b.RewardSpecs.Any()))
                {
                    // Snapshot first, so the removal below does not change the list while it is
                    // being read.
                    var blockIncrements = block.ForRewardIncrements.ToImmutableArray();
                    increments.AddRange(blockIncrements);
                    block.ForRewardIncrements.RemoveRange(blockIncrements);
                }
                lastTrackBlock.ForRewardIncrements.AddRange(increments);
            }
            
            // а тут вот он отклоняет треки, в которых нет блоков с наградами
            foreach(var track in @in.Calculation.Tracks.ToImmutableArray())
            {
                if (!track.Blocks.Any(b => b.RewardSpecs.Any()))
                    @in.Calculation.DeclineTrack(track, "hasNoRewardsForInstantLadder");
            }
        }
    }
}
