/*
 * Asks the permission retriever for the customer's permission on this campaign as of the
 * document's creation time, then applies Def.Mode.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Platform.Campaigns.Primitives.Defs.InputProcessors.Permission;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Shims.Customers;

namespace Platform.Campaigns.Processing.InputProcessing;

public class PermissionProcessor : InputProcessor<PermissionDef, PermissionDefFactory>
{
    private readonly ICampaignPermissionRetriever _retriever;

    public PermissionProcessor(ICampaignPermissionRetriever retriever)
    {
        _retriever = retriever;
    }

    public override async Task ProcessAsync(Context.Context @in, CancellationToken ct = default)
    {
        var permission = await _retriever.Get(@in.Campaign.Id, @in.Customer.PublisherId, @in.Customer.CustomerId, @in.Document.CreatedAt, ct);

        // DenyOthers declines only an explicit Denied, so any other value passes. AllowOthers
        // declines everything except an explicit Allowed. Any other mode throws.
        switch (Def.Mode)
        {
            case PermissionMode.DenyOthers:
                if (permission == CampaignPermission.Denied)
                {
                    @in.Campaign.Decline("noPermission");
                }

                break;

            case PermissionMode.AllowOthers:
                if (permission != CampaignPermission.Allowed)
                {
                    @in.Campaign.Decline("noPermission");
                }

                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(Def));
        }
    }
}
