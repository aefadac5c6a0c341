using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.GeneralProcessing;

/// <summary>
/// Provides extension methods for IEnumerable{T} where T is IConfigurableImplementation.
/// </summary>
internal static class ProcessorExtensions
{
    /// <summary>
    /// Selects the configurable processors based on the specified UntypedDef definitions.
    /// </summary>
    /// <typeparam name="T">The type of the processors.</typeparam>
    /// <param name="processors">The processors to select from.</param>
    /// <param name="defs">The UntypedDef definitions to configure the processors.</param>
    /// <returns>An IEnumerable of the selected configurable processors.</returns>
    public static IEnumerable<T> SelectConfigurable<T>(this IEnumerable<T> processors, IEnumerable<Primitives.UntypedDef> defs)
        where T : IConfigurableImplementation
    {
        // The definitions are materialized once because they are walked again for every processor;
        // a lazy sequence would otherwise be enumerated repeatedly.
        var untyped = defs as Primitives.UntypedDef[] ?? defs.ToArray();
        // A processor is yielded once for each definition it accepts, so it can appear several
        // times, and TryConfigure runs on the same instance each time, while the caller is
        // enumerating.
        foreach (var processor in processors)
        foreach (var def in untyped)
            if (processor.TryConfigure(def))
                yield return processor;
    }

    /// <summary>
    /// Asynchronously processes all the configurable processors in the given context.
    /// </summary>
    /// <typeparam name="T">The type of the configurable processors.</typeparam>
    /// <param name="processors">The collection of configurable processors.</param>
    /// <param name="context">The context in which the processors are being applied.</param>
    /// <param name="ct">The cancellation token for the asynchronous operation.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public static async Task ProcessAllAsync<T>(this IEnumerable<T> processors, Context.Context context, CancellationToken ct = default)
        where T : IConfigurableProcessor
    {
        // Processors run one after another in sequence order, each awaited before the next starts,
        // because they all mutate the same context.
        foreach (var processor in processors)
            await processor.ProcessAsync(context, ct);
    }

    /// <summary>
    /// Asynchronously processes all the processors in the given collection.
    /// </summary>
    /// <param name="processors">The collection of processors to be processed.</param>
    /// <param name="context">The context to be used during processing.</param>
    /// <param name="ct">The cancellation token to be used.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public static async Task ProcessAllAsync(this IEnumerable<IProcessor> processors, Context.Context context, CancellationToken ct = default)
    {
        // Sequential for the same reason: later processors read what earlier ones wrote into the
        // context.
        foreach (var processor in processors)
            await processor.ProcessAsync(context, ct);
    }
}
