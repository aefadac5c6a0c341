/*
 * Merges all tracks of a calculation into the first one. Reward increments, progress increments
 * and rewards from every block of later tracks move into a single target block of the first track.
 * Each emptied block, then its track, is declined as trackSqueezedIntoOne. Nothing happens when
 * the ladder does not fit the configured code or there are no tracks.
 */
using System.Collections.Immutable;
using System.Linq;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Defs.Ladders.Instant;
using Platform.Campaigns.Primitives.Defs.OutputProcessors.SqueezeTracksIntoOne;
using Platform.Campaigns.Primitives.Defs.RewardSpecs;

namespace Platform.Campaigns.Processing.OutputProcessing;

public class SqueezeTracksIntoOneProcessor : SyncOutputProcessor<SqueezeTracksIntoOneDef, SqueezeTracksIntoOneDefFactory>
{
    public override void Process(Context.Context input)
    {
        if (!input.IsCurrentLadderCodeFits(this.Def.OnlyForLadderCode))
            return;

        var first = input.Calculation.Tracks.FirstOrDefault();
        if (first is null)
            return;

        // On an instant ladder the target is the last block of the first track that has reward
        // specs. Otherwise, or when no block has any, the fallback below picks the last block.
        var isInstantLadder = Singleton<InstantLadderDefFactory>.Instance.Verify(input.Campaign.CurrentLadder);
        TrackBlockDef? toBlock = null;
        if (isInstantLadder)
        {
            toBlock = first.Blocks.LastOrDefault(b => b.RewardSpecs.Any());
        }

        // Last() requires the first track to have at least one block.
        toBlock ??= first.Blocks.Last();

        // Later tracks are copied into an array before any is declined, so the loop works on a
        // fixed set.
        var declineTracks = input.Calculation.Tracks.Skip(1).ToImmutableArray();
        foreach (var track in declineTracks)
        {
            foreach (var trackBlock in track.Blocks)
            {
                // Each collection is iterated over a copy because MoveTo is called on the
                // collection being read.
                foreach (var forRewardIncrement in trackBlock.ForRewardIncrements.ToImmutableArray())
                {
                    trackBlock.ForRewardIncrements.MoveTo(forRewardIncrement, toBlock.ForRewardIncrements);
                }

                foreach (var forProgressIncrement in trackBlock.ForProgressIncrements.ToImmutableArray())
                {
                    trackBlock.ForProgressIncrements.MoveTo(forProgressIncrement, toBlock.ForProgressIncrements);
                }

                foreach (var reward in trackBlock.Rewards.ToImmutableArray())
                {
                    trackBlock.Rewards.MoveTo(reward, toBlock.Rewards);
                }

                // A block is declined only after its contents have moved, and before its track is
                // declined.
                input.Calculation.TrackBlocks.Decline(trackBlock, "trackSqueezedIntoOne");
            }

            input.Calculation.Tracks.Decline(track, "trackSqueezedIntoOne");
        }
    }
}
