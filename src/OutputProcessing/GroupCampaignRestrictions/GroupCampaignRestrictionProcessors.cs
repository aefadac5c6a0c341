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

    /// <summary>
    /// The measure of each group rule, by the rule's class name.
    /// </summary>
    private static readonly Dictionary<string, Func<IEnumerable<TrackDef>, long>> Measures = new()
    {
        [nameof(MaxRewardProcessor)] = tracks => tracks.SumCashback(),
        [nameof(MaxNumberOfParticipationsProcessor)] = tracks => tracks.Count()
    };

    protected abstract string DeclineReason { get; }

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
        var campaignKey = $"{@in.Campaign.Code}/{groupCode}";
        var property = GetType().Name;
        var measure = Measures[property];

        // The active track is stored already and is a part of this calculation too, so the
        // campaign adds only what it holds beyond the active track as it was loaded.
        var active = @in.ActiveTrack is { } track ? new[] { track } : [];
        long Added(Func<IEnumerable<TrackDef>, long> of) => of(@in.Calculation.Tracks) - of(active);

        var otherCampaigns = progress.GetGroupProgress(groupCode, property) - progress.GetGroupProgress(campaignKey, property);
        if (measure(stored) + otherCampaigns + Added(measure) > Def.Maximum)
        {
            new DeclineAllTracks(@in, DeclineReason).Decline();
        }

        // What the campaign keeps after this rule replaces what it added to the group's running
        // totals before, for every measure, so that a later rule's declines are taken back too.
        foreach (var (name, of) in Measures)
        {
            var change = Added(of) - progress.GetGroupProgress(campaignKey, name);
            progress.UpdateGroupProgress(campaignKey, name, change);
            progress.UpdateGroupProgress(groupCode, name, change);
        }
    }
}

public class MaxRewardProcessor(ICampaignRetriever campaignRetriever, ITracksRetriever tracksRetriever)
    : GroupCampaignRestrictionProcessor<MaxRewardDefFactory>(campaignRetriever, tracksRetriever)
{
    protected override string DeclineReason => "groupCampaignMaxRewardReached";
}

public class MaxNumberOfParticipationsProcessor(ICampaignRetriever campaignRetriever, ITracksRetriever tracksRetriever)
    : GroupCampaignRestrictionProcessor<MaxNumberOfParticipationsDefFactory>(campaignRetriever, tracksRetriever)
{
    protected override string DeclineReason => "groupCampaignMaxNumberOfParticipationsReached";
}
