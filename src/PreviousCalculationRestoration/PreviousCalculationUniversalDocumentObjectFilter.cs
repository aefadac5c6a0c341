/*
 * Selects only the universal document whose id equals the current context document's id, using the
 * shared document filter base.
 */
#region

using Platform.Campaigns.Primitives.Defs.Campaign.Objects.UniversalDocument;
using Platform.Campaigns.Processing.Context;

#endregion

namespace Platform.Campaigns.Processing.PreviousCalculationRestoration;

public sealed class PreviousCalculationUniversalDocumentObjectFilter
    : PreviousCalculationCommonDocumentObjectFilter<
        UniversalDocumentDef,
        UniversalDocumentDefFactory>
{
    protected override bool SelectRelevant(UniversalDocumentDef def, Context.Context @in)
    {
        return def.Id == @in.Document.Id;
    }
}
