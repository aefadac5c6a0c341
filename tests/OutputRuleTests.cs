using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.Campaign;
using Platform.Campaigns.Primitives.Defs.Ladders;
using Platform.Campaigns.Primitives.Documents;
using Platform.Campaigns.Primitives.Processing;
using Stubs.InMemory;
using static Tests.Harness;

namespace Tests;

public class OutputRuleTests
{
    /// <summary>
    /// A progress item extraction plus a copy of it on the reward branch, so tracks receive reward
    /// increments.
    /// </summary>
    private static readonly UntypedDef[] ProgressAndReward =
        [Items(), Def("SameAsOtherExtraction", new { Branch = PipelineBranchType.Reward })];

    /// <summary>
    /// A ladder of one stage with a goal of 10 and a cashback of 10: a receipt of 30 gives three tracks.
    /// </summary>
    private static LadderUntypedDef[] Short(string typeName = "AccumulativeLadder") => [Ladder(typeName, stages: [Stage(0, 10, Fixed(10))])];

    /// <summary>
    /// Builds a campaign with one output rule over the short ladder and runs one receipt. The
    /// default 30 gives three tracks of 10.
    /// </summary>
    private static async Task<ProcessorResultElement> RunOutput(UntypedDef output, long sum = 30, Action<Harness>? setup = null)
    {
        var harness = new Harness();
        setup?.Invoke(harness);
        harness.Campaign(outputs: [output], ladders: Short());
        return await harness.ProcessOne(Receipt(sum));
    }

    [Fact]
    public async Task DeclineAllIfDocumentIsUsedForOtherPublisher_DeclinesEveryTrack()
    {
        var receipt = Receipt(30);
        var harness = new Harness();
        harness.Campaign(outputs: [Def("DeclineAllIfDocumentIsUsedForOtherPublisher")], ladders: Short());
        // A stored track of another publisher already references this document.
        harness.Store.Data.Tracks.Add(new StoredTrack { PublisherId = Guid.NewGuid(), DocumentIds = [receipt.Id] });

        var result = await harness.ProcessOne(receipt);

        Assert.Empty(result.ChangedTracks);
        Assert.Equal(["documentIsUsedForOtherPublisher"], Reasons(result));
        // Without that stored track, the same rule keeps all three tracks.
        Assert.Equal(3, (await RunOutput(Def("DeclineAllIfDocumentIsUsedForOtherPublisher"))).ChangedTracks.Count);
    }

    [Fact]
    public async Task SqueezeTracksIntoOne_MovesEverythingIntoTheFirstTrack()
    {
        // The three tracks of 10 become one track. Its single block holds progress 30 and all
        // three cashbacks of 10, and the other two tracks are declined.
        var result = await RunOutput(Def("SqueezeTracksIntoOne"));

        var track = Assert.Single(result.ChangedTracks);
        Assert.Equal([30m], Progress(Assert.Single(track.Blocks)));
        Assert.Equal([10L, 10L, 10L], Cashback(track.Blocks[0]));
        Assert.Equal(2, result.DeclinedTracks.Count);
        Assert.Equal(["trackSqueezedIntoOne"], Reasons(result));
    }

    [Fact]
    public async Task DeclineTracksWithoutRewardIncrements_KeepsOnlyTracksWithRewardIncrements()
    {
        // Without a reward branch, no track gets reward increments, so every track is declined.
        var result = await RunOutput(Def("DeclineTracksWithoutRewardIncrements"));
        Assert.Empty(result.ChangedTracks);
        Assert.Equal(["trackHasNoRewardIncrements"], Reasons(result));

        // With the reward translator, the single track of the default ladder has reward increments
        // and is kept.
        var harness = new Harness();
        harness.Campaign(objects: ProgressAndReward, translators: [Translate(), Translate(PipelineBranchType.Reward)],
            outputs: [Def("DeclineTracksWithoutRewardIncrements")]);
        Assert.Single((await harness.ProcessOne(Receipt(30))).ChangedTracks);
    }

