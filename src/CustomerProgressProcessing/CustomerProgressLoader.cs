/*
 * Loads the customer's active track for the current campaign and ladder into the context. When
 * none is found, any ActiveTrack already in the context is kept.
 */
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Processing.GeneralProcessing;
using Platform.Campaigns.Shims.Tracks;

namespace Platform.Campaigns.Processing.CustomerProgressProcessing;

public class CustomerProgressLoader(ITracksRetriever retriever) : IProcessor
{
    public async Task ProcessAsync(Context.Context @in, CancellationToken ct = default)
    {
        // Campaign.CurrentLadder must already be set, as LadderSelector does.
        var active = await retriever.GetActiveForCustomerAndCampaign(
            @in.Campaign.Id,
            @in.Campaign.CurrentLadder.Code,
            @in.Customer.PublisherId,
            @in.Customer.CustomerId,
            ct);

        if (active != null)
            @in.ActiveTrack = active;
    }
}
