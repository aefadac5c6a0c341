/*
 * Builds and stores a typed definition from an untyped one. TryConfigure has the factory verify
 * the input first and only then construct Def. If verification fails, it returns false and leaves
 * any previous Def in place.
 */
using Platform.Campaigns.Primitives;

namespace Platform.Campaigns.Processing.GeneralProcessing;

public abstract class ConfigurableImplementation<TDef, TDefFactory> : IConfigurableImplementation
    where TDefFactory : DefFactory<TDef>, new()
{
    #region Implementation of IConfigurableImplementation

    public bool TryConfigure(UntypedDef untypedDef)
    {
        if (!Factory.Verify(untypedDef))
        {
            return false;
        }

        Def = Factory.Construct(untypedDef);

        return true;
    }

    #endregion

    protected TDef Def { get; private set; }
    protected TDefFactory Factory { get; } = new();
}
