/*
 * Turns a receipt document into one calculation unit group on the def's branch, holding a single
 * unit of quantity 1 priced at the receipt total and tied to the receipt id.
 */
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.ReceiptItem;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.Receipt;
using Platform.Campaigns.Primitives.Defs.ObjectsExtraction.Receipt;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;

namespace Platform.Campaigns.Processing.ObjectExtraction.Receipt;

public class ReceiptObjectExtractor : ObjectExtractor<ReceiptExtractionDef, ReceiptExtractionDefFactory>
{
	public override void Process(Context.Context @in)
	{
		// Other document types add no group.
		if (@in.Document is not ReceiptDocument document)
		{
			return;
		}

		// The third unit argument is the slot the item extractor fills from IsAccountable; here it
		// is always true.
		@in.Calculation.Groups.Add(new CalculationUnitGroup(
			new CalculationUnit
				(
					1,
					document.TotalSum,
					true,
					ReceiptDefFactory.Instance.Deconstruct(new ReceiptDef()
					{
						Id = @in.Document.Id,
					})
				),
			Def.Branch
		));
	}
}
