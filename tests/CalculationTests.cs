/*
 * Checks how extraction objects turn a document into calculation units and how translators turn
 * those units into ladder progress or reward increments. Most tests add campaigns through Harness,
 * process one document and read the increments back with TrackProgress. The last test skips the
 * pipeline and drives ChooseFieldTranslationProcessor over a context it builds by hand. Expected
 * values rest on Harness defaults: one ladder with two stages of goal 100 and an Amount translator
 * on the Progress branch, unless a test passes its own.
 */
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Calculation;
using Platform.Campaigns.Primitives.Documents;
using Platform.Campaigns.Primitives.Documents.Universal;
using Platform.Campaigns.Processing.CalculationGroupsTranslation;
using static Tests.Harness;

namespace Tests;

public class CalculationTests
{
    /// <summary>
    /// A SameAsOtherExtraction object aimed at the Reward branch; paired with a progress
    /// extraction, it lets a test see the same groups reach reward increments.
    /// </summary>
    private static readonly UntypedDef ToReward = Def("SameAsOtherExtraction", new { Branch = PipelineBranchType.Reward });

    /// <summary>
    /// Builds a fresh harness with one campaign that has only the given objects, keeps the default
    /// ladder and translator, and asserts that processing yields exactly one result.
    /// </summary>
    private static async Task<Platform.Campaigns.Primitives.Processing.ProcessorResultElement> RunObjects(
        IDocument document, params UntypedDef[] objects)
    {
        var harness = new Harness();
        harness.Campaign(objects: objects);
        return await harness.ProcessOne(document);
    }

    [Fact]
    public async Task ReceiptExtraction_TakesTheWholeReceipt()
    {
        // Receipt(60, 70) totals 130; the expected 100 then 30 matches the first stage's goal of
        // 100 being filled and the rest counting towards the second stage.
        Assert.Equal([100m, 30m], TrackProgress(await RunObjects(Receipt(60, 70), Def("ReceiptExtraction"))));
    }

    [Fact]
    public async Task UniversalDocumentExtraction_TakesTheWholeDocument()
    {
        var document = new UniversalDocument { Id = Guid.NewGuid(), CreatedAt = Date, Total = 70 };

        Assert.Equal([70m], TrackProgress(await RunObjects(document, Def("UniversalDocumentExtraction"))));
    }

    [Fact]
    public async Task ReceiptItemExtraction_SplitsQuantitiesAndMatchesFacetGroups()
    {
        // Milk's class lists dairy in its parent chain, so filters on the dairy id reach milk
        // without naming its own class id; tea has no class at all.
        var dairy = Guid.NewGuid();
        var milk = new Facet { Id = Guid.NewGuid(), BrandName = "Cow", TagNames = ["fresh"], Class = new() { Id = Guid.NewGuid(), ParentIdsChain = [dairy] } };
        var tea = new Facet { Id = Guid.NewGuid(), BrandName = "Leaf", TagNames = ["dry"] };
        // Milk has sum 40 and quantity 2, and tea has sum 30 and quantity 1, so an extraction
        // taking both yields units of 20, 20 and 30, as the all campaign shows.
        var receipt = Receipt([Item(40, 1, 2, milk), Item(30, 2, 1, tea)]);
        var harness = new Harness();
        harness.Campaign("all");
        harness.Campaign("class", objects: [Items(facetGroups: new { IsAccountable = true, IncludeClassIds = new[] { dairy } })]);
        harness.Campaign("noclass", objects: [Items(facetGroups: new { IsAccountable = true, ExcludeClassIds = new[] { dairy } })]);
        harness.Campaign("nofacet", objects: [Items(facetGroups: new { IsAccountable = true, ExcludedFacetIds = new[] { tea.Id } })]);
        harness.Campaign("brand", objects: [Items(facetGroups: new { IsAccountable = true, CriteriaGroups = new[] { new { BrandNames = new[] { "Leaf" }, BrandMode = "Include" } } })]);
        harness.Campaign("nobrand", objects: [Items(facetGroups: new { IsAccountable = true, CriteriaGroups = new[] { new { BrandNames = new[] { "Leaf" }, BrandMode = "Exclude" } } })]);
        harness.Campaign("tags", objects: [Items(facetGroups: new { IsAccountable = true, CriteriaGroups = new[] { new { IncludeTags = new[] { "fresh" }, ExcludeTags = new[] { "dry" } } } })]);
        harness.Campaign("pair", objects: [Items(facetGroups: [new { IsAccountable = true, IncludeClassIds = new[] { dairy } }, new { IsAccountable = false }])]);

        // All eight campaigns see the same receipt in one run, and results are keyed by campaign
        // code so that each filter can be checked on its own.
        var results = (await harness.Process(receipt)).ToDictionary(r => r.Campaign.Code, TrackProgress);

        Assert.Equal([20m, 20m, 30m], results["all"]);
        Assert.Equal([20m, 20m], results["class"]);
        Assert.Equal([30m], results["noclass"]);
        Assert.Equal([20m, 20m], results["nofacet"]);
        // Leaf is tea's brand, so Include keeps the 30 and Exclude keeps both milk units.
        Assert.Equal([30m], results["brand"]);
        Assert.Equal([20m, 20m], results["nobrand"]);
        Assert.Equal([20m, 20m], results["tags"]);
        // A group takes one item per facet group; the second milk fills the unaccountable slot.
        Assert.Equal([20m], results["pair"]);
    }

