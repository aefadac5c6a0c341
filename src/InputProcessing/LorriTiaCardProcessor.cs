/*
 * Validates the card through a two-pass exchange with external processing. A non-receipt document
 * is declined at once. If no response of the matching type exists yet, it queues a request
 * carrying the document, publisher and customer ids, and does not decline. On a later run the
 * first such response decides: invalid declines the campaign, and valid leaves it untouched.
 */
using System;
using System.Linq;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.ExternalProcessing.LorriTiaCard;
using Platform.Campaigns.Primitives.Defs.InputProcessors.LorriTiaCard;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.InputProcessing;

public class LorriTiaCardProcessor : SyncInputProcessor<VoidDef, LorriTiaCardDefFactory>
{
    private const string DeclineReason = "lorriTiaCardNotValidated";

    public override void Process(Context.Context @in)
    {
        if (@in.Document is not ReceiptDocument)
        {
            @in.Campaign.Decline(DeclineReason);
            return;
        }

        // Only the first constructed response is used; any others are ignored.
        var responseDef = @in.ExternalProcessingResponses.ConstructAllOfType<
                LorriTiaCardResponseDef, LorriTiaCardResponseDefFactory>()
            .FirstOrDefault();

        if (responseDef is null)
        {
            var requestDef = new LorriTiaCardRequestDef
            {
                DocumentId = @in.Document.Id,
                PublisherId = @in.Customer.PublisherId,
                CustomerId = @in.Customer.CustomerId,
            };

            @in.ExternalProcessingRequests.Add(Singleton<LorriTiaCardRequestDefFactory>.Instance.Deconstruct(requestDef));
        }
        else if (!responseDef.IsValid)
        {
            @in.Campaign.Decline(DeclineReason);
        }
    }
}
