/*
 * Decides a receipt by its KktRegId. The injected retriever is asked whether that id is found
 * among the lists named in Def.KktListIds. Include mode keeps the receipt only when it is found,
 * and Exclude mode keeps it only when it is not. Non-receipt documents are declined, and an
 * unknown Mode throws ArgumentOutOfRangeException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.InputProcessors.KktList;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Shims.Retailers;

namespace Platform.Campaigns.Processing.InputProcessing
{
    public class KktListProcessor : InputProcessor<KktListDef, KktListDefFactory>
    {
        private const string DeclineReason = "excludedByKktList";

        private readonly IKktListRetriever _retriever;

        public KktListProcessor(IKktListRetriever retriever)
        {
            _retriever = retriever;
        }


        public override async Task ProcessAsync(Context.Context @in, CancellationToken ct = default)
        {
            if (@in.Document is not ReceiptDocument receipt)
            {
                @in.Campaign.Decline(DeclineReason);
                return;
            }

            var kktRegId = receipt.KktRegId;
            // One retriever call checks the id against all configured list ids together, rather
            // than once per list.
            var contains = await _retriever.ContainsInAny(kktRegId, Def.KktListIds);

            var allow = Def.Mode switch
                        {
                            IncludeOrExclude.Include => contains,
                            IncludeOrExclude.Exclude => !contains,
                            _                        => throw new ArgumentOutOfRangeException("Def")
                        };
            if (!allow)
            {
                @in.Campaign.Decline(DeclineReason);
            }
        }
    }
}
