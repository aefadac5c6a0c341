/*
 * Expands receipt lines into single-quantity items, then repeatedly claims sets matching the def's
 * facet groups. Each claimed set is added as one calculation unit group, and unmatched items
 * produce nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Platform.Campaigns.Primitives.Defs.ObjectsExtraction.ReceiptItem;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt.Items;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.ReceiptItem;


namespace Platform.Campaigns.Processing.ObjectExtraction.ReceiptItem;


public class ReceiptItemObjectExtractor : ObjectExtractor<ReceiptItemExtractionDef, ReceiptItemExtractionDefFactory>
{
	public override void Process(Context.Context @in)
	{
		if (@in.Document is not ReceiptDocument document)
		{
			return;
		}
		
		var items = document.Items
			.ToList()
			.Select(ri =>
			{
				// Whole quantities are kept, and fractional ones are floored with a minimum of 1:
				// 2.5 becomes 2 and 0.3 becomes 1. A zero or negative quantity then becomes 1.
				var quantity = ri.Quantity % decimal.One == decimal.Zero ? (int)ri.Quantity : Math.Max(Math.Floor(ri.Quantity), decimal.One);

				if (quantity <= decimal.Zero)
				{
					quantity = decimal.One;
				}

				// Each copy's price is the line sum split over the count and rounded: a sum of
				// 1000 over 3 gives 333.
				var price = (long)Math.Round(ri.Sum / quantity, 0);

				return Enumerable.Repeat(new ReceiptDocumentItem(ri.Name, ri.Position, decimal.One, price, ri.Sum, 
					ri.Facet, ri.PaymentType, ri.SerialNumber, ri.Gtin, ri.ForceCampaigns), (int)quantity);
			})
			.SelectMany(ri => ri)
			.ToList();
		
		var groups = new List<CalculationUnitGroup>();
		
		// Each successful call removes its matched items, so the loop stops once no full set
		// remains.
		while (true)
		{
			var cug = items.DequeueFirstSatisfiableGroupOrDefault(Def.FacetGroups, Def.Branch, Def.CampaignCode,
				new ReceiptItemDefFactory(), document);

			if (cug is null)
			{
				break;
			}
			
			groups.Add(cug);
		}
		
		foreach (var group in groups)
		{
			@in.Calculation.Groups.Add(group);
		}
	}
}
