using System.Collections.Immutable;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.OutputProcessors.DeclineAllIfDocumentIsUsedForOtherPublisher;
using Platform.Campaigns.Shims.Tracks;

namespace Platform.Campaigns.Processing.OutputProcessing;

/// <summary>
/// Declines every track when results for the document were already written under another publisher.
/// </summary>
public class DeclineAllIfDocumentIsUsedForOtherPublisherProcessor
    : OutputProcessor<VoidDef, DeclineAllIfDocumentIsUsedForOtherPublisherDefFactory>
{
    private const string DeclineReason = "documentIsUsedForOtherPublisher";

    private readonly ITracksRetriever _retriever;

    public DeclineAllIfDocumentIsUsedForOtherPublisherProcessor(ITracksRetriever retriever)
    {
        _retriever = retriever;
    }

    public override async Task ProcessAsync(Context.Context @in, CancellationToken ct = default)
    {
        // The store lookup runs only when there is a track to decline, so a calculation without
        // tracks never queries other publishers' results.
        if (!@in.Calculation.Tracks.Any() ||
            !await _retriever.IsDocumentUsedByOtherPublisher(@in.Document.Id, @in.Customer.PublisherId, ct))
        {
            return;
        }

        // The tracks are copied first so the loop does not enumerate the live collection while
        // DeclineTrack runs.
        foreach (var track in @in.Calculation.Tracks.ToImmutableArray())
        {
            @in.Calculation.DeclineTrack(track, DeclineReason);
        }
    }
}
