/*
 * Chooses the customer's ladder as of the document's creation time and stores it as the campaign's
 * current ladder.
 */
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Processing.GeneralProcessing;
using Platform.Campaigns.Shims.Customers;

namespace Platform.Campaigns.Processing.CustomerProgressProcessing;

public class LadderSelector(ICustomerLadderRetriever retriever) : IProcessor
{
    public async Task ProcessAsync(Context.Context @in, CancellationToken ct = default)
    {
        var customerLadderId = await retriever.GetLadderId(
            @in.Campaign.Id,
            @in.Customer.PublisherId,
            @in.Customer.CustomerId,
            @in.Document.CreatedAt,
            ct);

        // Without a stored ladder, the campaign's single default is used. Single throws when there
        // is no default or more than one, or when the id matches no ladder.
        customerLadderId ??= @in.Campaign.Ladders.Single(l => l.IsDefault).Id;
        var selectedLadder = @in.Campaign.Ladders.Single(l => l.Id == customerLadderId);

        @in.Campaign.CurrentLadder = selectedLadder;
    }
}
