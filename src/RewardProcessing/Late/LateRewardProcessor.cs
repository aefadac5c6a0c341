/*
 * Marker interface and abstract base for late reward processors, binding each to a definition type
 * and its parameterless factory.
 */
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Processing.GeneralProcessing;

namespace Platform.Campaigns.Processing.RewardProcessing.Late;

public interface ILateRewardProcessor : IConfigurableProcessor;

public abstract class LateRewardProcessor<TDef, TDefFactory> :
    ConfigurableProcessor<TDef, TDefFactory>,
    ILateRewardProcessor
    where TDefFactory : DefFactory<TDef>, new();