    [Fact]
    public async Task MaxRewardForOneBuyerAddress_CountsTheCashbackWrittenForTheAddress()
    {
        var harness = new Harness();
        harness.Campaign(outputs: [Def("MaxRewardForOneBuyerAddress", new { Maximum = 25 })], ladders: Short());

        // A receipt of 20 makes two tracks with 10 cashback each. That gives 20, within the cap of
        // 25.
        Assert.Equal(2, (await harness.ProcessOne(Receipt([Item(20)], buyerAddress: "a@b"))).ChangedTracks.Count);

        // Another 20 for the same address would reach 40, which is over 25, so both tracks are
        // declined.
        var second = await harness.ProcessOne(Receipt([Item(20)], buyerAddress: "a@b"));
        Assert.Empty(second.ChangedTracks);
        Assert.Equal(["maxRewardForOneBuyerAddressReached"], Reasons(second));

        // The cap is per buyer address, so a new address starts from zero.
        Assert.Equal(2, (await harness.ProcessOne(Receipt([Item(20)], buyerAddress: "c@d"))).ChangedTracks.Count);
    }

    [Fact]
    public async Task MaxRewardForOneBuyerAddress_CountsAContinuedTracksEarlierCashbackOnce()
    {
        var harness = new Harness();
        // Stage 0 pays 50 at a goal of 10, and stage 1 pays 90 at a goal of 100. The cap is 80.
        harness.Campaign(outputs: [Def("MaxRewardForOneBuyerAddress", new { Maximum = 80 })],
            ladders: [Ladder(stages: [Stage(0, 10, Fixed(50)), Stage(1, 100, Fixed(90))])]);
        // 20 fills stage 0 and puts 10 into stage 1, giving cashback 50.
        Assert.Single((await harness.ProcessOne(Receipt([Item(20)], buyerAddress: "a@b"))).ChangedTracks);

        // Continuing the same track adds no cashback. Its earlier 50 is counted once, so 50 is
        // within 80; counted twice it would be 100 and be declined.
        Assert.Single((await harness.ProcessOne(Receipt([Item(20)], buyerAddress: "a@b"))).ChangedTracks);
        // 70 brings stage 1 to 100 and adds 90. 50 plus 90 is 140, which is over 80.
        var over = await harness.ProcessOne(Receipt([Item(70)], buyerAddress: "a@b"));
        Assert.Empty(over.ChangedTracks);
        Assert.Equal(["maxRewardForOneBuyerAddressReached"], Reasons(over));
    }

    [Fact]
    public async Task MaxTracksForOneDocument_DeclinesTheSurplusFromTheFront()
    {
        var result = await RunOutput(Def("MaxTracksForOneDocument", new { Maximum = 1 }));

        Assert.Single(result.ChangedTracks);
        Assert.Equal(2, result.DeclinedTracks.Count);
        Assert.Equal(["maxParticipationTimesForOneDocumentReached"], Reasons(result));
    }

    [Fact]
    public async Task MaxTracks_CountsStoredTracksAndSendsTheNotice()
    {
        var harness = new Harness();
        harness.Campaign(outputs: [Def("MaxTracks", new { Maximum = 2 })], ladders: Short());

        // One track is under the maximum of 2, so no notice is written.
        Assert.Single((await harness.ProcessOne(Receipt(10))).ChangedTracks);
        Assert.Empty(harness.Store.Data.Events);

        // 20 would add two tracks. Only one fits with the stored one, and the limit being reached
        // writes a notice for the customer.
        var second = await harness.ProcessOne(Receipt(20));
        Assert.Single(second.ChangedTracks);
        Assert.Equal(["maxParticipationTimesReached"], Reasons(second));
        var notice = harness.Store.Data.Events.First();
        Assert.Equal(("maxParticipationTimesReached", CustomerId), (notice.Type, notice.CustomerId));
    }

    [Fact]
    public async Task MaxTracksForPeriod_CountsTheTracksWrittenInThePeriod()
    {
        var harness = new Harness();
        // At most two tracks per day.
        harness.Campaign(outputs: [Def("MaxTracksForPeriod", new { Value = 2, Period = new { Value = 1, Units = "Day" } })], ladders: Short());

        Assert.Single((await harness.ProcessOne(Receipt(10))).ChangedTracks);
        // The second receipt's two candidate tracks meet the one already stored that day, so one
        // is declined.
        var sameDay = await harness.ProcessOne(Receipt(20));
        Assert.Single(sameDay.ChangedTracks);
        Assert.Equal(["maxParticipationTimesForPeriodReached"], Reasons(sameDay));

        // The same items a day later start a fresh period, and both tracks are kept.
        var nextDay = Receipt(20);
        Assert.Equal(2, (await harness.ProcessOne(new Platform.Campaigns.Primitives.Documents.RussianFnsReceipt.ReceiptDocument
        {
            Id = nextDay.Id, CreatedAt = Date.AddDays(1), Items = nextDay.Items
        })).ChangedTracks.Count);
    }

