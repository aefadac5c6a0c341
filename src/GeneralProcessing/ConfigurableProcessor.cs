/*
 * Adds an abstract asynchronous processing step over a Context to the configurable base, so
 * subclasses read the Def that TryConfigure stored earlier.
 */
using System.Threading;
using System.Threading.Tasks;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.GeneralProcessing;

public abstract class ConfigurableProcessor<TDef, TDefFactory> : ConfigurableImplementation<TDef, TDefFactory>,
    IConfigurableProcessor
    where TDefFactory : DefFactory<TDef>, new()
{
    public abstract Task ProcessAsync(Context.Context @in, CancellationToken ct = default);
}
