/*
 * Defines the marker interface and the abstract base shared by input processors, tying each one to
 * a definition type and its factory without adding members.
 */
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Processing.GeneralProcessing;

namespace Platform.Campaigns.Processing.InputProcessing
{
    public interface IInputProcessor : IConfigurableProcessor
    {
    }


    public abstract class InputProcessor<TDef, TDefFactory>
        : ConfigurableProcessor<TDef, TDefFactory>, IInputProcessor
        where TDefFactory : DefFactory<TDef>, new()
    {
    }
}
