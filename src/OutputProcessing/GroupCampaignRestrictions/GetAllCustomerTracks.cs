/*
 * Loads the tracks a customer holds across all child campaigns of a group campaign. The result is
 * cached in the context's receipt bag under the group campaign id, so later calls with the same
 * context reuse it instead of querying the retrievers again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Extensions;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Shims.Campaigns;
using Platform.Campaigns.Shims.Tracks;

namespace Platform.Campaigns.Processing.OutputProcessing.GroupCampaignRestrictions;

public sealed class GetAllCustomerTracks
{
    private readonly Context.Context _context;
    private readonly ICampaignRetriever _campaignRetriever;
    private readonly ITracksRetriever _tracksRetriever;

    public GetAllCustomerTracks(
        Context.Context context,
        ICampaignRetriever campaignRetriever,
        ITracksRetriever tracksRetriever)
    {
        _context = context;
        _campaignRetriever = campaignRetriever;
        _tracksRetriever = tracksRetriever;
    }

    public async Task<IReadOnlyCollection<TrackDef>> Get(
        Guid groupCampaignId,
        string customerId,
        CancellationToken cancellationToken)
    {
        // Any stored array is returned as is, even an empty one. Only a missing entry, which comes
        // back as null, leads to the two retriever calls below.
        var tracks = this._context.ReceiptBag.GetOrDefault<TrackDef[]>(groupCampaignId.ToString());
        if (tracks != null)
        {
            return tracks;
        }

        // Child ids are fully materialized first because the track query takes the whole id set at
        // once.
        var campaignIds = await this._campaignRetriever
            .EnumerateChildrenCampaignsIds(groupCampaignId, cancellationToken)
            .ToArrayAsync(cancellationToken);

        tracks = await this._tracksRetriever
            .EnumerateForCustomer(campaignIds, customerId, cancellationToken)
            .ToArrayAsync(cancellationToken);

        // The key is the same string form of the id that is used for the lookup, so the next call
        // for this group campaign returns the stored array.
        this._context.ReceiptBag.AddOrUpdate(groupCampaignId.ToString(), tracks);

        return tracks;
    }
}
