/*
 * Holds the accept and decline state of one calculation for tracks, blocks, increments and unit
 * groups. Declining a track cascades through its blocks into every increment they hold, and
 * GetDeclinedObjects gathers declined increments and groups into one record per source object.
 */
using System.Collections.Immutable;
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Processing;

namespace Platform.Campaigns.Processing.Context;

public class CalculationContext
{
    public ActiveIncrementsContext Increments { get; } = new();

    public ListWithDeclined<TrackDef> Tracks { get; } = new();

    public ListWithDeclined<TrackBlockDef> TrackBlocks { get; } = new();

    public ListWithDeclined<CalculationUnitGroup> Groups { get; } = new();

    public IEnumerable<DeclinedElement<Primitives.UntypedDef>> GetDeclinedObjects()
    {
        // Units from declined increments and declined groups are merged by source object. An
        // object declined with reason a through an increment and with reason b through a group
        // comes out as one element carrying both a and b.
        return Increments.GetDeclinedObjects()
            .Concat(Groups.Declined.SelectMany(cg => cg.Element.Units,
                (cg, u) => new DeclinedElement<Primitives.UntypedDef>(u.SourceObject, cg.DeclineReasons)))
            .GroupBy(cg => cg.Element)
            .Select(cg =>
                new DeclinedElement<Primitives.UntypedDef>(cg.Key, cg.SelectMany(d => d.DeclineReasons)))
            .ToImmutableArray();
    }

    public void DeclineTrack(TrackDef track, params string[] reasons)
    {
        Tracks.Decline(track, reasons);
        foreach (var block in track.Blocks)
            DeclineTrackBlock(block, reasons);
    }

    public void DeclineTrackBlock(TrackBlockDef block, params string[] reasons)
    {
        TrackBlocks.Decline(block, reasons);
        foreach (var increment in block.ForProgressIncrements)
            Increments.ForProgress.Decline(increment, reasons);
        foreach (var increment in block.ForRewardIncrements)
            Increments.ForReward.Decline(increment, reasons);
    }
}
