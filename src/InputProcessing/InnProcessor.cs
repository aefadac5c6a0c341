/*
 * Checks a receipt's INN against Def.Inns. In Include mode the INN must be listed, and in Exclude
 * mode it must not be. Non-receipt documents are declined, and a Mode outside these two throws
 * ArgumentOutOfRangeException.
 */
using System;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Primitives.Defs.InputProcessors.Inn;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.InputProcessing
{
    public class InnProcessor : SyncInputProcessor<InnDef, InnDefFactory>
    {
        private const string DeclineReason = "documentInnNotAllowed";

        public override void Process(Context.Context @in)
        {
            if (@in.Document is not ReceiptDocument receipt)
            {
                @in.Campaign.Decline(DeclineReason);
                return;
            }

            var inn = Def.Inns.Contains(receipt.Inn);

            // For example, Exclude mode with an INN found in Def.Inns gives allow = false, so the
            // campaign is declined.
            var allow = Def.Mode switch
                        {
                            IncludeOrExclude.Include => inn,
                            IncludeOrExclude.Exclude => !inn,
                            _                        => throw new ArgumentOutOfRangeException("Def")
                        };

            if (!allow)
            {
                @in.Campaign.Decline(DeclineReason);
            }
        }
    }
}
