/*
 * Fits synchronous processors to the asynchronous contract. ProcessAsync throws only if
 * cancellation was already requested, then runs Process on the calling thread and returns a
 * completed task, so Process itself is not cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.GeneralProcessing;

public abstract class ConfigurableSyncProcessor<TDef, TDefFactory> : ConfigurableProcessor<TDef, TDefFactory>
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
