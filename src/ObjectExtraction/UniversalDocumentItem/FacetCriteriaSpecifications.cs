/*
 * Matches universal document items against an ordered list of facet groups and builds a
 * calculation group from one full match. An item satisfies a facet group if it is forced for the
 * campaign, or if its class passes the group's include and exclude lists. Either classes or their
 * ancestors can match those lists.
 */
using System.Collections.Immutable;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.UniversalDocumentItem;
using Platform.Campaigns.Primitives.Documents;
using Platform.Campaigns.Primitives.Documents.Universal;
using Platform.Campaigns.Primitives.Documents.Universal.Items;
using Platform.Campaigns.Primitives.Defs.ObjectsExtraction.UniversalDocumentItem;

namespace Platform.Campaigns.Processing.ObjectExtraction.UniversalDocumentItem;

public static class FacetCriteriaSpecifications
{
    /// <summary>
    /// Goes through the facet groups in order and greedily takes, for each one, the first remaining
    /// item that satisfies it. If every facet group finds an item, those items are removed from the
    /// caller's list and a group is returned. If any facet group finds none, null is returned and
    /// the list is left as it was.
    /// </summary>
    public static CalculationUnitGroup? DequeueFirstSatisfiableGroupOrDefault(
        this IList<Primitives.Documents.Universal.Items.UniversalDocumentItem> items,
        IEnumerable<FacetGroup> facetGroups,
        PipelineBranchType branch,
        string campaignCode,
        Primitives.Documents.Universal.UniversalDocument document)
    {
        // It starts as true so that an empty facetGroups returns null. Otherwise a caller that
        // loops until null would keep receiving empty groups forever.
        var isFailed = true;
        var units = new List<CalculationUnit>();

        // Working on a copy keeps the caller's list unchanged when a later facet group fails.
        var workingItems = new List<Primitives.Documents.Universal.Items.UniversalDocumentItem>(items);
        var foundItems = new List<Primitives.Documents.Universal.Items.UniversalDocumentItem>();
        
        foreach (var facetCriteria in facetGroups)
        {
            var foundItem = workingItems.FirstSatisfiableOrDefault(campaignCode, facetCriteria);
            isFailed = foundItem is null;
            if (isFailed) break;

            // Remove takes out one occurrence, so an item can match only one facet group per call,
            // while its duplicates stay available to later groups.
            workingItems.Remove(foundItem!);
            foundItems.Add(foundItem!);
            var sourceObject = Singleton<UniversalDocumentItemDefFactory>.Instance.Deconstruct(new UniversalDocumentItemDef
            {
                DocumentId = document.Id,
                Position = foundItem!.Position
            });
            // The unit takes its quantity and price from the item, and its accountability from the
            // facet group that matched it.
            units.Add(new CalculationUnit(foundItem.Quantity, foundItem.Price, facetCriteria.IsAccountable, sourceObject));
        }

        if (!isFailed)
        {
            foreach (var foundItem in foundItems)
            {
                // Items are removed only after a complete match, one occurrence for each found
                // item.
                items.Remove(foundItem);
            }
        }

        return isFailed
            ? null
            : new CalculationUnitGroup(units, branch, CalculationUnitGroupType.GroupMaxWithEqualSignExceptComplimentaries);
    }

    public static Primitives.Documents.Universal.Items.UniversalDocumentItem? FirstSatisfiableOrDefault(
        this IEnumerable<Primitives.Documents.Universal.Items.UniversalDocumentItem> items,
        string campaignCode,
        FacetGroup facetCriteria)
    {
        return items.FirstOrDefault(item =>
        {
            return IsFacetCriteriaSatisfied(
                facetCriteria: facetCriteria,
                campaignCode: campaignCode,
                matchRequest: item
            );
        });
    }

    public static bool IsFacetCriteriaSatisfied(
        this FacetGroup facetCriteria,
        string campaignCode,
        Primitives.Documents.Universal.Items.UniversalDocumentItem matchRequest)
    {
        return IsFacetClassSatisfied(
            facetGroup: facetCriteria,
            campaignCode: campaignCode,
            matchRequest: matchRequest
        );
    }

    private static bool IsFacetClassSatisfied(
        this FacetGroup facetGroup,
        string campaignCode,
        Primitives.Documents.Universal.Items.UniversalDocumentItem matchRequest)
    {
        // Listing the campaign code in ForceCampaigns bypasses both class checks.
        if (matchRequest.ForceCampaigns.Contains(campaignCode))
        {
            return true;
        }
        return
            IsFacetClassIncluded(facetGroup: facetGroup, campaignCode: campaignCode, matchRequest: matchRequest) &&
            IsFacetClassNotExcluded(facetGroup: facetGroup, matchRequest: matchRequest);
    }
    
    private static bool IsFacetClassIncluded(
        this FacetGroup facetGroup,
        string campaignCode,
        Primitives.Documents.Universal.Items.UniversalDocumentItem matchRequest)
    {
        // An empty include list accepts every item. Otherwise the item's class id, or an id in its
        // parent chain, must be listed. A null class fails here.
        return facetGroup.IncludeClassIds.Any() == false ||
               facetGroup.IncludeClassIds.Any(cid =>
                   matchRequest.Facet.Class?.Id == cid ||
                   matchRequest.Facet.Class?.ParentIdsChain.Contains(cid) == true);
    }
    
    private static bool IsFacetClassNotExcluded(
        this FacetGroup facetGroup,
        Primitives.Documents.Universal.Items.UniversalDocumentItem matchRequest)
    {
        // An empty exclude list rejects nothing. Otherwise neither the class id nor any id in its
        // parent chain may be listed. A null class passes here.
        return facetGroup.ExcludeClassIds.Any() == false ||
               facetGroup.ExcludeClassIds.Any(cid =>
                   matchRequest.Facet.Class?.Id == cid ||
                   matchRequest.Facet.Class?.ParentIdsChain.Contains(cid) == true) == false;
    }
}
