/*
 * Lets late reward processors run synchronously. ProcessAsync checks cancellation only once,
 * before calling Process, then returns a completed task, and exceptions from Process are thrown
 * directly instead of through the task.
 */
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.RewardProcessing.Late;

public abstract class SyncLateRewardProcessor<TDef, TDefFactory> :
    LateRewardProcessor<TDef, TDefFactory>
    where TDefFactory : DefFactory<TDef>, new()
{
    public override Task ProcessAsync(Context.Context @in, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Process(@in);
        return Task.CompletedTask;
    }

    public abstract void Process(Context.Context @in);
}
