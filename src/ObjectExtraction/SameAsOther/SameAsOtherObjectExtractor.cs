/*
 * Copies every calculation group that sits on another branch onto the configured branch. Each copy
 * keeps its unit values and group type, and all copies are appended to the same group list they
 * were read from.
 */
using System.Collections.Immutable;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Primitives.Defs.ObjectsExtraction.SameAsOther;

namespace Platform.Campaigns.Processing.ObjectExtraction.SameAsOther;

public class SameAsOtherObjectExtractor : ObjectExtractor<
    SameAsOtherExtractionDef, SameAsOtherExtractionDefFactory>
{
    public override void Process(Context.Context @in)
    {
        // ToImmutableArray runs the whole query before Groups is changed, because the lazy query
        // reads the same collection that AddRange then appends to.
        var groups = @in.Calculation
            .Groups
            .Where(g => g.Branch != Def.Branch)
            .Select(g =>
                new Primitives.Calculation.CalculationUnitGroup(
                    g.Units.Select(u => new Primitives.Calculation.CalculationUnit(
                            quantity: u.Quantity,
                            amount: u.Amount,
                            isAccountable: u.IsAccountable,
                            sourceObject: u.SourceObject)),
                    branch: Def.Branch,
                    type: g.Type))
            .ToImmutableArray();
        
        @in.Calculation.Groups.AddRange(groups);
    }
}
