/*
 * Matches receipt items against a campaign's facet groups, claiming one item per group. The items
 * go back as one calculation unit group. Groups are walked in order, and each takes the first
 * unclaimed item that IsFacetCriteriaSatisfied accepts. The claimed items leave the caller's list
 * only when every group found one. Matching applies a forced-campaign override, then facet and
 * class checks, then brand and tag criteria groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.ReceiptItem;
using Platform.Campaigns.Primitives.Defs.ObjectsExtraction.ReceiptItem;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt.Items;


namespace Platform.Campaigns.Processing.ObjectExtraction.ReceiptItem;

public static class FacetCriteriaSpecifications
{
	/// <summary>
	/// Matching is greedy, with no backtracking. Example: with groups A and B, item x matching both
	/// and item y matching only A, A takes x, B finds nothing, and null is returned.
	/// </summary>
	public static CalculationUnitGroup DequeueFirstSatisfiableGroupOrDefault(this IList<ReceiptDocumentItem> items, IReadOnlyCollection<CampaignFacetGroup> facetGroups, PipelineBranchType branch, string campaignCode, ReceiptItemDefFactory defFactory, ReceiptDocument document)
	{
		var notFound = true;
		var units = new List<CalculationUnit>();
		// The copy keeps a failed attempt from touching the caller's list, and removing each claim
		// from it stops two groups taking one item.
		var workingItems = new List<ReceiptDocumentItem>(items);
		var foundItems = new List<ReceiptDocumentItem>();
		
		foreach (var facetGroup in facetGroups)
		{
			var foundItem = workingItems.FirstSatisfiableOrDefault(campaignCode, facetGroup);
			// On failure the break leaves notFound true. With no facet groups the loop never runs,
			// notFound stays true and null is returned.
			notFound = foundItem is null;
			
			if (notFound)
			{
				break;
			}
			
			workingItems.Remove(foundItem);
			foundItems.Add(foundItem);

			// Each unit takes the item's quantity and price and the group's accountable flag.
			units.Add(new CalculationUnit(foundItem.Quantity, foundItem.Price, facetGroup.IsAccountable, defFactory.Deconstruct(new ReceiptItemDef
			{
				ReceiptId = document.Id,
				Position = foundItem.Position,
				PaymentType = foundItem.PaymentType,
				SerialNumber = foundItem.SerialNumber,
				Gtin = foundItem.Gtin
			})));
		}
		
		if (notFound)
		{
			return null;
		}
		
		foreach (var foundItem in foundItems)
		{
			// Removing from the caller's list is what lets repeated calls consume items.
			items.Remove(foundItem);
		}
		
		var type = CalculationUnitGroupType.QuantitativeHomogeneous;

		// The type depends on the facet group count, not item count: two satisfied groups give
		// Heterogeneous with two units.
		if (facetGroups.Count > 1)
		{
			type = CalculationUnitGroupType.QuantitativeHeterogeneous;
		}
		
		return new CalculationUnitGroup(units, branch, type);
	}
	
	public static ReceiptDocumentItem FirstSatisfiableOrDefault(this IEnumerable<ReceiptDocumentItem> items, string campaignCode, CampaignFacetGroup facetCriteria)
	{
		return items.FirstOrDefault(item => facetCriteria.IsFacetCriteriaSatisfied(campaignCode, item));
	}

	public static bool IsFacetCriteriaSatisfied(this CampaignFacetGroup facetCriteria, 
		string campaignCode, ReceiptDocumentItem matchRequest)
	{
		// An item naming this campaign code in ForceCampaigns matches any group, skipping all
		// other checks.
		if (matchRequest.ForceCampaigns.Contains(campaignCode))
		{
			return true;
		}
		
		// A group with no criteria groups accepts any item that passes the facet and class checks.
		// Otherwise at least one criteria group must match fully.
		return facetCriteria.IsFacetNotExcluded(matchRequest) 
		       && facetCriteria.IsFacetClassSatisfied(matchRequest)
		       && 
		       (
			       !facetCriteria.CriteriaGroups.Any() ||
			       facetCriteria.CriteriaGroups.Any(cg => IsCriteriaGroupSatisfied(cg, matchRequest))
		       );
	}

	private static bool IsFacetNotExcluded(this CampaignFacetGroup facetCriteria, ReceiptDocumentItem matchRequest)
	{
		return !facetCriteria.ExcludedFacetIds.Any() || 
		       !facetCriteria.ExcludedFacetIds.Contains(matchRequest.Facet.Id);
	}

	private static bool IsFacetClassSatisfied(this CampaignFacetGroup facetGroup,
		ReceiptDocumentItem matchRequest)
	{
		return facetGroup.IsFacetClassIncluded(matchRequest) && facetGroup.IsFacetClassNotExcluded(matchRequest);
	}

	private static bool IsFacetClassIncluded(this CampaignFacetGroup facetGroup, ReceiptDocumentItem matchRequest)
	{
		// An empty list admits every class. An id matches the item's class or any ancestor in
		// ParentIdsChain, and == true turns the null from a missing class into false.
		return !facetGroup.IncludeClassIds.Any() ||
		       facetGroup.IncludeClassIds.Any(cid => matchRequest.Facet.Class?.Id == cid ||
		                                             matchRequest.Facet.Class?.ParentIdsChain.Contains(cid) == true);
	}

	private static bool IsFacetClassNotExcluded(this CampaignFacetGroup facetGroup, ReceiptDocumentItem matchRequest)
	{
		// A match on an ancestor also excludes, so excluding a parent class excludes its
		// descendants.
		return !facetGroup.ExcludeClassIds.Any() ||
		       !facetGroup.ExcludeClassIds.Any(cid => matchRequest.Facet.Class?.Id == cid ||
		                                              matchRequest.Facet.Class?.ParentIdsChain.Contains(cid) == true);
	}

	private static bool IsCriteriaGroupSatisfied(this CriteriaGroup criteriaGroup, ReceiptDocumentItem matchRequest)
	{
		return criteriaGroup.IsBrandSatisfied(matchRequest)
		       && criteriaGroup.IsFacetTagIncluded(matchRequest) 
		       && criteriaGroup.IsFacetTagNotExcluded(matchRequest);
	}

	private static bool IsBrandSatisfied(this CriteriaGroup criteriaGroup, ReceiptDocumentItem matchRequest)
	{
		// A null or empty brand list imposes no constraint, whatever BrandMode is.
		if (criteriaGroup.BrandNames?.Any() != true)
		{
			return true;
		}
		
		var contains = criteriaGroup.BrandNames!.Contains(matchRequest.Facet.BrandName);

		// Any mode other than Include requires the brand to be absent from the list.
		return criteriaGroup.BrandMode == IncludeOrExclude.Include ? contains : !contains;
	}
	
	private static bool IsFacetTagIncluded(this CriteriaGroup criteriaGroup, ReceiptDocumentItem matchRequest)
	{
		if (!criteriaGroup.IncludeTags.Any()) {
			return true;
		}

		// Every include tag is required: tags {a, b} need an item tagged both a and b.
		return criteriaGroup.IncludeTags.All(x => matchRequest.Facet.TagNames.Contains(x));
	}

	private static bool IsFacetTagNotExcluded(this CriteriaGroup criteriaGroup, ReceiptDocumentItem matchRequest)
	{
		if (!criteriaGroup.ExcludeTags.Any())
		{
			return true;
		}

		// One shared tag is enough to reject.
		return !matchRequest.Facet.TagNames.Any(t => criteriaGroup.ExcludeTags.Contains(t));
	}
}
