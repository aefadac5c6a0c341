using System.Threading;
using System.Threading.Tasks;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.InputProcessing
{
    /// <summary>
    /// Adapts synchronous processors to the async contract; cancellation is checked only before
    /// Process starts, and the work runs on the calling thread.
    /// </summary>
    public abstract class SyncInputProcessor<TDef, TDefFactory> : InputProcessor<TDef, TDefFactory>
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
}
