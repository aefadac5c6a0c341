/*
 * Joins ladder processing to the configurable sync processor base, keyed by a definition type and
 * a factory type.
 */
using Platform.Campaigns.Processing.GeneralProcessing;
using Platform.Campaigns.Primitives;

namespace Platform.Campaigns.Processing.LadderProcessing
{
    /// <summary>
    /// DI registrations use this shared type so that every ladder processor can be resolved
    /// together.
    /// </summary>
    public interface ILadderProcessor : IConfigurableProcessor;

    public abstract class LadderProcessor<TDef, TDefFactory>
        : ConfigurableSyncProcessor<TDef, TDefFactory>
        , ILadderProcessor
        where TDefFactory : DefFactory<TDef>, new()
    {
    }
}
