/*
 * Item-level filter for receipt items: entries are matched by the def's Position, and previous
 * items count only when their ReceiptId equals the id of the document being processed.
 */
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.ReceiptItem;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.PreviousCalculationRestoration
{
	public sealed class PreviousCalculationReceiptItemObjectFilter
		: PreviousCalculationCommonDocumentItemObjectFilter<ReceiptItemDef, ReceiptItemDefFactory>
	{
		#region Overrides of PreviousCalculationCommonDocumentItemObjectFilter<ReceiptItemDef,ReceiptItemDefFactory>
		protected override uint GetPosition(ReceiptItemDef def)
		{
			return def.Position;
		}

		protected override bool SelectRelevant(ReceiptItemDef def, Context.Context @in)
		{
			return def.ReceiptId == @in.Document.Id;
		}
		#endregion
	}
}
