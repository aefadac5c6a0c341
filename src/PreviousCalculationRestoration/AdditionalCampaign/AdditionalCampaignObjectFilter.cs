using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Processing.GeneralProcessing;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.AdditionalCampaign;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;

namespace Platform.Campaigns.Processing.PreviousCalculationRestoration.AdditionalCampaign;

public sealed class AdditionalCampaignObjectFilter : IPreviousCalculationObjectFilter
{
    public Task ProcessAsync(Context.Context @in, CancellationToken ct = new CancellationToken())
    {
        if (!@in.PreviousCalculations.Any())
        {
            // Отсутствуют предыдущие расчеты, в соотвествии с которыми можно было бы
            // отфильтровать объекты.
            return Task.CompletedTask;
        }

        // One entry is built per unit of each group that has at least one AdditionalCampaign unit,
        // so a group with three units yields three entries. Each entry keeps its cashback ids in
        // RewardSources order.
        var calculationUnitsAdditionalCampaignDefs =
            @in.Calculation.Groups.Where(g => g.Units.Any(u => AdditionalCampaignDefFactory.Instance.Verify(u.SourceObject)))
                .SelectMany(g => g.Units, (g, u) => (g, u))
                .Select(gu => (
                    RewardIds: AdditionalCampaignDefFactory.Instance.Construct(gu.u.SourceObject).RewardSources.Select(x => x.Cashback.Id).ToArray(),
                    gu.g,
                    gu.g.Branch))
                .ToImmutableArray();

        if (calculationUnitsAdditionalCampaignDefs.Length == 0)
        {
            // В текущем расчете отсутствуют объекты AdditionalCampaign.
            return Task.CompletedTask;
        }

        // Only previous additional-campaign units whose def points at the current document count.
        // Units from other documents never cancel current groups.
        var previousCalculationUnits = @in.PreviousCalculations
            .SelectMany(t => t.Blocks)
            .EnumerateAllUnitGroups()
            .SelectMany(g => g.Units, (g, u) => (g, u))
            .Where(gu => AdditionalCampaignDefFactory.Instance.Verify(gu.u.SourceObject))
            .Select(gu => (gu, def: AdditionalCampaignDefFactory.Instance.Construct(gu.u.SourceObject)))
            .Where(gu => gu.def.DocumentId == @in.Document.Id)
            .Select(gu => new PreviousCalculationUnit(
                gu.def.RewardSources.Select(x => x.Cashback.Id).ToArray(),
                gu.gu.g.Branch))
            .ToList();

        if (previousCalculationUnits.Count == 0)
        {
            // В предыдущих расчетах отсутствуют объекты AdditionalCampaign.
            return Task.CompletedTask;
        }

        foreach (var calculationUnit in calculationUnitsAdditionalCampaignDefs)
        {
            // A match needs the same cashback ids in the same order and the same branch. For
            // example, [A,B] does not match [B,A].
            var found = previousCalculationUnits
                .FirstOrDefault(x => x.RewardIds.SequenceEqual(calculationUnit.RewardIds) && x.Branch == calculationUnit.Branch);

            if (found is not null)
            {
                @in.Calculation.Groups.Remove(calculationUnit.g);
                // Removing the matched previous unit makes matching one-to-one. Two identical
                // current entries need two identical previous units to drop both; with one, only
                // the first entry's group is removed.
                previousCalculationUnits.Remove(found);
            }
        }

        return Task.CompletedTask;            
    }

    private record PreviousCalculationUnit(
        IReadOnlyCollection<Guid> RewardIds,
        PipelineBranchType Branch);
}
