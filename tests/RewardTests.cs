using Platform.Campaigns.Primitives;
using static Tests.Harness;

namespace Tests;

public class RewardTests
{
    private static readonly UntypedDef[] ProgressAndReward =
        [Items(), Def("SameAsOtherExtraction", new { Branch = PipelineBranchType.Reward })];

    private static readonly UntypedDef[] BothTranslated = [Translate(), Translate(PipelineBranchType.Reward)];

    [Fact]
    public async Task BacktrackingFixedCashback_TopsTheTrackUpToEachStagesAmount()
    {
        var harness = new Harness();
        harness.Campaign(ladders: [Ladder(stages: [Stage(0, 100, Fixed(10)), Stage(1, 100, Fixed(30))])]);

        var track = Assert.Single((await harness.ProcessOne(Receipt(200))).ChangedTracks);

        Assert.Equal([10L], Cashback(track.Blocks[0]));
        Assert.Equal([20L], Cashback(track.Blocks[1]));

        // Cashback paid earlier on a block of another spec counts toward the fixed total.
        var mixed = new Harness();
        mixed.Campaign(objects: ProgressAndReward, translators: BothTranslated,
            ladders: [Ladder(stages: [Stage(0, 1000, Def("BacktrackingPercentCashback", new { Percent = 0.05m, Currency = "RUB" })), Stage(1, 1000, Fixed(80))])]);
        await mixed.ProcessOne(Receipt(1000));
        var topped = Assert.Single((await mixed.ProcessOne(Receipt(1000))).ChangedTracks);
        Assert.Equal([50L], Cashback(topped.Blocks[0]));
        Assert.Equal([30L], Cashback(topped.Blocks[1]));
    }

    [Fact]
    public async Task BacktrackingPercentCashback_GrantsThePercentOfRewardIncrementsLessWhatWasGiven()
    {
        var percent = Def("BacktrackingPercentCashback", new { Percent = 0.05m, Currency = "RUB" });
        var harness = new Harness();
        harness.Campaign(objects: ProgressAndReward, translators: BothTranslated,
            ladders: [Ladder(stages: [Stage(0, 1000, percent), Stage(1, 1000, percent)])]);

        var first = Assert.Single((await harness.ProcessOne(Receipt(1000))).ChangedTracks);
        Assert.Equal([50L], Cashback(first.Blocks[0]));

        // The second stage gets 5% of 2000 less the 50 given; the overflow opens a new track.
        var second = await harness.ProcessOne(Receipt(2000));
        Assert.Equal([50L], Cashback(second.ChangedTracks[0].Blocks[0]));
        Assert.Equal([50L], Cashback(second.ChangedTracks[0].Blocks[1]));
        Assert.Equal([50L], Cashback(second.ChangedTracks[1].Blocks[0]));
    }

    [Fact]
    public async Task BacktrackingPercentCashback_CountsTheRewardOfAMultiItemGroupOnce()
    {
        var harness = new Harness();
        harness.Campaign(objects: [Items(facetGroups: [new { IsAccountable = true }, new { IsAccountable = true }]), ProgressAndReward[1]],
            translators: [Translate(field: "Quantity"), Translate(PipelineBranchType.Reward)],
            ladders: [Ladder(stages: [Stage(0, 2, Def("BacktrackingPercentCashback", new { Percent = 0.1m, Currency = "RUB" }))])]);

        var block = Assert.Single(Assert.Single((await harness.ProcessOne(Receipt(300, 900))).ChangedTracks).Blocks);

        Assert.Equal(1200m, block.ForRewardIncrements.Sum(i => i.Value));
        Assert.Equal([120L], Cashback(block));
    }

    [Fact]
    public async Task PercentOfCheapestPositionCashback_GrantsThePercentOfTheCheapestUnit()
    {
        var harness = new Harness();
        harness.Campaign(objects: ProgressAndReward, translators: BothTranslated,
            ladders: [Ladder(stages: [Stage(0, 800, Def("PercentOfCheapestPositionCashback", new { Percent = 0.1m, Currency = "RUB" }))])]);

        var track = Assert.Single((await harness.ProcessOne(Receipt(500, 300))).ChangedTracks);

        Assert.Equal([30L], Cashback(Assert.Single(track.Blocks)));
    }
}
