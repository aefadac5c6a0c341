/*
 * Gives calculation-group translators the configurable sync processor base, typed by their def and
 * the factory that builds it.
 */
using Platform.Campaigns.Processing.GeneralProcessing;
using Platform.Campaigns.Primitives;

namespace Platform.Campaigns.Processing.CalculationGroupsTranslation;

public interface ICalculationGroupsTranslator : IConfigurableProcessor
{
}

public abstract class
    CalculationGroupsTranslator<TDef, TDefFactory> : ConfigurableSyncProcessor<TDef, TDefFactory>,
        ICalculationGroupsTranslator
    where TDefFactory : DefFactory<TDef>, new()
{
}
