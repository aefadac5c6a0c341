/*
 * Declines individual groups whose unit amounts fall outside Def's price bounds. The check can be
 * limited to one ladder code and one branch.
 */
using System.Collections.Immutable;
using System.Linq;
using Platform.Campaigns.Primitives.Defs.InputProcessors.Price;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.InputProcessing;

public class PriceForSingleItemProcessor : SyncInputProcessor<PriceForSingleItemDef, PriceForSingleItemDefFactory>
{
    public override void Process(Context.Context @in)
    {
        // When a ladder code is set and differs from the current ladder, the processor does
        // nothing at all.
        if (Def.OnlyForLadderCode is not null &&
            Def.OnlyForLadderCode != @in.Campaign.CurrentLadder.Code)
        {
            return;
        }

        var groups = @in.Calculation.Groups.AsEnumerable();

        if (Def.Branch.HasValue)
        {
            groups = groups.Where(ug => ug.Branch == Def.Branch);
        }

        // Iterates over a copy, so Decline calls on the live group collection do not change the
        // sequence being looped over.
        foreach (var group in groups.ToImmutableArray())
        {
            // One out-of-range unit declines the whole group. With Minimum 100, units priced 150
            // and 90 cause a decline. Maximum is checked only when Minimum did not already
            // decline.
            if (Def.Minimum.HasValue && group.Units.Any(u => u.Amount < Def.Minimum))
            {
                @in.Calculation.Groups.Decline(group, "priceConstraintsNotMet");
            }
            else if (Def.Maximum.HasValue && group.Units.Any(u => u.Amount > Def.Maximum))
            {
                @in.Calculation.Groups.Decline(group, "priceConstraintsNotMet");
            }
        }
    }
}
