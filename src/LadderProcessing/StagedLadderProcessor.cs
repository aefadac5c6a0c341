/*
 * Distributes a run's progress increments across the ordered stages of a staged ladder, filling
 * one track block per stage until that stage's progress goal is met, and then shares out reward
 * increments among those blocks. Process resumes from the active track and block and takes
 * increments in list order. An increment that overshoots a goal is split, and the remainder feeds
 * the next stage. Finishing the last stage closes the track and starts a new one from the first
 * stage. Reward increments are divided by each source object's share of progress per block and
 * gathered into the last block of completed tracks; the rest go to a fallback block. Past an
 * iteration cap, the campaign and every increment are declined instead.
 */
using System.Collections.Immutable;
using Core.Exceptions;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Defs.Ladders;
using Platform.Campaigns.Primitives.Processing;

namespace Platform.Campaigns.Processing.LadderProcessing;

public abstract class StagedLadderProcessor<TDef, TDefFactory> : LadderProcessor<TDef, TDefFactory>
    where TDef : StagedLadderDef
    where TDefFactory : DefFactory<TDef>, new()
{
    /// <summary>
    /// Limits loop passes, including passes for pushed-back overflow, since splitting can add
    /// increments while the loop runs.
    /// </summary>
    private const int MaxIncrementCount = 2000;

    public override void Process(Context.Context @in)
    {
        // ActiveTrack gives a new copy on every read, so it is read once for the whole run.
        var activeTrack = @in.ActiveTrack;
        var activeBlock = activeTrack?.Blocks.SingleOrDefault(tb => tb.IsActive);
        // Resumes at the active block's stage; with no active block but existing blocks, the stage
        // after the last one; otherwise stage 0. For example, a last block at stage 2 with none
        // active gives 3.
        var currentStageIndex = activeBlock?.CampaignStageIndex
                                ?? ((activeTrack?.Blocks.Any() == true)
                                    ? activeTrack.Blocks.Last().CampaignStageIndex + 1
                                    : 0);

        var stages = new RewindableQueue<StageDef>(Def.Stages.OrderBy(s => s.Index));

        // An index at or beyond the stage count means the track has used up its stages, so it is
        // closed and counting restarts at stage 0; the Single call below throws if no stage has
        // the chosen index.
        if (currentStageIndex >= stages.Count)
        {
            if (activeTrack != null) activeTrack.IsActive = false;
            currentStageIndex = 0;
        }

        stages.SetCurrentTo(stages.Single(s => s.Index == currentStageIndex));

        StageDef? currentStage = null;
        // A track closed just above is not reused, so the first increment opens a new track.
        TrackDef? currentTrack = activeTrack?.IsActive == true ? activeTrack : null;
        TrackBlockDef? currentBlock = activeBlock;

        // The stack is filled from the reversed list so that pops follow the original order, and
        // an overflow pushed during the loop is handled before the remaining increments.
        var activeIncrements = new Stack<TrackIncrementDef>(@in.Calculation.Increments.ForProgress.Reverse());
        var tracks = new List<TrackDef>();

        if (activeTrack != null) tracks.Add(activeTrack);

        var i = 0;
        var isMaxIncrementCountExceeded = false;

        while (activeIncrements.TryPop(out var increment))
        {
            // Guard against an infinite loop
            if (i >= MaxIncrementCount)
            {
                isMaxIncrementCountExceeded = true;
                break;
            }

            // On Start we have not got information about Current Stage in Track which had being in action on last request
            currentStage ??= stages.Dequeue();

            // New track for first stage
            if (currentTrack == null)
            {
                currentTrack = new TrackDef
                {
                    IsActive = true,
                    LadderCode = @in.Campaign.CurrentLadder.Code,
                    Blocks = new List<TrackBlockDef>()
                };
                tracks.Add(currentTrack);
            }

            if (currentBlock == null)
            {
                currentBlock = new TrackBlockDef
                {
                    IsActive = true,
                    CampaignStageIndex = currentStage.Index,
                    ForProgressIncrements = new List<TrackIncrementDef>()
                };
                currentTrack.Blocks.Add(currentBlock);
            }

            // The helper may shrink increment in place to exactly fill the goal and hand back the
            // excess as a separate overflow.
            var (isEnqueued, overflow) = TryEnqueueIncrementToBlock(@in, increment, currentBlock.ForProgressIncrements,
                currentStage.ProgressGoal);

            // The overflow is also added to the calculation's list so that it appears among the
            // recorded progress increments, and it is pushed so that it opens the next stage's
            // block.
            if (overflow != null)
            {
                @in.Calculation.Increments.ForProgress.Add(overflow);
                activeIncrements.Push(overflow);
            }

            // The increment is added after the split, so the block holds only the part that fits
            // its goal.
            currentBlock.ForProgressIncrements.Add(increment);

            // A filled block is closed and given its stage's rewards; clearing the block and stage
            // makes the next pass take the next stage and open a new block.
            if (isEnqueued)
            {
                currentBlock.IsActive = false;
                currentBlock.RewardSpecs = currentStage.Rewards.ToList();
                currentBlock = null;
                currentStage = null;

                // After the final stage, the track is closed and the stage queue is rewound, so
                // later increments start a new track.
                if (!stages.Any())
                {
                    currentTrack.IsActive = false;
                    currentTrack = null;
                    stages.Rewind();
                }
            }

            i++;
        }

        // Leaves without adding tracks to the calculation once every increment has been declined.
        if (isMaxIncrementCountExceeded)
        {
            @in.Campaign.Decline("tooManyIncrements");
            DeclineIncrements(@in.Calculation.Increments.ForProgress);
            DeclineIncrements(@in.Calculation.Increments.ForReward);

            return;
        }

        var rewardIncrementsBySourceObject = SelectSourceObjectsDictionaryByIncrements(@in.Calculation.Increments.ForReward);

        // Groups progress by source object, then by block, with each block's progress sum; an
        // increment whose group has several units counts once for each unit's source object.
        foreach (var group in tracks
                     .SelectMany(b => b.Blocks)
                     .SelectMany(b => b.ForProgressIncrements.Select(i => (b, i)))
                     .SelectMany(i => i.i.Group.Units.Select(u => (block: i.b, increment: i.i, unit: u)))
                     .GroupBy(u => u.unit.SourceObject)
                     .ToDictionary(t => t.Key, t => t
                         .GroupBy(i => i.block, (b, i) => (block: b,
                             increments: i.Select(s => s.increment).ToList(),
                             sum: i.Sum(s => s.increment.Value)))))
        {
            var blockSum = group.Value.Sum(v => v.sum);
            // Prevents division by zero when all of a source object's progress sums to zero.
            if (blockSum == 0) blockSum = 1;

            // Each block's share of the source object's progress; for example, 30 in block A and
            // 70 in block B give ratios 0.3 and 0.7, so a reward increment of 10 becomes 3 and 7.
            ImmutableDictionary<TrackBlockDef, decimal> blockRatios = group.Value
                .ToImmutableDictionary(b => b.block, b => b.sum / blockSum);

            if (!rewardIncrementsBySourceObject.TryGetValue(group.Key, out var includedIncrements)) continue;

            foreach (var (block, _, _) in group.Value)
            {
                var actualIncrements = includedIncrements.Select(i => new TrackIncrementDef
                {
                    Group = i.Group,
                    SourceUnits = i.SourceUnits,
                    Value = i.Value * blockRatios[block]
                }).ToImmutableArray();
                
                block.ForRewardIncrements.AddRange(actualIncrements);
                @in.Calculation.Increments.ForReward.AddRange(actualIncrements);
            }
            
            // The proportional copies replace the originals, which are taken off the list of every
            // source object so that each is apportioned once. The group is removed from the
            // dictionary so that only the unmatched increments reach the fallback below.
            @in.Calculation.Increments.ForReward.RemoveRange(includedIncrements);
            var apportioned = includedIncrements.ToHashSet();
            foreach (var listed in rewardIncrementsBySourceObject.Values) listed.RemoveAll(apportioned.Contains);
            rewardIncrementsBySourceObject.Remove(group.Key);
        }


        // move incs from previous blocks of completed tracks to the accessible one
        foreach (var track in tracks.Where(t => !t.IsActive))
        {
            // In a completed track, reward increments still listed in the calculation move from
            // earlier blocks into the last block.
            var accessibleBlock = track.Blocks.Last();
            var increments = track.Blocks
                .Take(track.Blocks.Count - 1)
                .SelectMany(t => t.ForRewardIncrements
                    .Select(increment => (block: t, increment)))
                .Where(i => @in.Calculation.Increments.ForReward.Contains(i.increment))
                .ToImmutableArray();

            foreach (var (block, increment) in increments)
            {
                accessibleBlock.ForRewardIncrements.Add(increment);
                block.ForRewardIncrements.Remove(increment);
            }
        }


        // add lost incs to last track
        if (rewardIncrementsBySourceObject.Any())
        {
            // Reward increments whose source object had no progress go to the highest-stage closed
            // block that has rewards.
            var block = tracks
                .SelectMany(b => b.Blocks)
                .Where(b => b.RewardSpecs.Any() && b.IsActive == false)
                .OrderBy(b => b.CampaignStageIndex)
                .LastOrDefault();
            
            if (block == null)
            {
                // The loop only ends without the cap when the stack is empty, so this new block
                // starts with no reward increments.
                if (!tracks.Any()) tracks.Add(new TrackDef
                {
                    LadderCode = @in.Campaign.CurrentLadder.Code,
                    IsActive = true,
                    Blocks = new List<TrackBlockDef>
                    {
                        new()
                        {
                            CampaignStageIndex = 0,
                            IsActive = true,
                            ForRewardIncrements = activeIncrements.ToList()
                        }
                    }
                });

                // With no closed rewarded block, the first track's highest-stage block receives
                // them.
                block = tracks
                    .First()
                    .Blocks
                    .OrderBy(b => b.CampaignStageIndex)
                    .Last();
            }

            block.ForRewardIncrements.AddRange(rewardIncrementsBySourceObject.SelectMany(i => i.Value));
        }

        @in.Calculation.Tracks.AddRange(tracks);
        @in.Calculation.TrackBlocks.AddRange(tracks.SelectMany(t => t.Blocks));
    }

    /// <summary>
    /// Tests whether adding an increment reaches the goal. With goal 100, a block sum of 70 and an
    /// increment of 50, the overflow is 50 - 30 = 20 and the increment is cut to 30.
    /// </summary>
    private static (bool isEnqueued, TrackIncrementDef? overflow) TryEnqueueIncrementToBlock(Context.Context context,
        TrackIncrementDef increment, IList<TrackIncrementDef> blockIncrements, decimal goal)
    {
        if (goal <= 0)
            throw new NotValidException("Goal is less or equal 0. CampaignCode: " + context.Campaign.Code);

        var incrementsSum = blockIncrements.Sum(i => i.Value);

        if (incrementsSum + increment.Value < goal) return (false, null);

        if (incrementsSum + increment.Value == goal) return (true, null);

        var extraIncrement = new TrackIncrementDef
        {
            Value = increment.Value - (goal - incrementsSum),
            SourceUnits = increment.SourceUnits,
            Group = increment.Group
        };

        increment.Value -= extraIncrement.Value;

        return (true, extraIncrement);
    }

    /// <summary>
    /// Maps each source object to the reward increments that have an accountable unit from it;
    /// units that are not accountable are ignored.
    /// </summary>
    private static Dictionary<UntypedDef, List<TrackIncrementDef>> SelectSourceObjectsDictionaryByIncrements(
        IList<TrackIncrementDef> increments)
    {
        return increments
            .SelectMany(x => x.SourceUnits, (increment, unit) => (increment, unit))
            .Where(x => x.unit.IsAccountable)
            .GroupBy(u => u.unit.SourceObject)
            .Select(t => new KeyValuePair<UntypedDef, List<TrackIncrementDef>>(t.Key,
                t.Select(i => i.increment).ToList()))
            .ToDictionary(t => t.Key, t => t.Value);
    }

    /// <summary>
    /// Loops over an array copy, so the list that Decline is called on is not the one being
    /// enumerated.
    /// </summary>
    private static void DeclineIncrements(Primitives.Processing.ListWithDeclined<TrackIncrementDef> increments)
    {
        foreach (var increment in increments.ToArray())
        {
            increments.Decline(increment, "tooManyIncrements");
        }
    }
}
