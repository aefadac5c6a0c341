/*
 * Declines a receipt only when its INN equals one fixed value and at least one item name matches a
 * fixed phrase. Non-receipt documents and receipts with any other INN pass untouched.
 */
using System.Linq;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Primitives.Defs.InputProcessors.ExcludeOzonPrepaid;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.InputProcessing
{
    public class ExcludeOzonPrepaidProcessor : SyncInputProcessor<VoidDef, ExcludeOzonPrepaidDefFactory>
    {
        private const string DeclineReason = "ozonPrepaidReceipt";

        public override void Process(Context.Context @in)
        {
            if (@in.Document is not ReceiptDocument receipt)
            {
                return;
            }

            if (receipt.Inn != "7704217370")
            {
                return;
            }

            // Trim and ToLowerInvariant make the comparison ignore surrounding spaces and letter
            // case, so " Получение Аванса " also matches.
            if (receipt.Items.Any(
                    ri => ri.Name.Trim().ToLowerInvariant() == "получение аванса"))
            {
                @in.Campaign.Decline(DeclineReason);
            }
        }
    }
}