    [Fact]
    public async Task MaxTracksForPeriod_CountsTracksWrittenInTheFirstHoursOfTheDay()
    {
        var harness = new Harness();
        harness.Campaign(outputs: [Def("MaxTracksForPeriod", new { Value = 1, Period = new { Value = 1, Units = "Day" } })], ladders: Short());
        // A track written at 01:00 of a day.
        Assert.Single((await harness.ProcessOne(Receipt([Item(10)], createdAt: new DateTime(2026, 5, 1, 1, 0, 0)))).ChangedTracks);

        // After reload, the count must come from stored tracks. The 01:00 track still counts
        // against a 02:00 receipt of the same day.
        harness.Reload();
        var second = await harness.ProcessOne(Receipt([Item(10)], createdAt: new DateTime(2026, 5, 1, 2, 0, 0)));
        Assert.Empty(second.ChangedTracks);
        Assert.Equal(["maxParticipationTimesForPeriodReached"], Reasons(second));
    }

    [Fact]
    public async Task Arbitrage_DeclinesObjectsAnotherCustomerClaimed()
    {
        var harness = new Harness();
        harness.Campaign(outputs: [Def("Arbitrage")], ladders: Short());
        var receipt = Receipt(10);

        // The same customer reprocessing the receipt gets its earlier track back rather than a
        // declined one.
        Assert.Single((await harness.ProcessOne(receipt)).ChangedTracks);
        Assert.Single((await harness.ProcessOne(receipt)).PreviouslyCalculatedTracks);

        // A second customer presenting the same receipt is declined.
        var other = await harness.ProcessOne(receipt, "customer-2");
        Assert.Empty(other.ChangedTracks);
        Assert.Equal(["arbitrage"], Reasons(other));
    }

    [Fact]
    public async Task MultiplyCashback_ScalesTheCashbackOfMatchingSpecs()
    {
        // Ratio 2 turns the cashback of 10 into 20. When the spec type names list only "Other",
        // the matching spec is absent and 10 stays.
        var doubled = await RunOutput(Def("MultiplyCashback", new { Ratio = 2 }), 10);
        var other = await RunOutput(Def("MultiplyCashback", new { Ratio = 2, RewardSpecTypeNames = new[] { "Other" } }), 10);

        Assert.Equal([20L], Cashback(doubled.ChangedTracks[0].Blocks[0]));
        Assert.Equal([10L], Cashback(other.ChangedTracks[0].Blocks[0]));
    }

    [Fact]
    public async Task MultiplyCashback_LeavesTheRewardsAContinuedTrackHeld()
    {
        var harness = new Harness();
        // Stage 0 pays 100 at a goal of 1000. Stage 1 has no reward.
        harness.Campaign(outputs: [Def("MultiplyCashback", new { Ratio = 1.5m })],
            ladders: [Ladder(stages: [Stage(0, 1000, Fixed(100)), Stage(1, 2000)])]);
        // 1500 completes stage 0, and 100 × 1.5 gives 150.
        var first = Assert.Single((await harness.ProcessOne(Receipt(1500))).ChangedTracks);
        Assert.Equal([150L], Cashback(first.Blocks[0]));

        // Continuing the track keeps the 150 it already holds instead of multiplying it again to
        // 225.
        var track = Assert.Single((await harness.ProcessOne(Receipt(200))).ChangedTracks);
        Assert.Equal([150L], Cashback(track.Blocks[0]));
    }

