using Platform.Campaigns.Primitives;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.GeneralProcessing;

/// <summary>
/// Represents a processor that handles the processing of data.
/// </summary>
public interface IProcessor
{
    /// <summary>
    /// Processes the context asynchronously.
    /// </summary>
    /// <param name="in">The context to process.</param>
    public Task ProcessAsync(Context.Context @in, CancellationToken ct = default);
}

/// <summary>
/// Represents a configurable processor that implements IConfigurableImplementation.
/// </summary>
public interface IConfigurableProcessor : IConfigurableImplementation, IProcessor;
