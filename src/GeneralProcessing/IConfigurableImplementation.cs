/*
 * Contract for parts that try to configure themselves from an untyped def.
 */
namespace Platform.Campaigns.Processing.GeneralProcessing;

public interface IConfigurableImplementation
{
    bool TryConfigure(Primitives.UntypedDef untypedDef);
}
