/*
 * Caps the total unit amount counted for a customer. Amounts in groups from earlier calculations'
 * progress and reward increments are summed and subtracted from Def.Maximum. Current groups then
 * use up the rest in order. A group reached after nothing is left is declined, and the group that
 * crosses the limit has its units rescaled to fit the remainder. The processor does nothing when
 * Def.OnlyForLadderCode is set and differs from the current ladder's code. When Def.Branch is set,
 * both current and earlier groups are narrowed to that branch.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Platform.Campaigns.Primitives.Defs.InputProcessors.MaxConsiderableTotalAmount;
using Core.Extensions;

namespace Platform.Campaigns.Processing.InputProcessing
{
    public class MaxConsiderableTotalAmountProcessor
        : SyncInputProcessor<
            MaxConsiderableTotalAmountDef,
            MaxConsiderableTotalAmountDefFactory>
    {
        public override void Process(Context.Context @in)
        {
            if (Def.OnlyForLadderCode != null && Def.OnlyForLadderCode != @in.Campaign.CurrentLadder.Code)
            {
                return;
            }
            // The groups are copied into an array so the loop below does not enumerate
            // @in.Calculation.Groups while Decline is called on it.
            var calcUnitGroups =
                ImmutableArray.ToImmutableArray(@in.Calculation.Groups);

            var previousCalcUnitGroups =
                ImmutableArray.ToImmutableArray(@in.PreviousCalculations
                                                    .SelectMany(t => t.Blocks)
                                                    .SelectMany(t => t.ForProgressIncrements)
                                                    .Select(t => t.Group)
                                                    .Union(@in.PreviousCalculations.SelectMany(t => t.Blocks)
                                                               .SelectMany(t => t.ForRewardIncrements)
                                                               .Select(t => t.Group)));

            if (Def.Branch != null)
            {
                calcUnitGroups =
                    ImmutableArray.ToImmutableArray(calcUnitGroups.Where(ug => ug.Branch == Def.Branch));

                previousCalcUnitGroups =
                    ImmutableArray.ToImmutableArray(previousCalcUnitGroups.Where(ug => ug.Branch == Def.Branch));
            }


            var previouslyReceivedAmount =
                previousCalcUnitGroups.SelectMany(ug => ug.Units).Sum(u => u.Amount);

            var availableAmount = Def.Maximum - previouslyReceivedAmount;

            foreach (var group in calcUnitGroups)
            {
                // After a group overshoots, availableAmount stays negative, so every later group
                // in the loop is declined here.
                if (availableAmount <= 0)
                {
                    @in.Calculation.Groups.Decline(group, "priceConstraintsNotMet");
                }
                else
                {
                    var groupAmount = group.Units.Sum(u => u.Amount);
                    availableAmount -= groupAmount;

                    if (availableAmount < 0)
                    {
                        // For example, with 301 allowed across 3 units, newAmountPart is 100 (the
                        // cast truncates) and the remainder of 1 goes to the last unit, giving
                        // 100, 100 and 101.
                        var allowedGroupAmount = groupAmount + availableAmount;
                        var newAmountPart = (long)((decimal)allowedGroupAmount / group.Units.Count);
                        var newAmountRemainder =
                            (long)Math.Round((decimal)allowedGroupAmount % group.Units.Count, 0);
                        group.Units.ForAll(u => u.Amount = newAmountPart);
                        group.Units.Last().Amount += newAmountRemainder;
                    }
                }
            }
        }
    }
}
