using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Defs.OutputProcessors.GroupCampaignRestrictions;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Shims.Campaigns;
using Platform.Campaigns.Shims.Tracks;

namespace Platform.Campaigns.Processing.OutputProcessing.GroupCampaignRestrictions;

/// <summary>
/// Limits a measure of the customer's tracks over all child campaigns of a group campaign: the
/// stored tracks, what the earlier campaigns of this receipt kept and this calculation together.
/// </summary>
public abstract class GroupCampaignRestrictionProcessor<TDefFactory>
    : OutputProcessor<GroupCampaignRestrictionDef, TDefFactory>
    where TDefFactory : DefFactory<GroupCampaignRestrictionDef>, new()
{
    private readonly ICampaignRetriever _campaignRetriever;
    private readonly ITracksRetriever _tracksRetriever;

    protected GroupCampaignRestrictionProcessor(ICampaignRetriever campaignRetriever, ITracksRetriever tracksRetriever)
    {
        _campaignRetriever = campaignRetriever;
        _tracksRetriever = tracksRetriever;
    }

    protected abstract string DeclineReason { get; }

    protected abstract long Measure(IEnumerable<TrackDef> tracks);

    public override async Task ProcessAsync(Context.Context @in, CancellationToken ct = default)
    {
        var stored = await new GetAllCustomerTracks(@in, _campaignRetriever, _tracksRetriever)
            .Get(Def.GroupCampaignId, @in.Customer.CustomerId, ct);

        var progress = @in.ReceiptBag.GetOrDefault<ContextGroupCampaignsProgress>(nameof(ContextGroupCampaignsProgress));
        if (progress is null)
        {
            progress = new ContextGroupCampaignsProgress();
            @in.ReceiptBag.AddOrUpdate(nameof(ContextGroupCampaignsProgress), progress);
        }

        var groupCode = Def.GroupCampaignId.ToString();
        var property = GetType().Name;
        var kept = progress.GetGroupProgress(@in.Campaign.Code, property);
        var otherCampaigns = progress.GetGroupProgress(groupCode, property) - kept;

        // The active track is stored already and is a part of this calculation too.
        var storedMeasure = Measure(stored) - (@in.ActiveTrack is { } active ? Measure([active]) : 0);

        if (storedMeasure + otherCampaigns + Measure(@in.Calculation.Tracks) > Def.Maximum)
        {
            new DeclineAllTracks(@in, DeclineReason).Decline();
        }

        // Each pass replaces what this campaign added to the group's running total.
        var change = Measure(@in.Calculation.Tracks) - kept;
        progress.UpdateGroupProgress(@in.Campaign.Code, property, change);
        progress.UpdateGroupProgress(groupCode, property, change);
    }
}

public class MaxRewardProcessor(ICampaignRetriever campaignRetriever, ITracksRetriever tracksRetriever)
    : GroupCampaignRestrictionProcessor<MaxRewardDefFactory>(campaignRetriever, tracksRetriever)
{
    protected override string DeclineReason => "groupCampaignMaxRewardReached";

    protected override long Measure(IEnumerable<TrackDef> tracks) => tracks.SumCashback();
}

public class MaxNumberOfParticipationsProcessor(ICampaignRetriever campaignRetriever, ITracksRetriever tracksRetriever)
    : GroupCampaignRestrictionProcessor<MaxNumberOfParticipationsDefFactory>(campaignRetriever, tracksRetriever)
{
    protected override string DeclineReason => "groupCampaignMaxNumberOfParticipationsReached";

    protected override long Measure(IEnumerable<TrackDef> tracks) => tracks.Count();
}
