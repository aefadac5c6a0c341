/*
 * Runs one document for one customer through every campaign a seeder offers, and returns the
 * campaign results followed by results built from previous calculations. Each campaign goes
 * through a fixed pipeline on its own Context, which is derived from one shared initial Context:
 * object extraction, restoration and filtering of previous calculations, ladder selection, guarded
 * input processing, group translation and progress loading. It then runs a loop of ladder, reward
 * and output processors that repeats until the increments stop changing. Each non-null campaign
 * result is added to the shared Context before the next campaign starts, so campaign order
 * matters. The document and customer lock handles are disposed only when Process returns, after
 * the results have been written.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Core.Locking.Abstractions;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Defs.Campaign;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Defs.ExternalProcessing;
using Platform.Campaigns.Primitives.Defs.RewardSpecs;
using Platform.Campaigns.Primitives.Documents;
using Platform.Campaigns.Primitives.Processing;
using Platform.Campaigns.Processing.CalculationGroupsTranslation;
using Platform.Campaigns.Processing.CampaignSeeding;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Processing.CustomerProgressProcessing;
using Platform.Campaigns.Processing.GeneralProcessing;
using Platform.Campaigns.Processing.InputProcessing;
using Platform.Campaigns.Processing.InputProcessing.Guard;
using Platform.Campaigns.Processing.LadderProcessing;
using Platform.Campaigns.Processing.Locking;
using Platform.Campaigns.Processing.ObjectExtraction;
using Platform.Campaigns.Processing.OutputProcessing;
using Platform.Campaigns.Processing.PreviousCalculationRestoration;
using Platform.Campaigns.Processing.RewardProcessing.Early;
using Platform.Campaigns.Processing.RewardProcessing.Late;
using Platform.Campaigns.Shims.Results;
using Core.Extensions;
using Core.Locking;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Campaigns.Processing;

/// <summary>
/// Holds no per-call state. Every field is a collaborator set once by the constructor, and all
/// per-document data lives in Context objects created inside Process.
/// </summary>
public class DocumentProcessor
{
    private readonly ICampaignSeeder _campaignSeeder;
    private readonly PreviousCalculationRestorer                                       _previousCalculationRestorer;
    /// <summary>
    /// Runs in full for every campaign, unlike the extractors and processors that are narrowed to
    /// the campaign's own defs through SelectConfigurable.
    /// </summary>
    private readonly IEnumerable<IPreviousCalculationObjectFilter>                     _previousCalculationObjectFilters;
    private readonly IEnumerable<IObjectExtractor>                                     _objectExtractors;
    private readonly IEnumerable<IInputProcessor>                                      _inputProcessors;
    private readonly IEnumerable<ICalculationGroupsTranslator>                         _calculationGroupsTranslators;
    private readonly LadderSelector                                                    _ladderSelector;
    private readonly CustomerProgressLoader                                            _progressLoader;
    private readonly IEnumerable<ILadderProcessor>                                     _ladderProcessors;
    private readonly IEnumerable<IEarlyRewardProcessor>                                _earlyRewardProcessors;
    private readonly IEnumerable<IOutputProcessor>                                     _outputProcessors;
    private readonly IEnumerable<ILateRewardProcessor>                                 _lateRewardProcessors;
    private readonly CustomerStateBlocker                                              _customerStateBlocker;
    private readonly IResultWriter                                                     _resultWriter;
    /// <summary>
    /// Used only by EnumeratePreviousResults, in enumeration order. Their outputs are merged and
    /// deduplicated by campaign Id.
    /// </summary>
    private readonly IEnumerable<IPreviousCalculationCampaignSeeder>                   _previousCalculationSeeders;

    public DocumentProcessor
        (ICampaignSeeder                                  campaignSeeder,
         PreviousCalculationRestorer                      previousCalculationRestorer,
         IEnumerable<IPreviousCalculationObjectFilter>    previousCalculationObjectFilters,
         IEnumerable<IObjectExtractor>                    objectExtractors,
         IEnumerable<IInputProcessor>                     inputProcessors,
         IEnumerable<ICalculationGroupsTranslator>        calculationGroupsTranslators,
         LadderSelector                                   ladderSelector,
         CustomerProgressLoader                           progressLoader,
         IEnumerable<ILadderProcessor>                    ladderProcessors,
         IEnumerable<IEarlyRewardProcessor>               earlyRewardProcessors,
         IEnumerable<IOutputProcessor>                    outputProcessors,
         IEnumerable<ILateRewardProcessor>                lateRewardProcessors,
         CustomerStateBlocker                             customerStateBlocker,
         IResultWriter                                    resultWriter,
         IEnumerable<IPreviousCalculationCampaignSeeder>  previousCalculationSeeders)
    {
        _campaignSeeder                   = campaignSeeder;
        _previousCalculationRestorer      = previousCalculationRestorer;
        _previousCalculationObjectFilters = previousCalculationObjectFilters;
        _objectExtractors                 = objectExtractors;
        _inputProcessors                  = inputProcessors;
        _calculationGroupsTranslators     = calculationGroupsTranslators;
        _ladderSelector                   = ladderSelector;
        _progressLoader                   = progressLoader;
        _ladderProcessors                 = ladderProcessors;
        _earlyRewardProcessors            = earlyRewardProcessors;
        _outputProcessors                 = outputProcessors;
        _lateRewardProcessors             = lateRewardProcessors;
        _customerStateBlocker             = customerStateBlocker;
        _resultWriter                     = resultWriter;
        _previousCalculationSeeders       = previousCalculationSeeders;
    }

    public async Task<IEnumerable<ProcessorResultElement>>
        Process
            (IDocument                                              document,  PublisherWithCustomer customer,
             IEnumerable<ExternalProcessingUntypedDef>?             externalProcessingDefs = null,
             CancellationToken                                      ct                     = default)
    {
        document.NotNull();
        customer.NotNull();

        // Both handles are taken before any seeding and are disposed only at the end of Process,
        // after writing and after the previous-result enumeration. The document lock is always
        // requested before the customer lock.
        using var documentLock = await _customerStateBlocker.TryLockDocument(document.Id);
        using var stateLock    = await _customerStateBlocker.TryLock(customer.PublisherId, customer.CustomerId);

        var initialContext       = new Context.Context(document, customer, externalProcessingDefs);
        var possibleCampaigns    = await _campaignSeeder.Seed(initialContext, ct);
        // The results are materialised once, so the writer, the seeders below and the returned
        // sequence all see the same elements, and the campaign pipeline is not re-run.
        var results              = await EnumerateResults(initialContext, possibleCampaigns, ct).ToArrayAsync(ct);

        await _resultWriter.Write(document, customer, results);

        // The previous-calculation results are appended after the written results and are not
        // passed to the result writer. The campaigns just processed go to the seeders as input.
        return results.Concat(await EnumeratePreviousResults(document, customer, results.Select(r => r.Campaign), ct).ToListAsync(ct)).ToImmutableArray();
    }

    private async IAsyncEnumerable<ProcessorResultElement>
        EnumerateResults
            (Context.Context                   initialContext,
             IEnumerable<CampaignDef>          possibleCampaigns,
             [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Campaigns are processed one at a time, in seeder order. Each context is built from
        // initialContext, which already holds the base results of every earlier campaign that
        // returned an element.
        foreach (var possibleCampaign in possibleCampaigns)
        {
            var result = await ProcessPossibleCampaign(initialContext, possibleCampaign, ct);

            // A null result means the campaign had no groups and no previous calculations, so it
            // is neither reported nor added to the shared context.
            if (result is null) continue;

            initialContext.AddCampaignsBaseResults(result);

            yield return result;
        }
    }

    /// <summary>
    /// Returns null only at the first two emptiness checks, when there are also no previous
    /// calculations. Every later exit returns an element, whose constructor overload shows the
    /// outcome: declined with reasons, nothing left to calculate, external processing requested, or
    /// computed tracks.
    /// </summary>
    private async Task<ProcessorResultElement?>
        ProcessPossibleCampaign
            (Context.Context initialContext, CampaignDef possibleCampaign,
             CancellationToken                          ct)
    {
        // This is a per-campaign child of the shared context, and all the steps below mutate this
        // one.
        var context = new Context.Context(initialContext, possibleCampaign);

        await _objectExtractors.SelectConfigurable(possibleCampaign.ObjectDefs)
                               .ProcessAllAsync(context, ct);

        // No objects became calculation groups. Report the campaign only if previous calculations
        // exist to carry forward.
        if (!context.Calculation.Groups.Any())
        {
            return context.PreviousCalculations.Any()
                       ? new ProcessorResultElement
                             (possibleCampaign,
                              context.PreviousCalculations,
                              context.Campaign.DeclineReasons,
                              context.Calculation.GetDeclinedObjects())
                       : null;
        }

        // Restoring and filtering can remove every group, so the same emptiness check is repeated
        // afterwards.
        await _previousCalculationRestorer.ProcessAsync(context, ct);
        await _previousCalculationObjectFilters.ProcessAllAsync(context, ct);

        if (!context.Calculation.Groups.Any())
        {
            return context.PreviousCalculations.Any()
                       ? new ProcessorResultElement
                             (possibleCampaign,
                              context.PreviousCalculations,
                              context.Campaign.DeclineReasons,
                              context.Calculation.GetDeclinedObjects())
                       : null;
        }

        await _ladderSelector.ProcessAsync(context, ct);

        // When the guard returns false, the input processors are skipped, but the decline and
        // emptiness checks below still run.
        if (new CampaignObjectsGuard().Process(context))
        {
            await _inputProcessors.SelectConfigurable(possibleCampaign.InputProcessorDefs)
                                  .ProcessAllAsync(context, ct);
        }

        if (context.Campaign.IsDeclined)
        {
            // Every remaining group is declined with the campaign's reasons, so they appear among
            // the declined objects in the result.
            context.Calculation.Groups.DeclineAll(context.Campaign.DeclineReasons);

            return new ProcessorResultElement(possibleCampaign,
                                              context.PreviousCalculations,
                                              context.Campaign.DeclineReasons,
                                              context.Calculation.GetDeclinedObjects());
        }

        if (!context.Calculation.Groups.Any())
        {
            return new ProcessorResultElement(possibleCampaign,
                                              context.PreviousCalculations,
                                              context.Calculation.GetDeclinedObjects());
        }

        // Pending external processing requests end the pipeline before translation. This element
        // carries only the requests, with no previous calculations or declined objects.
        if (context.ExternalProcessingRequests.Any())
        {
            return new ProcessorResultElement(possibleCampaign, context.ExternalProcessingRequests);
        }

        await _calculationGroupsTranslators.SelectConfigurable(possibleCampaign.CalculationGroupsTranslatorDefs)
                                           .ProcessAllAsync(context, ct);

        // Translation produced no progress or reward increments, so there is nothing to load
        // progress for or run ladders on.
        if (!context.Calculation.Increments.ForProgress.Any() && !context.Calculation.Increments.ForReward.Any())
        {
            return new ProcessorResultElement(possibleCampaign,
                                              context.PreviousCalculations,
                                              context.Calculation.GetDeclinedObjects());
        }

        await _progressLoader.ProcessAsync(context, ct);

        // The cap is applied to each list separately, before the first ladder pass.
        DeclineOverheadIncrements(context.Calculation.Increments.ForProgress);
        DeclineOverheadIncrements(context.Calculation.Increments.ForReward);

        // Each pass compares its end state with a snapshot taken at its start. The loop exits when
        // the campaign is declined, when no increments remain, or when a full pass leaves the
        // increments unchanged.
        while (true)
        {
            var previousIncrements = context.Calculation.Increments.Snapshot();

            // CurrentLadder is read again on every pass, so a ladder change made during one pass
            // is picked up by the next.
            await _ladderProcessors.SelectConfigurable(new[] {context.Campaign.CurrentLadder})
                                   .ProcessAllAsync(context, ct);

            if (context.Campaign.IsDeclined)
            {
                context.Calculation.Groups.DeclineAll(context.Campaign.DeclineReasons);

                return new ProcessorResultElement(possibleCampaign,
                                                  context.PreviousCalculations,
                                                  context.Campaign.DeclineReasons,
                                                  context.Calculation.GetDeclinedObjects());
            }

            // Increments are merged per group before reward processing, so the reward and output
            // processors see one increment per group within each block.
            DefragmentIncrementsWithinBlocks(context);

            // Specs are deduplicated by type name across all blocks. A spec listed by many blocks
            // is therefore handed to SelectConfigurable once, and the same set is reused for the
            // late processors.
            var rewardSpecs = context.Calculation.TrackBlocks.SelectMany(tb => tb.RewardSpecs).Distinct(new UntypedDefByTypeNameEqualityComparer()).ToImmutableArray();

            await _earlyRewardProcessors.SelectConfigurable(rewardSpecs)
                                        .ProcessAllAsync(context, ct);

            await _outputProcessors.SelectConfigurable(possibleCampaign.OutputProcessorDefs)
                                   .ProcessAllAsync(context, ct);

            if (context.Calculation.TrackBlocks.Declined.Any())
            {
                // Each increment of a declined track block is declined in the global progress
                // list, using that block's own decline reasons.
                foreach (var (declineReasons, increment) in context.Calculation.TrackBlocks.Declined.SelectMany(tb => tb.Element.ForProgressIncrements,
                                                                                                                 (element, increment) => (element.DeclineReasons, increment)))
                    context.Calculation.Increments.ForProgress.Decline(increment, declineReasons);

                foreach (var (declineReasons, increment) in context.Calculation.TrackBlocks.Declined.SelectMany(tb => tb.Element.ForRewardIncrements,
                                                                                                                 (element, increment) => (element.DeclineReasons, increment)))
                    context.Calculation.Increments.ForReward.Decline(increment, declineReasons);
            }

            // When no increments are left, the tracks and blocks are discarded, the late reward
            // processors are skipped, and the result carries no tracks.
            if (!context.Calculation.Increments.ForProgress.Any() && !context.Calculation.Increments.ForReward.Any())
            {
                context.Calculation.Tracks.Clear();
                context.Calculation.TrackBlocks.Clear();
                break;
            }

            // The declines above change which increments are excluded from merging, so the blocks
            // are defragmented again before the comparison.
            DefragmentIncrementsWithinBlocks(context);

            // The pass is stable: the late reward processors run once with this pass's reward
            // specs, and the loop ends keeping the tracks just built.
            if (!context.Calculation.Increments.Differs(previousIncrements))
            {
                await _lateRewardProcessors.SelectConfigurable(rewardSpecs)
                                           .ProcessAllAsync(context, ct);
                break;
            }

            // The increments changed, so the next pass starts with no tracks or track blocks.
            context.Calculation.Tracks.Clear();
            context.Calculation.TrackBlocks.Clear();
        }

        return new ProcessorResultElement(possibleCampaign,
                                          context.PreviousCalculations,
                                          context.Calculation.Tracks,
                                          context.Campaign.DeclineReasons,
                                          context.Calculation.GetDeclinedObjects());
    }

    /// <summary>
    /// Builds a fresh context without external processing defs. It yields one element for each
    /// distinct campaign Id returned by any previous-calculation seeder, even when nothing was
    /// restored. Only the restorer runs, not the extraction or ladder pipeline.
    /// </summary>
    private async IAsyncEnumerable<ProcessorResultElement>
        EnumeratePreviousResults
            (IDocument                                              document,                PublisherWithCustomer customer,
             IEnumerable<CampaignDef>                               alreadyProcessedCampaigns,
             [EnumeratorCancellation] CancellationToken             ct = default)
    {
        var initialContext           = new Context.Context(document, customer);
        var seededDocumentCampaigns  = alreadyProcessedCampaigns.ToImmutableArray();
        // HashSet.Add keeps the first instance, so when two seeders return the same Id, the
        // campaign from the earlier seeder is used. The iteration order of the set is not
        // specified.
        var resultCampaigns          = new HashSet<CampaignDef>(new IdCampaignDefEqualityComparer());

        foreach (var seeder in _previousCalculationSeeders)
        {
            resultCampaigns.AddRange(await seeder.Seed(initialContext, seededDocumentCampaigns, ct).ToListAsync(ct));
        }

        foreach (var campaignDef in resultCampaigns)
        {
            var context = new Context.Context(initialContext, campaignDef);

            await _previousCalculationRestorer.ProcessAsync(context, ct);

            yield return new ProcessorResultElement(campaignDef, context.PreviousCalculations, context.Campaign.DeclineReasons, context.Calculation.GetDeclinedObjects());
        }
    }

    /// <summary>
    /// Applies the per-block merge to the progress and reward lists of every block in every track.
    /// The global lists are updated along with each block.
    /// </summary>
    private static void DefragmentIncrementsWithinBlocks(Context.Context @in)
    {
        foreach (var track in @in.Calculation.Tracks)
        {
            foreach (var block in track.Blocks)
            {
                DefragmentIncrementsInBlock(@in.Calculation.Increments.ForProgress, block.ForProgressIncrements);
                DefragmentIncrementsInBlock(@in.Calculation.Increments.ForReward, block.ForRewardIncrements);
            }
        }
    }

    private static void DefragmentIncrementsInBlock
        (ListWithDeclined<TrackIncrementDef>       globalIncrements,
         IList<TrackIncrementDef>                  blockIncrements)
    {
        // Declined increments are left out of grouping and stay in the block untouched. Except
        // also drops duplicate entries before grouping by Group.
        var incrementGroups = blockIncrements.Except(globalIncrements.Declined.Select(d => d.Element))
                                             .GroupBy(i => i.Group)
                                             .ToImmutableArray();

        // Equal counts mean no duplicates, no declined entries and one increment per group, so
        // there is nothing to merge. Otherwise, single-increment groups are skipped below.
        if (incrementGroups.Count() == blockIncrements.Count) return;

        foreach (var incrementGroup in incrementGroups)
        {
            if (incrementGroup.Count() == 1) continue;

            // Example: a block holds a (group g1, value 5), b (g1, 3) and c (g2, 2). The two
            // groups differ from three entries, so a and b merge into one g1 increment of value 8
            // with the distinct union of their source units, while c is left as it is.
            var increment = new TrackIncrementDef
            {
                Group = incrementGroup.Key,

                SourceUnits = incrementGroup.SelectMany(x => x.SourceUnits)
                                            .Distinct()
                                            .ToArray(),

                Value = incrementGroup.Sum(i => i.Value)
            };

            foreach (var incremental in incrementGroup)
            {
                // The originals are removed from both lists, and the merged increment is appended
                // at the end of each, so the order within each list changes.
                blockIncrements.Remove(incremental);
                globalIncrements.Remove(incremental);
            }

            blockIncrements.Add(increment);
            globalIncrements.Add(increment);
        }
    }

    /// <summary>
    /// Keeps the first 2000 increments in enumeration order and declines the rest with the reason
    /// "tooManyIncrements". For example, 2150 increments leave the last 150 declined. The overflow
    /// is copied to an array first because Decline changes the list being enumerated.
    /// </summary>
    private static void DeclineOverheadIncrements(ListWithDeclined<TrackIncrementDef> increments)
    {
        foreach (var increment in increments.Skip(2000).ToArray())
        {
            increments.Decline(increment, "tooManyIncrements");
        }
    }
}
