using Microsoft.Extensions.Logging;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Primitives.Defs.Campaign;
using Platform.Campaigns.Primitives.Defs.ObjectsExtraction.AdditionalCampaign;
using Platform.Campaigns.Shims.Campaigns;

namespace Platform.Campaigns.Processing.CampaignSeeding;

public class ReceiptCampaignSeeder : ICampaignSeeder
{
    private readonly ICampaignRetriever _retriever;

    private readonly ILogger<ReceiptCampaignSeeder> _logger;

    public ReceiptCampaignSeeder(
        ICampaignRetriever retriever,
        ILogger<ReceiptCampaignSeeder> logger)
    {
        _retriever = retriever;
        _logger = logger;
    }

    public async Task<IReadOnlyCollection<CampaignDef>> Seed(Context.Context context,
        CancellationToken ct = default)
    {
        var objCodes = context.Document.SupportedObjectCommonNames;

        var createdAt = context.Document.CreatedAt;
        var publisherId = context.Customer.PublisherId;
        var campaigns = await _retriever.EnumerateForDocument(objCodes, createdAt, publisherId, ct).ToArrayAsync(ct);
            
        // 1. DocumentOwner campaigns
        var campaignDefs = new HashSet<CampaignDef>(new IdCampaignDefEqualityComparer());
        // Comparing by Id keeps one entry per campaign even when the same Id comes back twice.
        campaignDefs.AddRange(campaigns.Where(x => x.Type == CampaignDefType.DocumentOwner));
            
        // 2. Additional campaigns
        var additionalCampaigns = campaigns
            .Where(x => x.Type == CampaignDefType.Additional)
            .ToDictionary(x => x.Code, x => x);
            
        // With no additional campaigns the sort is skipped and only the owner campaigns are
        // returned.
        if (additionalCampaigns.Count == 0)
        {
            return campaignDefs;
        }
            
        // Each node lists the distinct campaign codes named by its criteria groups.
        var campaignNodes = additionalCampaigns.Values.Select(x =>
            new CampaignNode(
                x.Code,
                x.CalculationInfo.AdditionalCampaign.AdditionalCampaignGroups.SelectMany(y => y.CriteriaGroups)
                    .Select(y => y.CampaignCode)
                    .Distinct()
                    .ToArray())).ToArray();

        var sortedAdditionalCampaigns = Sort(campaignNodes);
        foreach (var additionalCampaign in sortedAdditionalCampaigns)
        {
            // Codes that are only referenced, and were not retrieved as additional campaigns, are
            // dropped here.
            if (additionalCampaigns.TryGetValue(additionalCampaign, out var campaign))
            {
                campaignDefs.Add(campaign);
            }
        }

        return campaignDefs;
    }

    private record CampaignNode(string Code, IReadOnlyCollection<string> Children);

    /// <summary>
    /// Orders additional campaigns so each one comes after the campaigns it lists in its criteria
    /// groups. Each root is walked parent first and the result reversed, so referenced children end
    /// up earlier.
    /// </summary>
    private ICollection<string> Sort(ICollection<CampaignNode> campaigns)
    {
        var campaignsSort = new LinkedList<string>();

        var parentMap = new Dictionary<string, string?>();

        foreach (var campaign in campaigns)
        {
            // TryAdd keeps a parent already recorded when this campaign was seen earlier as
            // someone's child.
            parentMap.TryAdd(campaign.Code, null);
            foreach (var child in campaign.Children)
            {
                // The first campaign to reference a child becomes its parent; a later reference
                // only wins if the recorded parent is still null. The recorded parent only
                // tells roots apart; the walk follows every reference.
                if (!parentMap.TryAdd(child, campaign.Code) && string.IsNullOrWhiteSpace(parentMap[child]))
                {
                    parentMap[child] = campaign.Code;
                }
            }
        }

        var root = new List<string>();

        foreach (var kv in parentMap)
        {
            var campaignCode = kv.Key;
            // Null parents are mapped to the empty string, which marks a root.
            var campaignParent = kv.Value ?? string.Empty;
            if (campaignParent == "")
            {
                root.Add(campaignCode);
            }
        }

        // When every campaign has a parent the references form a cycle, no root exists, and the
        // result is empty.
        if (root.Count == 0)
        {
            _logger.LogWarning("Infinite loop. No campaign without parent.");
        }

        foreach (var r in root)
        {
            CreateTree(r, campaignsSort, [], campaigns);
        }

        // Reversing the pre-order walk puts leaves first, e.g. A references B gives walk [A, B]
        // and result [B, A].
        return campaignsSort.ToArray().Reverse().ToArray();
    }

    private void CreateTree(string campaign,
        LinkedList<string> campaignsSort,
        HashSet<string> allChildrenChain,
        ICollection<CampaignNode> campaigns)
    {
        // Codes with no node of their own have no children.
        var children = campaigns.FirstOrDefault(x => x.Code == campaign)?.Children ?? [];

        // The chain holds the campaigns on the path from the root to this one; a child already on
        // it closes a loop, which is logged here and not walked again below.
        if (allChildrenChain.Count > 0)
        {
            var intersectedCampaign = children.FirstOrDefault(allChildrenChain.Contains);
            if (intersectedCampaign != null)
            {
                _logger.LogWarning($"Loop {campaign} to {intersectedCampaign}");
            }
        }

        // A campaign listed by several others is walked under each of them and moved to the end
        // every time, so it ends up after all of them and the reversed result puts it first.
        campaignsSort.Remove(campaign);
        campaignsSort.AddLast(campaign);
        allChildrenChain.Add(campaign);

        // Codes with no children of their own end the recursion here.
        foreach (var child in children)
        {
            if (!allChildrenChain.Contains(child))
            {
                CreateTree(child, campaignsSort, allChildrenChain, campaigns);
            }
        }

        allChildrenChain.Remove(campaign);
    }
}
