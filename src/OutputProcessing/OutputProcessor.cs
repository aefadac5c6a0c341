/*
 * Marker interface and generic base that attach output processors to the configurable processor
 * machinery, so they can be registered and resolved as IOutputProcessor.
 */
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Processing.GeneralProcessing;

namespace Platform.Campaigns.Processing.OutputProcessing;

public interface IOutputProcessor : IConfigurableProcessor;

public abstract class OutputProcessor<TDef, TDefFactory> : ConfigurableProcessor<TDef, TDefFactory>, IOutputProcessor
    where TDefFactory : DefFactory<TDef>, new()
{
}
