/*
 * Declines progress and reward increments whose units come from source objects that an arbitrage
 * filter reports as conflicting. ProcessAsync groups every unit of both increment lists by source
 * object and sends those objects, with document, request, customer and campaign code, to the
 * filter. It retries while the filter signals a lock, then declines each increment tied to a
 * returned conflict.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Extensions;
using Core.Locking.Abstractions;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.OutputProcessors.Arbitrage;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Shims.Arbitrage;

namespace Platform.Campaigns.Processing.OutputProcessing;

public class ArbitrageProcessor : OutputProcessor<VoidDef, ArbitrageDefFactory>
{
    private readonly IArbitrageFilter _arbitrageFilter;

    public ArbitrageProcessor(IArbitrageFilter arbitrageFilter)
    {
        _arbitrageFilter = arbitrageFilter;
    }

    public override async Task ProcessAsync(Context.Context @in, CancellationToken ct = default)
    {
        // With no tracks the method returns early and leaves all increments untouched.
        if (!@in.Calculation.Tracks.Any()) {
            return;
        }

        // Each entry keeps the increment, group, unit, source object and branch, so a conflicting
        // object can be traced back to the increments to decline.
        var flattenedTree = @in.Calculation.Increments.ForProgress
            .Select(i => (i, i.Group))
            .SelectMany(i => i.Group.Units, (i, u) => (i.i, i.Group, u))
            .Concat(
                @in.Calculation.Increments.ForReward
                    .Select(i => (i, i.Group))
                    .SelectMany(i => i.Group.Units, (i, u) => (i.i, i.Group, u))
            )
            .Select(u => (u.i, u.Group, u.u, u.u.SourceObject, u.Group.Branch))
            .GroupBy(o => o.SourceObject)
            .ToImmutableDictionary(o => o.Key!, t => t.ToImmutableArray());

        if (flattenedTree.IsEmpty) {
            return;
        }

        var objects = flattenedTree
            .Select(i => i.Key)
            .Distinct()
            .ToImmutableArray();

        // Stays null until a filter call completes, so null after the loop means every attempt hit
        // a lock.
        List<UntypedDef>? conflictingObjects = null;
        var triesCount = 0u;
        const uint maxTries = 5;
        // triesCount runs 0 through 5, giving up to six calls, each locked one followed by a 500
        // ms wait.
        while (triesCount <= maxTries) {
            try {
                conflictingObjects = await _arbitrageFilter
                    .FilterObjectsAndGetConflicting(
                        @in.Document.Id,
                        @in.Document.RequestId,
                        @in.Customer,
                        @in.Campaign.Code,
                        objects
                    )
                    .ToListAsync(ct);
                break;
            }
            catch (ArbitrageLockedException) {
                // Only the lock exception is retried; other exceptions and cancellation of ct
                // propagate.
                await Task.Delay(500, ct);
            }

            triesCount++;
        }

        // A completed call with no conflicts gives an empty list, not null, so only exhausted
        // retries throw.
        if (conflictingObjects == null) {
            throw new LockNotAcquiredException();
        }

        foreach (var conflict in conflictingObjects) {
            // A conflict's entries are split by branch so each increment is declined in its own
            // list.
            var progress = flattenedTree[conflict]
                .Where(i => i.Branch == PipelineBranchType.Progress)
                .ToImmutableArray();

            var reward = flattenedTree[conflict]
                .Where(i => i.Branch == PipelineBranchType.Reward)
                .ToImmutableArray();
            
            // Item1 is the increment.
            progress
                .ForAll(i => @in.Calculation.Increments.ForProgress.Decline(i.Item1, "arbitrage"));
            reward
                .ForAll(i => @in.Calculation.Increments.ForReward.Decline(i.Item1, "arbitrage"));
        }
    }
}
