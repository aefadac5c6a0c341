/*
 * Restricts universal document items to those of the current document, and supplies each item's
 * position to the shared item filter logic in the generic base.
 */
#region

using Platform.Campaigns.Primitives.Defs.Campaign.Objects.UniversalDocumentItem;
using Platform.Campaigns.Processing.Context;

#endregion

namespace Platform.Campaigns.Processing.PreviousCalculationRestoration;

public sealed class PreviousCalculationUniversalDocumentItemObjectFilter
    : PreviousCalculationCommonDocumentItemObjectFilter<
        UniversalDocumentItemDef,
        UniversalDocumentItemDefFactory>
{
    /// <summary>
    /// The uint position is returned as stored on the def, with no adjustment.
    /// </summary>
    protected override uint GetPosition(UniversalDocumentItemDef def)
    {
        return def.Position;
    }

    /// <summary>
    /// Items are matched by document id only; no other field takes part.
    /// </summary>
    protected override bool SelectRelevant(UniversalDocumentItemDef def, Context.Context @in)
    {
        return def.DocumentId == @in.Document.Id;
    }
}
