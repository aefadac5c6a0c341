/*
 * Scales every unit amount in the current calculation by Def.Ratio and rounds each product to a
 * whole number with Math.Round's default midpoint-to-even rule, so 5 × 0.5 = 2.5 becomes 2.
 */
using System;
using Platform.Campaigns.Primitives.Defs.InputProcessors.MultiplyAmount;

namespace Platform.Campaigns.Processing.InputProcessing
{
    public class MultiplyAmountProcessor : SyncInputProcessor<MultiplyAmountDef, MultiplyAmountDefFactory>
    {
        public override void Process(Context.Context @in)
        {
            foreach (var group in @in.Calculation.Groups)
            {
                foreach (var unit in group.Units)
                {
                    unit.Amount = (long)Math.Round(unit.Amount * Def.Ratio, 0);
                }
            }
        }
    }
}
