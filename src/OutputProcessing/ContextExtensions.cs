/*
 * Checks whether a ladder code matches the campaign's current ladder; a null code always counts as
 * a match.
 */
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.OutputProcessing;

internal static class ContextExtensions
{
    public static bool IsCurrentLadderCodeFits(this Context.Context context, string? ladderCode)
    {
        return ladderCode is null || ladderCode == context.Campaign.CurrentLadder.Code;
    }
}
