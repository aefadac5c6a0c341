/*
 * Marker interface and abstract base for early reward processors, binding each to a definition
 * type and a factory with a parameterless constructor.
 */
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Processing.GeneralProcessing;

namespace Platform.Campaigns.Processing.RewardProcessing.Early;

public interface IEarlyRewardProcessor : IConfigurableProcessor;

public abstract class EarlyRewardProcessor<TDef, TDefFactory> :
    ConfigurableProcessor<TDef, TDefFactory>,
    IEarlyRewardProcessor
    where TDefFactory : DefFactory<TDef>, new();
