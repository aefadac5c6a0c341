/*
 * For a universal document, adds one group to the configured branch. The group holds one
 * accountable unit with quantity 1, and its amount is the document total. The unit's source object
 * is the deconstructed document def, which carries only the document id.
 */
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.UniversalDocument;
using Platform.Campaigns.Primitives.Documents.Universal;
using Platform.Campaigns.Primitives.Defs.ObjectsExtraction.UniversalDocument;

namespace Platform.Campaigns.Processing.ObjectExtraction.UniversalDocument;

public sealed class UniversalDocumentObjectExtractor : ObjectExtractor<UniversalDocumentExtractionDef, UniversalDocumentExtractionDefFactory>
{
    public override void Process(Context.Context @in)
    {
        // Any other document type leaves the calculation unchanged.
        if (@in.Document is not Primitives.Documents.Universal.UniversalDocument document) return;

        @in.Calculation.Groups.Add(new CalculationUnitGroup(new CalculationUnit(
            quantity: 1,
            amount: document.Total,
            isAccountable: true,
            sourceObject: Singleton<UniversalDocumentDefFactory>.Instance.Deconstruct(new UniversalDocumentDef
            {
                Id = document.Id
            })
        ), Def.Branch));
    }
}
