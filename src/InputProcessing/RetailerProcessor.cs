/*
 * Declines the campaign when the document's retailer id is absent from a non-empty include list or
 * present in the exclude list. Documents that are neither receipts nor universal documents get a
 * placeholder id instead.
 */
using System;
using System.Linq;
using Platform.Campaigns.Primitives.Defs.InputProcessors.Retailer;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Primitives.Documents.Universal;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.InputProcessing;

public class RetailerProcessor : SyncInputProcessor<RetailerDef, RetailerDefFactory>
{
    private const string DeclineReason = "documentRetailerIsNotAllowed";

    public override void Process(Context.Context @in)
    {
        var retailerId = @in.Document switch
        {
            ReceiptDocument receipt => receipt.RetailerId ?? Guid.Empty,
            UniversalDocument universalDocument => universalDocument.RetailerId ?? Guid.Empty,
            _ => Guid.Empty,
        };

        // With an empty include list every retailer passes the include test, and only the exclude
        // list can decline.
        var include = Def.IncludeRetailerIds.Count == 0 || Def.IncludeRetailerIds.Contains(retailerId);
        var exclude = Def.ExcludeRetailerIds.Count > 0 && Def.ExcludeRetailerIds.Contains(retailerId);

        if (!include || exclude)
        {
            @in.Campaign.Decline(DeclineReason);
        }
    }
}
