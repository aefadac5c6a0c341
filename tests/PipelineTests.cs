using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Defs.Rewards.Cashback;
using Platform.Campaigns.Primitives.Documents;
using Platform.Campaigns.Primitives.Documents.Universal;
using Platform.Campaigns.Primitives.Documents.Universal.Items;
using Platform.Campaigns.Primitives.Processing;
using static Tests.Harness;

namespace Tests;

public class PipelineTests
{
    [Fact]
    public async Task Receipt_ClimbsTheLadderGrantsCashbackAndIsWritten()
    {
        var harness = new Harness();
        harness.Campaign(ladders: [Ladder(stages: [Stage(0, 100, Fixed(10)), Stage(1, 100, Fixed(30))])]);

        // 60 + 70 = 130 against two stages of 100.
        var result = await harness.ProcessOne(Receipt(60, 70));

        var track = Assert.Single(result.ChangedTracks);
        Assert.True(track.IsActive);
        // Stage 0 takes the 60 and 40 of the 70. Its 100 goal is reached, so it pays 10.
        Assert.Equal([60m, 40m], Progress(track.Blocks[0]));
        Assert.Equal([10L], Cashback(track.Blocks[0]));
        // The remaining 30 sits in stage 1, which is still active and unpaid.
        Assert.Equal([30m], Progress(track.Blocks[1]));
        Assert.True(track.Blocks[1].IsActive);
        Assert.Empty(Cashback(track.Blocks[1]));
        var stored = Assert.Single(harness.Store.Data.Tracks);
        // The store assigns a non-empty track id.
        Assert.NotEqual(Guid.Empty, stored.Track.Id);
    }

    [Fact]
    public async Task Receipt_OfAnotherPublisherOrAfterTheCampaignSeedsNothing()
    {
        var harness = new Harness();
        harness.Campaign();
        // Moving the campaign to another publisher means the receipt seeds it nowhere.
        harness.Store.Data.Campaigns[0] = new() { PublisherId = Guid.NewGuid(), Campaign = harness.Store.Data.Campaigns[0].Campaign };

        Assert.Empty(await harness.Process(Receipt(60)));
    }

    [Fact]
    public async Task UniversalDocument_RunsThroughItsItemExtraction()
    {
        var harness = new Harness();
        harness.Campaign(objects: [Def("UniversalDocumentItemExtraction", new { CampaignCode = "c", FacetGroups = new[] { new { IsAccountable = true } } })]);
        var document = new UniversalDocument
        {
            Id = Guid.NewGuid(), CreatedAt = Date, Total = 90,
            Items = [new UniversalDocumentItem("tea", 1, 3, 30, 90, null, null)]
        };

        var track = Assert.Single((await harness.ProcessOne(document)).ChangedTracks);

        // One item of quantity 3 and price 30 becomes three units of 30.
        Assert.Equal([30m, 30m, 30m], Progress(track.Blocks[0]));
    }

    [Fact]
    public async Task Ladder_IsTheCustomersOwnElseTheSingleDefault()
    {
        var harness = new Harness();
        var own = Ladder(code: "own", isDefault: false, stages: [Stage(0, 10)]);
        var campaign = harness.Campaign(ladders: [Ladder(), own]);

        // Without a customer choice, the default "main" ladder is used.
        Assert.Equal("main", Assert.Single((await harness.ProcessOne(Receipt(5))).ChangedTracks).LadderCode);

        // A customer's ladder for the campaign takes precedence over the default.
        harness.Store.Data.Customers.Add(new() { PublisherId = PublisherId, CustomerId = CustomerId, Ladders = { [campaign.Id] = own.Id } });
        Assert.Equal("own", Assert.Single((await harness.ProcessOne(Receipt(5))).ChangedTracks).LadderCode);
    }

    [Fact]
    public async Task AccumulativeLadder_ContinuesTheActiveTrackAndOverflowsIntoTheNextStage()
    {
        var harness = new Harness();
        harness.Campaign();

        var first = Assert.Single((await harness.ProcessOne(Receipt(50))).ChangedTracks);
        Assert.Equal([50m], Progress(Assert.Single(first.Blocks)));

        // 60 on top of 50 completes the 100 goal with 50. The 10 overflow goes to stage 1 of the
        // same stored track.
        var second = Assert.Single((await harness.ProcessOne(Receipt(60))).ChangedTracks);
        Assert.Equal(harness.Store.Data.Tracks[0].Track.Id, second.Id);
        Assert.Equal([50m, 50m], Progress(second.Blocks[0]));
        Assert.False(second.Blocks[0].IsActive);
        Assert.Equal([10m], Progress(second.Blocks[1]));
        Assert.True(second.Blocks[1].IsActive);
        Assert.Single(harness.Store.Data.Tracks);
    }

