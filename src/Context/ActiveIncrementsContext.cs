/*
 * Tracks which track increments count toward progress and which toward reward, each with its
 * declined entries, and turns the declined ones into records keyed by source object. Snapshot
 * copies both lists so that a later Differs call can tell whether the declined entries changed
 * since the copy.
 */
using System.Linq;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Processing;

namespace Platform.Campaigns.Processing.Context;

public class ActiveIncrementsContext
{
    public ListWithDeclined<TrackIncrementDef> ForProgress { get; private set; } = new();

    public ListWithDeclined<TrackIncrementDef> ForReward { get; private set; } = new();

    public ActiveIncrementsContext Snapshot()
    {
        return new ActiveIncrementsContext
        {
            ForProgress = new(ForProgress),
            ForReward = new(ForReward)
        };
    }

    public bool Differs(ActiveIncrementsContext other)
    {
        // Only the declined entries are compared, and in order, so changes to accepted increments
        // alone make this return false.
        return !ForProgress.Declined.SequenceEqual(other.ForProgress.Declined) ||
               !ForReward.Declined.SequenceEqual(other.ForReward.Declined);
    }

    public IEnumerable<DeclinedElement<Primitives.UntypedDef>> GetDeclinedObjects()
    {
        return GetDeclinedObjectsForIncrementsList(ForProgress)
            .Concat(GetDeclinedObjectsForIncrementsList(ForReward));
    }

    private static IEnumerable<DeclinedElement<Primitives.UntypedDef>>
        GetDeclinedObjectsForIncrementsList(ListWithDeclined<TrackIncrementDef> increments)
    {
        // Each declined increment becomes one record per unit in its group, keyed by the unit's
        // SourceObject and carrying the increment's decline reasons.
        return increments
            .Declined
            .SelectMany(
                d => d.Element.Group.Units,
                (d, u) => new DeclinedElement<Primitives.UntypedDef>(u.SourceObject, d.DeclineReasons));
    }
}
