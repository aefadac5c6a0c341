using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.Events;
using Platform.Campaigns.Primitives.Defs.Rewards.Voucher;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Processing.GeneralProcessing;

namespace Platform.Campaigns.Processing.RewardProcessing.Early;

/// <summary>
/// Base for reward steps that run before output processing, configured by TDef built through
/// TDefFactory.
/// </summary>
public abstract class EarlyRewardProcessor<TDef, TDefFactory> :
    ConfigurableProcessor<TDef, TDefFactory>,
    IEarlyRewardProcessor
    where TDefFactory : DefFactory<TDef>, new();
