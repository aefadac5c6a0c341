/*
 * Decides a receipt by an external validation result. Any document that is not a ReceiptDocument
 * declines the campaign. For receipts, the processor looks for a card-number response among the
 * external processing responses. If there is none, it queues a request carrying the document,
 * publisher and customer ids and makes no decision on this pass. If a response is present but not
 * valid, the campaign is declined.
 */
using System.Linq;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.ExternalProcessing.CymelioCardNumber;
using Platform.Campaigns.Primitives.Defs.InputProcessors.CymelioCardNumber;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.InputProcessing
{
    public class CymelioCardNumberProcessor : SyncInputProcessor<VoidDef, CymelioCardNumberDefFactory>
    {
        private const string DeclineReason = "cymelioCardNumberNotValidated";

        public override void Process(Context.Context @in)
        {
            if (@in.Document is not ReceiptDocument)
            {
                @in.Campaign.Decline(DeclineReason);
                return;
            }

            // Only the first constructed response counts, and any later ones are ignored.
            var response = @in.ExternalProcessingResponses
                              .ConstructAllOfType<CymelioCardNumberResponseDef, CymelioCardNumberResponseDefFactory>()
                              .FirstOrDefault();

            if (response == null)
            {
                var request = new CymelioCardNumberRequestDef
                              {
                                  DocumentId = @in.Document.Id,
                                  PublisherId = @in.Customer.PublisherId,
                                  CustomerId = @in.Customer.CustomerId
                              };
                // This returns after adding the request without declining, so the campaign's
                // outcome is left open until a response is present.
                @in.ExternalProcessingRequests.Add(CymelioCardNumberRequestDefFactory.Instance.Deconstruct(request));
                return;
            }

            if (!response.IsValid)
            {
                @in.Campaign.Decline(DeclineReason);
            }
        }
    }
}
