/*
 * When not disabled by options, the restorer streams the tracks stored for the current campaign,
 * publisher, customer and document, and appends to context.PreviousCalculations each track that
 * has at least one block. ProcessAsync drives the lazy Enumerate iterator, which is where tracks
 * without blocks are dropped. The options object is read once, at construction.
 */
#region

using System.Runtime.CompilerServices;
using Microsoft.Extensions.Options;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Processing.GeneralProcessing;
using Platform.Campaigns.Shims.Tracks;

#endregion

namespace Platform.Campaigns.Processing.PreviousCalculationRestoration;

public class PreviousCalculationRestorer(
    ITracksRetriever retriever,
    IOptions<PreviousCalculationRestorerOptions> options
) : IProcessor
{
    private readonly ITracksRetriever _retriever = retriever;

    /// <summary>
    /// Options.Value is read here, so each instance keeps the same options object for its whole
    /// lifetime.
    /// </summary>
    private readonly PreviousCalculationRestorerOptions _options = options.Value;

    public async Task ProcessAsync(Context.Context context, CancellationToken ct = default)
    {
        // When disabled, the context is returned unchanged and the retriever is never called.
        if (_options.IsDisabled)
        {
            return;
        }

        // Tracks are added as they arrive, so if cancellation stops the loop early, the tracks
        // already added stay in the context.
        await foreach (TrackDef track in Enumerate(context, ct).WithCancellation(ct))
        {
            context.PreviousCalculations.Add(track);
        }
    }

    /// <summary>
    /// [EnumeratorCancellation] merges a token supplied through WithCancellation into ct, so either
    /// token stops the retrieval.
    /// </summary>
    private async IAsyncEnumerable<TrackDef> Enumerate(
        Context.Context context,
        [EnumeratorCancellation] CancellationToken ct = default
    )
    {
        await foreach (TrackDef trackDef in _retriever
            .EnumerateForCustomerAndDocument(
                context.Campaign.Id,
                context.Customer.PublisherId,
                context.Customer.CustomerId,
                context.Document.Id,
                ct
            )
            .WithCancellation(ct))
        {
            // Null and empty Blocks are treated alike: null?.Any() gives null, and null != true
            // holds, so the track is skipped.
            if (trackDef.Blocks?.Any() != true)
            {
                continue;
            }

            yield return trackDef;
        }
    }
}

public class PreviousCalculationRestorerOptions
{
    public bool IsDisabled { get; set; }
}
