using System;
using System.Threading;
using System.Threading.Tasks;
using Platform.Campaigns.Processing.Context;
using System.Linq;
using Platform.Campaigns.Primitives.Defs.OutputProcessors.Accept;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Shims.Customers;

namespace Platform.Campaigns.Processing.OutputProcessing;

public class AcceptProcessor : OutputProcessor<AcceptDef, AcceptDefFactory>
{
    private readonly ICampaignAcceptManager _manager;
    private const string DeclineReason = "campaignWasNotAccepted";

    public AcceptProcessor(ICampaignAcceptManager manager)
    {
        _manager = manager;
    }

    public override async Task ProcessAsync(Context.Context @in, CancellationToken ct = new CancellationToken())
    {
        // With no tracks there is nothing to accept or decline, and the manager is never called.
        if (!@in.Calculation.Tracks.Any())
        {
            return;
        }

        // An existing accept, checked at the document's creation time, takes precedence over
        // IsAutomaticallyAcceptable.
        if (await _manager.HasAccept(
                @in.Campaign.Id,
                @in.Customer.PublisherId,
                @in.Customer.CustomerId,
                @in.Document.CreatedAt,
                ct))
        {
            // Акцепт уже есть.
            return;
        }

        if (!Def.IsAutomaticallyAcceptable)
        {
            // Акцепт автоматически недоступен, отменяем выполнение.
            @in.Campaign.Decline(DeclineReason);
            // Campaign, tracks and track blocks are declined together with the same reason, so
            // none of them stays active on its own.
            @in.Calculation.Tracks.DeclineAll(new[] { DeclineReason });
            @in.Calculation.TrackBlocks.DeclineAll(new[] { DeclineReason });

            return;
        }

        // This is reached only when automatic acceptance is allowed and no accept exists yet.
        var isSuccessfullyAccepted = await _manager.TryAutomaticallyAccept(
            @in.Campaign.Id,
            @in.Customer.PublisherId,
            @in.Customer.CustomerId,
            @in.Document.CreatedAt,
            ct);

        // A failed automatic accept is declined exactly as if the campaign were not acceptable.
        if (!isSuccessfullyAccepted)
        {
            @in.Campaign.Decline(DeclineReason);
            @in.Calculation.Tracks.DeclineAll(new[] { DeclineReason });
            @in.Calculation.TrackBlocks.DeclineAll(new[] { DeclineReason });
        }
    }
}
