/*
 * Limits how many tracks a customer may get in a campaign within a period ending the day or month
 * of the document's creation. It counts stored tracks in that window through the retriever, by the
 * current ladder code or null for the default ladder. It then declines tracks of this calculation
 * from the end, with their blocks, until stored plus new tracks fit the configured value.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Extensions;
using Platform.Campaigns.Primitives.Defs.OutputProcessors.MaxTracksForPeriod;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Shims.Tracks;

namespace Platform.Campaigns.Processing.OutputProcessing;

public class MaxTracksForPeriodProcessor : OutputProcessor<MaxTracksForPeriodDef, MaxTracksForPeriodDefFactory>
{
    private const string DeclineReason = "maxParticipationTimesForPeriodReached";

    private readonly ITracksRetriever _retriever;

    public MaxTracksForPeriodProcessor(ITracksRetriever retriever)
    {
        _retriever = retriever;
    }

    public override async Task ProcessAsync(Context.Context input, CancellationToken ct = default)
    {
        if (!input.IsCurrentLadderCodeFits(this.Def.OnlyForLadderCode))
            return;

        var ladderCode = input.Campaign.CurrentLadder.IsDefault
            ? null
            : input.Campaign.CurrentLadder.Code;

        var (start, end) = GetIntervalForPeriod(input.Document.CreatedAt, this.Def.Period);
        var count = await this._retriever.CountTracksForCustomerAndCampaign(
            input.Campaign.Id,
            ladderCode,
            input.Customer.PublisherId,
            input.Customer.CustomerId,
            start,
            end,
            ct);

        if (input.ActiveTrack is not null && count > 0) // если текущая транзакция уже в базе - вычесть её
            count--;

        // With 4 stored, 2 new and Value 5 this makes one pass. The Any() check stops the loop
        // once no tracks remain.
        for (var i = count + input.Calculation.Tracks.Count - this.Def.Value; i > 0 && input.Calculation.Tracks.Any(); i--)
        {
            var track = input.Calculation.Tracks.Last();
            input.Calculation.Tracks.Decline(track, DeclineReason);
            foreach (var declineBlock in track.Blocks)
            {
                input.Calculation.TrackBlocks.Decline(declineBlock, DeclineReason);
            }
        }
    }

    private static (DateTimeOffset start, DateTimeOffset end) GetIntervalForPeriod(DateTimeOffset anchor, PeriodDef period)
    {
        // A period value of zero or less is treated as one unit.
        var value = Math.Max(period.Value, 1);
        switch (period.Units)
        {
            case PeriodUnits.Day:
                // For value 3 and an anchor on the 10th, the window runs from the start of the 8th
                // to the start of the 11th, so today counts as one of the days.
                return (anchor.AddDays(-(value - 1)).Date, anchor.AddDays(1).Date);

            case PeriodUnits.Month:
                var monthStart = new DateTimeOffset(
                    year: anchor.Year,
                    month: anchor.Month,
                    day: 1,
                    hour: 0,
                    minute: 0,
                    second: 0,
                    offset: anchor.Offset);
                // Months count back from the first of the anchor's month, in the anchor's offset.
                // For value 2 and an anchor in March, the window is 1 February to 1 April.
                return (monthStart.AddMonths(-((int)value - 1)), monthStart.AddMonths(1));

            default:
                // Units other than Day and Month throw.
                throw new ArgumentOutOfRangeException(nameof(period.Units));
        }
    }
}