    [Theory]
    [InlineData(25, 10, 30, 10, 15)]
    // A negative top-up is left as it is.
    [InlineData(1000, 300, 100, 300, -200)]
    public async Task MaxTrackCashbackReward_CapsEachTracksCashbackInStageOrderAndLeavesANegativeTopUp(
        long maximum, long firstStage, long secondStage, long firstCashback, long secondCashback)
    {
        var harness = new Harness();
        // Stages are capped in order. With a maximum of 25, the first stage's 10 fits and the
        // second stage's 30 is cut to 15.
        harness.Campaign(outputs: [Def("MaxTrackCashbackReward", new { Maximum = maximum })],
            ladders: [Ladder(stages: [Stage(0, 100, Fixed(firstStage)), Stage(1, 100, Fixed(secondStage))])]);

        var track = Assert.Single((await harness.ProcessOne(Receipt(200))).ChangedTracks);

        Assert.Equal([firstCashback], Cashback(track.Blocks[0]));
        Assert.Equal([secondCashback], Cashback(track.Blocks[1]));
    }

    [Fact]
    public async Task Accept_IsRefusedWhenNotAutomaticAndRecordedWhenItIs()
    {
        // Without automatic acceptance the campaign is declined as a whole.
        var refused = await RunOutput(Def("Accept", new { IsAutomaticallyAcceptable = false }), 10);
        Assert.Empty(refused.ChangedTracks);
        Assert.Equal(["campaignWasNotAccepted"], refused.DeclineReasons);

        var harness = new Harness();
        var campaign = harness.Campaign(outputs: [Def("Accept", new { IsAutomaticallyAcceptable = true })], ladders: Short());
        Assert.Single((await harness.ProcessOne(Receipt(10))).ChangedTracks);
        // Automatic acceptance is stored on the customer under the campaign id.
        Assert.True(harness.Store.Data.Customers.Single().Accepts.ContainsKey(campaign.Id));
    }

    [Theory]
    [InlineData("MaxReward", 15, "groupCampaignMaxRewardReached")]
    [InlineData("MaxNumberOfParticipations", 1, "groupCampaignMaxNumberOfParticipationsReached")]
    public async Task GroupCampaignLimit_CountsTheChildCampaignsOfOneReceiptAndStoredTracks(string rule, long maximum, string reason)
    {
        // Two campaigns share one group limit and each sees the same receipt of 10.
        var group = Guid.NewGuid();
        var harness = new Harness();
        var limit = Def(rule, new { GroupCampaignId = group, Maximum = maximum });
        harness.Campaign("first", outputs: [limit], ladders: Short(), groupCampaignId: group);
        harness.Campaign("second", outputs: [limit], ladders: Short(), groupCampaignId: group);

        // The first campaign's track uses up the group limit: its cashback of 10 plus another 10
        // is over 15, and a second participation is over 1. The second campaign is therefore
        // declined.
        var results = await harness.Process(Receipt(10));
        Assert.Single(results[0].ChangedTracks);
        Assert.Empty(results[1].ChangedTracks);
        Assert.Equal([reason], Reasons(results[1]));

        // Stored tracks count toward the group, so later receipts are declined in both campaigns.
        var later = await harness.Process(Receipt(10));
        Assert.All(later, r => Assert.Empty(r.ChangedTracks));
    }

    [Fact]
    public async Task GroupCampaignLimit_CountsOnlyWhatACampaignFinallyKeeps()
    {
        var group = Guid.NewGuid();
        var harness = new Harness();
        var (a, b) = (Guid.NewGuid(), Guid.NewGuid());
        Facet Of(Guid classId) => new() { Class = new FacetClass { Id = classId } };
        foreach (var (code, classId) in new[] { ("g-a", a), ("g-b", b) })
            harness.Campaign(code, objects: [Items(code: code, facetGroups: new { IsAccountable = true, IncludeClassIds = new[] { classId } })],
                outputs: [Def("MaxReward", new { GroupCampaignId = group, Maximum = 350 }), Def("MaxNumberOfParticipations", new { GroupCampaignId = group, Maximum = 2 })],
                ladders: [Ladder(stages: [Stage(0, 500, Fixed(100))])], groupCampaignId: group);
        // g-a takes one track with cashback 100.
        await harness.Process(Receipt([Item(500, facet: Of(a))]));

        // Three items of 500: two of class a for g-a and one of class b for g-b.
        var results = await harness.Process(Receipt([Item(500, 1, facet: Of(a)), Item(500, 2, facet: Of(a)), Item(500, 3, facet: Of(b))]));

        // g-a's two new tracks would bring participations to three, which is over 2.
        Assert.Equal(["groupCampaignMaxNumberOfParticipationsReached"], Reasons(results[0]));
        // g-b still gets its track with cashback 100, because g-a's declined tracks are not
        // counted against the group.
        Assert.Equal([100L], Cashback(Assert.Single(results[1].ChangedTracks).Blocks[0]));
    }

