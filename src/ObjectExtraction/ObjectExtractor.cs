/*
 * The shared base for object extractors: a synchronous configurable processor typed by its def and
 * a def factory that has a public parameterless constructor.
 */
using System.Diagnostics.CodeAnalysis;
using Platform.Campaigns.Processing.GeneralProcessing;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.ObjectsExtraction;

namespace Platform.Campaigns.Processing.ObjectExtraction;

public interface IObjectExtractor : IConfigurableProcessor;

public abstract class ObjectExtractor<TDef, TDefFactory> :
        ConfigurableSyncProcessor<TDef, TDefFactory>
        , IObjectExtractor 
    where TDefFactory : DefFactory<TDef>, new()
{
}
