/*
 * Document-level filter for receipts: a previous receipt group counts only when its receipt def's
 * Id equals the id of the document being processed.
 */
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.Receipt;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.PreviousCalculationRestoration
{
	public sealed class PreviousCalculationReceiptObjectFilter
		: PreviousCalculationCommonDocumentObjectFilter<ReceiptDef, ReceiptDefFactory>
	{
		#region Overrides of PreviousCalculationCommonDocumentObjectFilter<ReceiptDef,ReceiptDefFactory>

		protected override bool SelectRelevant(ReceiptDef def, Context.Context @in)
		{
			return def.Id == @in.Document.Id;
		}
		#endregion
	}
}
