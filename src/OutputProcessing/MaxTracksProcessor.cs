/*
 * Enforces a cap on tracks a customer may hold in a campaign over all time, counting stored tracks
 * through the retriever by the current ladder code, or null for the default ladder. When stored
 * plus new tracks reach the maximum, it sends a command through the mediator describing the
 * customer, campaign and document. It then declines the surplus tracks of this calculation from
 * the end, together with their blocks.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Extensions;
using MediatR;
using Platform.Campaigns.Primitives.Defs.OutputProcessors.MaxTracks;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Shims.Tracks;
using Platform.Events.Contracts.Event.Create;

namespace Platform.Campaigns.Processing.OutputProcessing;

public class MaxTracksProcessor : OutputProcessor<MaxTracksDef, MaxTracksDefFactory>
{
    private readonly ITracksRetriever _retriever;
    private readonly IMediator _mediator;

    private const string DeclineReason = "maxParticipationTimesReached";

    public MaxTracksProcessor(ITracksRetriever retriever, IMediator mediator)
    {
        _retriever = retriever;
        _mediator = mediator;
    }

    public override async Task ProcessAsync(Context.Context input, CancellationToken ct = default)
    {
        if (!input.IsCurrentLadderCodeFits(this.Def.OnlyForLadderCode))
            return;

        var ladderCode = input.Campaign.CurrentLadder.IsDefault
            ? null
            : input.Campaign.CurrentLadder.Code;

        // The optional date bounds are left out, so the count is not limited to a period.
        var count = await this._retriever.CountTracksForCustomerAndCampaign(
            input.Campaign.Id,
            ladderCode,
            input.Customer.PublisherId,
            input.Customer.CustomerId,
            ct: ct);

        if (input.ActiveTrack is not null && count > 0) // если текущая транзакция уже в базе - вычесть её
            count--;

        var tracksSum = count + input.Calculation.Tracks.Count;

        // The command is sent on reaching the limit, not only on passing it. With Maximum 3, 2
        // stored and 1 new, it is sent but nothing is declined.
        if (tracksSum >= Def.Maximum)
        {
            // The command type reuses the decline reason, and each send gets a fresh Guid id.
            var @event = new Command
            {
                Id = Guid.NewGuid().ToString(),
                CustomerId = input.Customer.CustomerId,
                PublisherId = input.Customer.PublisherId,
                Type = DeclineReason,
                Definition = Newtonsoft.Json.Linq.JObject.FromObject(new
                {
                    CustomerId = input.Customer.CustomerId,
                    PublisherId = input.Customer.PublisherId,
                    CampaignCode = input.Campaign.Code,
                    DocumentId = input.Document.RequestId,
                    DocumentEventDateTime = input.Document.CreatedAt
                })
            };

            await _mediator.Send(@event, ct);
        }

        // Declines tracksSum minus Maximum tracks. With 2 stored, 3 new and Maximum 3, that is two
        // passes, stopping early if the list empties.
        for (var i = tracksSum - Def.Maximum; i > 0 && input.Calculation.Tracks.Any(); i--)
        {
            var track = input.Calculation.Tracks.Last();
            input.Calculation.Tracks.Decline(track, DeclineReason);
            foreach (var declineBlock in track.Blocks)
            {
                input.Calculation.TrackBlocks.Decline(declineBlock, DeclineReason);
            }
        }
    }
}
