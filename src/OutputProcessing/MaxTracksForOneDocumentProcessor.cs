/*
 * Caps how many tracks one document may produce when the current ladder fits the configured code,
 * declining the surplus from the front of the track list.
 */
using System.Linq;
using Core.Extensions;
using Platform.Campaigns.Primitives.Defs.OutputProcessors.MaxTracksForOneDocument;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.OutputProcessing;

public class MaxTracksForOneDocumentProcessor : SyncOutputProcessor<MaxTracksForOneDocumentDef, MaxTracksForOneDocumentDefFactory>
{
    public override void Process(Context.Context input)
    {
        if (!input.IsCurrentLadderCodeFits(this.Def.OnlyForLadderCode))
            return;

        // Runs Count minus Maximum times. With 5 tracks and Maximum 3 it declines twice, and at or
        // under the maximum the body never runs.
        for (var i = input.Calculation.Tracks.Count - this.Def.Maximum; i > 0; i--)
        {
            input.Calculation.Tracks.Decline(
                input.Calculation.Tracks.First(),
                reasonCode: "maxParticipationTimesForOneDocumentReached");
        }
    }
}
