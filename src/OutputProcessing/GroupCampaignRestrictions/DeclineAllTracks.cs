/*
 * Declines tracks of the current calculation, taking the last one on each pass and declining every
 * block of that track with the same reason, so the surplus is cut from the end of the list.
 */
using System.Linq;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.OutputProcessing.GroupCampaignRestrictions;

public sealed class DeclineAllTracks
{
    private readonly Context.Context _context;
    private readonly string _declineReason;

    public DeclineAllTracks(Context.Context context, string declineReason)
    {
        _context = context;
        _declineReason = declineReason;
    }

    public void Decline()
    {
        var count = this._context.Calculation.Tracks.Count;

        // With an active track there is one pass fewer. For example, three tracks and an active
        // track give two passes, and a single track alongside an active track is never declined.
        if (this._context.ActiveTrack is not null && count > 0)
        {
            count--;
        }

        while (count > 0 && this._context.Calculation.Tracks.Any())
        {
            var track = this._context.Calculation.Tracks.Last();
            this._context.Calculation.Tracks.Decline(track, this._declineReason);
            foreach (var declineBlock in track.Blocks)
            {
                this._context.Calculation.TrackBlocks.Decline(declineBlock, this._declineReason);
            }

            count--;
        }
    }
}
