/*
 * Adapts synchronous early reward processors to the async contract: ProcessAsync checks
 * cancellation once, runs Process on the calling thread and returns an already completed task, so
 * cancellation requested during Process is not observed.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Campaigns.Processing.RewardProcessing.Early;

using Campaigns.Primitives;

public abstract class SyncEarlyRewardProcessor<TDef, TDefFactory> : EarlyRewardProcessor<TDef, TDefFactory>
    where TDefFactory : DefFactory<TDef>, new()
{
    public abstract void Process(Context.Context @in);

    public override Task ProcessAsync(Context.Context @in, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        Process(@in);
        
        return Task.CompletedTask;
    }
}
