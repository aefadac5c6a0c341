/*
 * Base for output processors whose logic is synchronous: ProcessAsync checks the token, runs
 * Process and returns an already completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.OutputProcessing;

public abstract class SyncOutputProcessor<TDef, TDefFactory> : OutputProcessor<TDef, TDefFactory>
    where TDefFactory : DefFactory<TDef>, new()
{
    public abstract void Process(Context.Context input);

    public override Task ProcessAsync(Context.Context input, CancellationToken ct = default)
    {
        // Cancellation is checked once, before Process starts, so the work itself is not
        // interrupted midway.
        ct.ThrowIfCancellationRequested();
        this.Process(input);
        return Task.CompletedTask;
    }
}