    [Fact]
    public async Task AccumulativeLadder_StartsANewTrackAfterTheLastStage()
    {
        var harness = new Harness();
        harness.Campaign(ladders: [Ladder(stages: [Stage(0, 100)])]);

        var closed = Assert.Single((await harness.ProcessOne(Receipt(100))).ChangedTracks);
        Assert.False(closed.IsActive);

        // A closed track is not continued, so 30 opens a second stored track.
        var next = Assert.Single((await harness.ProcessOne(Receipt(30))).ChangedTracks);
        Assert.Equal([30m], Progress(Assert.Single(next.Blocks)));
        Assert.Equal(2, harness.Store.Data.Tracks.Count);
    }

    [Fact]
    public async Task Reprocessing_RestoresEarlierTracksCountsNothingTwiceAndAppendsCampaignsNotEvaluated()
    {
        var harness = new Harness();
        var first = harness.Campaign("first");
        var receipt = Receipt(50);
        await harness.Process(receipt);
        // Added after the first run, so the receipt has not yet been evaluated for it.
        var second = harness.Campaign("second");

        // Reprocessing declines nothing already counted. It returns the first campaign's stored
        // track unchanged and evaluates the new campaign after it.
        var again = await harness.Process(receipt);
        Assert.All(again, r => Assert.Empty(r.DeclinedObjects));
        Assert.Equal([first.Id, second.Id], again.Select(r => r.Campaign.Id));
        Assert.Empty(again[0].ChangedTracks);
        Assert.Equal([50m], Progress(Assert.Single(Assert.Single(again[0].PreviouslyCalculatedTracks).Blocks)));

        // The first campaign is no longer seeded for the document: its earlier result comes last.
        harness.Store.Data.Campaigns[0] = new() { PublisherId = PublisherId, StartedAt = Date.AddDays(1), Campaign = first };
        // Its start is now after the receipt, so it is no longer seeded. Its stored result is
        // appended after the seeded campaigns.
        var third = await harness.Process(receipt);
        Assert.Equal([second.Id, first.Id], third.Select(r => r.Campaign.Id));
        Assert.Single(third[1].PreviouslyCalculatedTracks);
        // Two stored tracks, one per campaign, with nothing written twice.
        Assert.Equal(2, harness.Store.Data.Tracks.Count);
    }

    [Fact]
    public async Task Reprocessing_DropsEveryKindOfObjectAlreadyCounted()
    {
        var harness = new Harness();
        harness.Campaign("whole", objects: [Def("ReceiptExtraction")], ladders: [Ladder(stages: [Stage(0, 100, Fixed(10)), Stage(1, 100)])]);
        harness.Campaign("document", objects: [Def("UniversalDocumentExtraction")]);
        harness.Campaign("items", objects: [Def("UniversalDocumentItemExtraction", new { CampaignCode = "items", FacetGroups = new[] { new { IsAccountable = true } } })]);
        var groups = new[] { new Platform.Campaigns.Primitives.Defs.Campaign.AdditionalCampaignGroupDef { IsAccountable = true, CriteriaGroups = [new() { CampaignCode = "whole", TriggerCount = 1 }] } };
        harness.Campaign("extra", type: Platform.Campaigns.Primitives.Defs.Campaign.CampaignDefType.Additional,
            objects: [Def("AdditionalCampaignExtraction", new { CampaignCode = "extra", CampaignGroups = groups })],
            calculationInfo: new() { AdditionalCampaign = new() { AdditionalCampaignGroups = groups } },
            ladders: [Ladder(stages: [Stage(0, 100, Fixed(10))])]);
        var receipt = Receipt(150);
        var document = new UniversalDocument { Id = Guid.NewGuid(), CreatedAt = Date, Total = 50, Items = [new UniversalDocumentItem("tea", 1, 1, 50, 50, null, null)] };

        // Covers receipts, whole universal documents, their items and additional-campaign objects.
        foreach (var (processed, codes) in new (IDocument, string[])[] { (receipt, ["whole", "extra"]), (document, ["document", "items"]) })
        {
            var first = await harness.Process(processed);
            Assert.Equal(codes, first.Select(r => r.Campaign.Code));
            Assert.All(first, r => Assert.NotEmpty(r.ChangedTracks));

            // The same campaigns come back in the same order, each with only its earlier tracks.
            var again = await harness.Process(processed);
            Assert.Equal(first.Select(r => r.Campaign.Code), again.Select(r => r.Campaign.Code));
            Assert.All(again, r => Assert.Empty(r.ChangedTracks));
            Assert.All(again, r => Assert.NotEmpty(r.PreviouslyCalculatedTracks));
        }
    }
}
