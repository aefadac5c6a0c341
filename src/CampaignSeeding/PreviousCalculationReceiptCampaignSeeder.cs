/*
 * Finds campaigns already calculated for the context's document. It passes the retriever the
 * document's supported object names, its id, the customer's publisher and customer ids, and the
 * ids of the campaigns already processed.
 */
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Primitives.Defs.Campaign;
using Platform.Campaigns.Shims.Campaigns;

namespace Platform.Campaigns.Processing.CampaignSeeding;

public class PreviousCalculationReceiptCampaignSeeder : IPreviousCalculationCampaignSeeder
{
    private readonly ICampaignRetriever _retriever;

    public PreviousCalculationReceiptCampaignSeeder(ICampaignRetriever retriever)
    {
        _retriever = retriever;
    }

    public IAsyncEnumerable<CampaignDef> Seed(
        Context.Context context,
        IEnumerable<CampaignDef> alreadyProcessedCampaigns,
        CancellationToken ct = default)
    {
        var objectsCodes = context.Document.SupportedObjectCommonNames;
            
        // Select is deferred, so the given campaigns are read only when the retriever enumerates
        // these ids.
        var campaignIds = alreadyProcessedCampaigns.Select(c => c.Id);

        return _retriever.EnumeratePreviouslyCalculatedForDocument(objectsCodes, context.Document.Id, context.Customer.PublisherId,
            context.Customer.CustomerId, campaignIds, ct);
    }
}
