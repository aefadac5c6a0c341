using System.Threading;
using System.Threading.Tasks;
using Platform.Campaigns.Primitives;

namespace Platform.Campaigns.Processing.InputProcessing;

/// <summary>
/// Base for checks that need no I/O: the async entry point honours cancellation only before Process
/// starts.
/// </summary>
public abstract class SyncInputProcessor<TDef, TDefFactory> : InputProcessor<TDef, TDefFactory>
    where TDefFactory : DefFactory<TDef>, new()
{
    #region Overrides of ConfigurableProcessor

    public abstract void Process(Context.Context @in);

    public override Task ProcessAsync(Context.Context @in, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        Process(@in);

        return Task.CompletedTask;
    }

    #endregion
}
