/*
 * Declines the campaign unless the document's retail name passes the include and exclude lists of
 * Def. Documents that are neither receipts nor universal documents have no name and are declined,
 * as are blank names.
 */
using System;
using Platform.Campaigns.Primitives.Defs.InputProcessors.RetailName;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Primitives.Documents.Universal;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.InputProcessing;

public class RetailNameProcessor : SyncInputProcessor<RetailNameDef, RetailNameDefFactory>
{
    private const string DeclineReason = "retailNameIsNotAllowed";

    public override void Process(Context.Context @in)
    {
        var retailName = @in.Document switch
        {
            ReceiptDocument receipt => receipt.RetailName,
            UniversalDocument universalDocument => universalDocument.RetailName,
            _ => string.Empty,
        };

        if (string.IsNullOrWhiteSpace(retailName))
        {
            @in.Campaign.Decline(DeclineReason);
            return;
        }

        // Lists are matched against the trimmed, lowercased form, so " Shop " is compared as
        // "shop".
        retailName = retailName.Trim().ToLowerInvariant();

        // An empty include list admits every name. The exclude list still applies afterwards.
        var include = Def.IncludeNames.Count == 0 || Def.IncludeNames.Contains(retailName);
        var exclude = Def.ExcludeNames.Count > 0 && Def.ExcludeNames.Contains(retailName);

        if (!include || exclude)
        {
            @in.Campaign.Decline(DeclineReason);
        }
    }
}
