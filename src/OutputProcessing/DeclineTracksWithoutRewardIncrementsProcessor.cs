using System.Collections.Immutable;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.OutputProcessors.DeclineTracksWithoutRewardIncrements;

namespace Platform.Campaigns.Processing.OutputProcessing;

/// <summary>
/// Declines each track none of whose blocks holds a reward increment.
/// </summary>
public class DeclineTracksWithoutRewardIncrementsProcessor
    : SyncOutputProcessor<VoidDef, DeclineTracksWithoutRewardIncrementsDefFactory>
{
    public override void Process(Context.Context input)
    {
        // Copied before declining so DeclineTrack never runs during enumeration of Tracks; a track
        // with no blocks counts as having no reward increments.
        foreach (var track in input.Calculation.Tracks
                     .Where(t => !t.Blocks.Any(b => b.ForRewardIncrements.Any()))
                     .ToImmutableArray())
        {
            input.Calculation.DeclineTrack(track, "trackHasNoRewardIncrements");
        }
    }
}