    [Fact]
    public async Task InstantLadder_ClosesTracksAtOnceAndDeclinesTracksWithoutRewards()
    {
        var harness = new Harness();
        // Stage 0 (goal 50) has no reward. Stage 1 (goal 50) pays 5.
        harness.Campaign(objects: ProgressAndReward, translators: [Translate(), Translate(PipelineBranchType.Reward)],
            ladders: [Ladder("InstantLadder", stages: [Stage(0, 50), Stage(1, 50, Fixed(5))])]);

        // 120 fills both stages (100) and leaves 20 for a further track.
        var result = await harness.ProcessOne(Receipt(120));

        var track = Assert.Single(result.ChangedTracks);
        // An instant ladder closes the track and every block at once.
        Assert.False(track.IsActive);
        Assert.All(track.Blocks, b => Assert.False(b.IsActive));
        Assert.Empty(track.Blocks[0].ForRewardIncrements);
        // Stage 1 carries all 120 of the reward branch's increments.
        Assert.Equal(120m, Math.Round(track.Blocks[1].ForRewardIncrements.Sum(i => i.Value), 2));
        Assert.Equal([5L], Cashback(track.Blocks[1]));
        // The leftover 20 would start a track without rewards, which is declined.
        Assert.Equal(["hasNoRewardsForInstantLadder"], Reasons(result));
        // No active track remains stored for the customer.
        Assert.Null(await harness.Store.GetActiveForCustomerAndCampaign(harness.Store.Data.Campaigns[0].Campaign.Id, "main", PublisherId, CustomerId, default));
    }

    [Fact]
    public async Task AdditionalCampaign_IsSeededAfterTheCampaignsItReferencesAndFedByTheirCashback()
    {
        var harness = new Harness();
        void Additional(string code, params string[] references)
        {
            var groups = new[] { new AdditionalCampaignGroupDef { IsAccountable = true, CriteriaGroups = references.Select(r => new AdditionalCampaignCriteriaGroupDef { CampaignCode = r, TriggerCount = 1 }).ToArray() } };
            harness.Campaign(code, type: CampaignDefType.Additional,
                objects: [Def("AdditionalCampaignExtraction", new { CampaignCode = code, CampaignGroups = groups })], ladders: Short(),
                calculationInfo: new() { AdditionalCampaign = new() { AdditionalCampaignGroups = groups } });
        }
        // "a" is met first and lists "extra", which "c" lists too.
        Additional("a", "extra", "c");
        Additional("c", "extra");
        Additional("extra", "owner");
        harness.Campaign("owner", ladders: Short());

        // Each additional campaign is evaluated after every campaign it references, whatever the
        // order of definition.
        var results = await harness.Process(Receipt(20));

        Assert.Equal(["owner", "extra", "c", "a"], results.Select(r => r.Campaign.Code));
        // The owner's two tracks of the 20 receipt each pay 10, and those cashbacks become extra's
        // progress.
        Assert.Equal([10m, 10m], TrackProgress(results[1]));
    }

    [Fact]
    public async Task Guards_DeclineACampaignOfTooManyGroupsAndIncrementsPastTheLimit()
    {
        var groups = new Harness();
        groups.Campaign();
        // A receipt split into 1001 unit groups is over the object limit.
        Assert.Equal(["tooManyCampaignObjects"], (await groups.ProcessOne(Receipt([Item(1001, quantity: 1001)]))).DeclineReasons);

        var increments = new Harness();
        // Three translators over 1000 units would make 3000 increments.
        increments.Campaign(translators: [Translate(), Translate(), Translate()], ladders: [Ladder(stages: [Stage(0, 1_000_000)])]);
        var result = await increments.ProcessOne(Receipt([Item(1000, quantity: 1000)]));
        // Only 2000 are kept, and the surplus is declined.
        Assert.Equal(2000m, TrackProgress(result).Sum());
        Assert.Equal(["tooManyIncrements"], Reasons(result));
    }
}
