/*
 * Declines the campaign when the document's retailer groups miss every group in a non-empty
 * include list, or share any group with the exclude list. Unsupported document types get no
 * groups, so they fail only when an include list is set.
 */
using System;
using System.Linq;
using Platform.Campaigns.Primitives.Defs.InputProcessors.RetailerGroups;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Primitives.Documents.Universal;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.InputProcessing;

public class RetailerGroupsProcessor : SyncInputProcessor<RetailerGroupsDef, RetailerGroupsDefFactory>
{
    private const string DeclineReason = "retailerGroupMismatch";

    public override void Process(Context.Context @in)
    {
        var retailerGroupsIds = @in.Document switch
        {
            ReceiptDocument receipt => receipt.RetailerGroupsIds,
            UniversalDocument universalDocument => universalDocument.RetailerGroupsIds,
            _ => Array.Empty<Guid>(),
        };

        // One shared id is enough. Include {A,B} with document groups {B,C} passes, and adding B
        // to the exclude list would decline.
        var include = Def.IncludeRetailerGroupsIds.Count == 0 ||
                      Def.IncludeRetailerGroupsIds.Any(id => retailerGroupsIds.Contains(id));
        var exclude = Def.ExcludeRetailerGroupsIds.Count > 0 && Def.ExcludeRetailerGroupsIds.Any(id => retailerGroupsIds.Contains(id));

        if (!include || exclude)
        {
            @in.Campaign.Decline(DeclineReason);
        }
    }
}
