using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Defs.Rewards.Cashback;

namespace Platform.Campaigns.Processing.OutputProcessing;

internal static class TrackExtensions
{
    /// <summary>
    /// The cashback granted in all blocks of the tracks.
    /// </summary>
    public static long SumCashback(this IEnumerable<TrackDef> tracks) =>
        tracks.SelectMany(t => t.Blocks)
            .SelectMany(b => b.Rewards)
            .ConstructAllOfType<CashbackDef, CashbackDefFactory>()
            .Sum(c => c.Amount);
}