    [Fact]
    public async Task ReceiptItemExtraction_TakesForcedItemsWhateverTheFacet()
    {
        // The last constructor argument, which Item always leaves null, lists "forced", the same
        // value the extraction below gets as its CampaignCode.
        var forced = new Platform.Campaigns.Primitives.Documents.RussianFnsReceipt.Items.ReceiptDocumentItem(
            "gift", 1, 1, 50, 50, null, null, null, null, ["forced"]);
        var receipt = Receipt([forced, Item(30, 2)]);

        // The facet group includes only a fresh class id that no item carries, so any progress
        // here comes from the forced item; the plain item of 30 is expected to be dropped.
        var result = await RunObjects(receipt, Items(code: "forced", facetGroups: new { IsAccountable = true, IncludeClassIds = new[] { Guid.NewGuid() } }));

        Assert.Equal([50m], TrackProgress(result));
    }

    [Fact]
    public async Task UniversalDocumentItemExtraction_ExcludesClasses()
    {
        var excluded = Guid.NewGuid();
        // Tea carries the excluded class; cake has no facet and is still expected to count.
        var document = new UniversalDocument
        {
            Id = Guid.NewGuid(), CreatedAt = Date,
            Items = [new("tea", 1, 1, 30, 30, new Facet { Class = new() { Id = excluded } }, null), new("cake", 2, 1, 40, 40, null, null)]
        };

        var result = await RunObjects(document, Def("UniversalDocumentItemExtraction", new { FacetGroups = new[] { new { IsAccountable = true, ExcludeClassIds = new[] { excluded } } } }));

        Assert.Equal([40m], TrackProgress(result));
    }

    [Fact]
    public async Task SameAsOther_CopiesTheGroupsIntoAnotherBranch()
    {
        var harness = new Harness();
        // Translators are set for both branches, so the groups that ToReward copies into the
        // Reward branch can become reward increments.
        harness.Campaign(objects: [Items(), ToReward], translators: [Translate(), Translate(PipelineBranchType.Reward)]);

        // Each Assert.Single checks one level: one result, one changed track and one block.
        var block = Assert.Single(Assert.Single((await harness.ProcessOne(Receipt(60))).ChangedTracks).Blocks);

        Assert.Equal([60m], block.ForRewardIncrements.Select(i => i.Value));
    }

    [Fact]
    public async Task ChooseField_TranslatesQuantityOnlyForItsLadderAndBranch()
    {
        var harness = new Harness();
        harness.Campaign("quantity", translators: [Translate(field: "Quantity")]);
        harness.Campaign("otherLadder", translators: [Def("ChooseFieldTranslator", new { OnlyForLadderCode = "other", Field = "Amount" })]);
        harness.Campaign("otherBranch", translators: [Translate(PipelineBranchType.Reward)]);

        var results = (await harness.Process(Receipt([Item(60, quantity: 3)]))).ToDictionary(r => r.Campaign.Code);

        Assert.Equal([1m, 1m, 1m], TrackProgress(results["quantity"]));
        // This translator serves only ladder code other, while the campaign's only ladder is main,
        // so no track changes.
        Assert.Empty(results["otherLadder"].ChangedTracks);
        // Units are extracted on the Progress branch but the only translator is on Reward, so
        // nothing reaches a track.
        Assert.Empty(results["otherBranch"].ChangedTracks);
    }

    [Fact]
    public void ChooseField_ASkipGroupGivesOneProgressOrOneRewardIncrementPerAccountableUnit()
    {
        var context = new Platform.Campaigns.Processing.Context.Context(
            new Platform.Campaigns.Processing.Context.Context(Receipt(1), new PublisherWithCustomer(PublisherId, CustomerId)), new Harness().Campaign());
        // Units a and b are accountable, with second arguments 30 and 40; c is not accountable.
        // The same array backs both groups.
        var units = new[] { new CalculationUnit(2, 30, true, Def("a")), new CalculationUnit(3, 40, true, Def("b")), new CalculationUnit(1, 50, false, Def("c")) };
        context.Calculation.Groups.Add(new CalculationUnitGroup(units, PipelineBranchType.Progress, CalculationUnitGroupType.Skip));
        context.Calculation.Groups.Add(new CalculationUnitGroup(units, PipelineBranchType.Reward, CalculationUnitGroupType.Skip));

        foreach (var branch in new[] { PipelineBranchType.Progress, PipelineBranchType.Reward })
        {
            // A new translator for each branch, because each one is configured for the single
            // branch its def names.
            var translator = new ChooseFieldTranslationProcessor();
            Assert.True(translator.TryConfigure(Translate(branch)));
            translator.Process(context);
        }

        // The whole Skip group on the Progress branch gives a single increment of 1.
        Assert.Equal([1m], context.Calculation.Increments.ForProgress.Select(i => i.Value));
        // On the Reward branch each accountable unit gives its own amount, 30 and 40, and c's 50
        // is left out.
        Assert.Equal([30m, 40m], context.Calculation.Increments.ForReward.Select(i => i.Value));
    }
}
