/*
 * Asks the injected retriever whether the context's customer, identified by publisher id and
 * customer id, is 18 or older, and declines the campaign with reason "notAge18Plus" when the
 * answer is false.
 */
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.InputProcessors.Age18Plus;
using Platform.Campaigns.Processing.Context;
using System.Threading;
using System.Threading.Tasks;
using Platform.Campaigns.Shims.Customers;

namespace Platform.Campaigns.Processing.InputProcessing
{
    public class Age18PlusProcessor : InputProcessor<VoidDef, Age18PlusDefFactory>
    {
        private readonly IAge18PlusRetriever _retriever;

        public Age18PlusProcessor(IAge18PlusRetriever retriever)
        {
            _retriever = retriever;
        }

        public override async Task ProcessAsync(Context.Context @in, CancellationToken ct = default)
        {
            if (!await _retriever.IsAge18Plus(@in.Customer.PublisherId, @in.Customer.CustomerId, ct))
            {
                @in.Campaign.Decline("notAge18Plus");
            }
        }
    }
}
