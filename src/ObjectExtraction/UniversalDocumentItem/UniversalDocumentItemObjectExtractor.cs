/*
 * Breaks each universal document item into single-quantity copies, then takes complete facet
 * matches from that pool until none is left. Every resulting group is added to the calculation.
 */
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.UniversalDocumentItem;
using Platform.Campaigns.Primitives.Documents.Universal;
using Platform.Campaigns.Primitives.Documents.Universal.Items;
using Platform.Campaigns.Primitives.Defs.ObjectsExtraction.UniversalDocumentItem;

namespace Platform.Campaigns.Processing.ObjectExtraction.UniversalDocumentItem;

public class UniversalDocumentItemObjectExtractor : ObjectExtractor<UniversalDocumentItemExtractionDef, UniversalDocumentItemExtractionDefFactory>
{
    public override void Process(Context.Context @in)
    {
        if (@in.Document is not Primitives.Documents.Universal.UniversalDocument document) return;

        var items = new List<Primitives.Documents.Universal.Items.UniversalDocumentItem>(
            document.Items
                .ToList()
                .SelectMany(ri =>
                {
                    // A whole quantity gives that many copies, and a fractional one is floored
                    // with a minimum of 1. For example, 3 gives 3 copies, 2.5 gives 2, and 0.4
                    // gives 1.
                    var expectedQuantityCount = (ri.Quantity % decimal.One == decimal.Zero)
                        ? (int)ri.Quantity
                        : Math.Max(Math.Floor(ri.Quantity), decimal.One);

                    // A whole quantity of zero or less still yields one copy.
                    if (expectedQuantityCount <= 0) expectedQuantityCount = 1;
                    
                    // Decimal Math.Round rounds half to even. A total of 1000 over 3 copies gives
                    // 333, and 1001 over 2 gives 500.
                    var correctedUnitPrice = (long)Math.Round(ri.Total / expectedQuantityCount, 0);

                    // Each copy has quantity 1 and the corrected price but keeps the original
                    // Total. Repeat yields the same instance each time.
                    return Enumerable.Repeat(new Primitives.Documents.Universal.Items.UniversalDocumentItem(
                        ri.Name, ri.Position, 1, correctedUnitPrice, ri.Total, ri.Facet, ri.ForceCampaigns), (int)expectedQuantityCount);
                })
        );

        var groups = new List<CalculationUnitGroup>();
        // Each success removes at least one item from the pool, so the loop ends once no further
        // complete match exists.
        while (FacetCriteriaSpecifications.DequeueFirstSatisfiableGroupOrDefault(
                   items: items, 
                   facetGroups: Def.FacetGroups, 
                   branch: Def.Branch,
                   campaignCode: Def.CampaignCode,
                   document: document
               ) is {} group)
        {
            groups.Add(group);
        }

        // The groups are collected first, then appended in the order they were found.
        foreach (var group in groups)
        {
            @in.Calculation.Groups.Add(group);
        }
    }
}
