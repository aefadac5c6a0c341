/*
 * Caps how many groups can count across calculations. Each distinct group from earlier
 * calculations' progress and reward increments counts as one, and Def.Maximum minus that count is
 * the number of current groups that may still pass. Current groups beyond that number, in their
 * existing order, are declined. The processor is skipped when Def.OnlyForLadderCode is set and
 * differs from the current ladder's code. When Def.Branch is set, both sets are narrowed to that
 * branch.
 */
using System.Collections.Immutable;
using System.Linq;
using Platform.Campaigns.Primitives.Defs.InputProcessors.MaxConsiderableTotalQuantity;

namespace Platform.Campaigns.Processing.InputProcessing
{
    public class MaxConsiderableTotalQuantityProcessor
        : SyncInputProcessor<
            MaxConsiderableTotalQuantityDef,
            MaxConsiderableTotalQuantityDefFactory>
    {
        public override void Process(Context.Context @in)
        {
            if (Def.OnlyForLadderCode != null && Def.OnlyForLadderCode != @in.Campaign.CurrentLadder.Code)
            {
                return;
            }
            // Working on a copy lets Decline change @in.Calculation.Groups while the loop
            // enumerates the snapshot.
            var currentGroups =
                @in.Calculation.Groups.ToImmutableArray();

            var previousCalcUnitGroups =
                @in.PreviousCalculations
                   .SelectMany(t => t.Blocks)
                   .SelectMany(t => t.ForProgressIncrements)
                   .Select(t => t.Group)
                   .Union(@in.PreviousCalculations
                              .SelectMany(t => t.Blocks)
                              .SelectMany(t => t.ForRewardIncrements)
                              .Select(t => t.Group))
                   .ToImmutableArray();

            if (Def.Branch != null)
            {
                currentGroups =
                    currentGroups.Where(ug => ug.Branch == Def.Branch).ToImmutableArray();

                previousCalcUnitGroups =
                    previousCalcUnitGroups.Where(ug => ug.Branch == Def.Branch).ToImmutableArray();
            }


            // This counts groups, not units or amounts. For example, Maximum 5 with 3 earlier
            // groups leaves 2, so of 4 current groups the last 2 are declined.
            var previouslyRewardedQuantity = previousCalcUnitGroups.Length;
            var availableQuantity = Def.Maximum - previouslyRewardedQuantity;

            if (availableQuantity > 0)
            {
                // Skip keeps the first availableQuantity groups and yields the rest for declining.
                foreach (var group in currentGroups.Skip((int)availableQuantity))
                {
                    @in.Calculation.Groups.Decline(group, "maxConsiderableTotalQuantityReached");
                }
            }
            else
            {
                // With no quantity left, every group of the configured branch is declined.
                foreach (var group in currentGroups)
                {
                    @in.Calculation.Groups.Decline(group, "maxConsiderableTotalQuantityReached");
                }
            }
        }
    }
}
