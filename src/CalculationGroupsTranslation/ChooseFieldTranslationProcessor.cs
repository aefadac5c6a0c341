/*
 * Turns the calculation groups of one pipeline branch into track increments and appends them to
 * the calculation's progress or reward list. The configured def picks the branch, the field to sum
 * and an optional ladder filter. Skip groups are handled on their own terms: on the progress
 * branch each counts as a single step, and on the reward branch each accountable unit gets its own
 * increment.
 */
using Platform.Campaigns.Processing.GeneralProcessing;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Defs.CalculationGroupsTranslators.ChooseFieldTranslator;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;

namespace Platform.Campaigns.Processing.CalculationGroupsTranslation;

public class ChooseFieldTranslationProcessor
    : CalculationGroupsTranslator<ChooseFieldTranslatorDef, ChooseFieldTranslatorDefFactory>
{
    public override void Process(Context.Context @in)
    {
        // When a ladder code is configured and differs from the campaign's current ladder, nothing
        // is added.
        if (Def.OnlyForLadderCode != null && Def.OnlyForLadderCode != @in.Campaign.CurrentLadder.Code)
        {
            return;
        }
        
        // Only groups of the def's branch are visited, so the switch sees one branch value for the
        // whole run.
        foreach (var calculationGroup in @in.Calculation.Groups.Where(cg => cg.Branch == Def.Branch))
        {
            switch (calculationGroup.Branch)
            {
                case PipelineBranchType.Progress:
                    // A Skip group adds 1 if any unit is accountable and 0 otherwise; three units
                    // with one accountable give 1, whatever their quantities.
                    if (calculationGroup.Type == CalculationUnitGroupType.Skip)
                    {
                        @in.Calculation.Increments.ForProgress
                            .Add(new TrackIncrementDef
                            {
                                Group = calculationGroup,
                                SourceUnits = calculationGroup.Units.ToArray(),
                                Value = calculationGroup.Units.Any(x => x.IsAccountable) ? 1 : 0
                            });
                    }
                    else
                    {
                        @in.Calculation.Increments.ForProgress
                            .Add(new TrackIncrementDef
                            {
                                Group = calculationGroup,
                                SourceUnits = calculationGroup.Units.ToArray(),
                                Value  = TranslateGroup(calculationGroup)
                            });
                    }
                    break;
                
                case PipelineBranchType.Reward:
                    if (calculationGroup.Type == CalculationUnitGroupType.Skip)
                    {
                        // Each accountable unit gets its own increment with that unit's amount,
                        // and a group with no accountable units adds nothing.
                        foreach (var calculationUnit in calculationGroup.Units.Where(x => x.IsAccountable))
                        {
                            @in.Calculation.Increments.ForReward
                                .Add(new TrackIncrementDef
                                {
                                    Group = calculationGroup,
                                    SourceUnits = [calculationUnit],
                                    Value = calculationUnit.Amount
                                });
                        }
                    }
                    else
                    {
                        @in.Calculation.Increments.ForReward
                            .Add(new TrackIncrementDef
                            {
                                Group = calculationGroup,
                                SourceUnits = calculationGroup.Units.ToArray(),
                                Value = TranslateGroup(calculationGroup)
                            });
                    }
                    break;
                
                // Any other branch throws, leaving increments from groups handled earlier in
                // place.
                default:
                    throw new ArgumentOutOfRangeException(nameof(@in.Calculation.Groups));
            }
        }
    }

    /// <summary>
    /// Sums the chosen field over accountable units only; amounts 5 and 7 with only the 7
    /// accountable give 7, and no accountable units give 0.
    /// </summary>
    private decimal TranslateGroup(CalculationUnitGroup ug) =>
        Def.Field switch
        {
            CalculationGroupField.Quantity => ug.Units.Where(u => u.IsAccountable).Sum(u => u.Quantity),
            CalculationGroupField.Amount => ug.Units.Where(u => u.IsAccountable).Sum(u => u.Amount ),
            _ => throw new ArgumentOutOfRangeException(nameof(Def))
        };
}
