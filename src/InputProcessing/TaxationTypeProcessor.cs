/*
 * Declines the campaign unless the document is a receipt whose taxation types are all in
 * Def.Allowed.
 */
using System.Linq;
using Platform.Campaigns.Primitives.Defs.InputProcessors.TaxationType;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Processing.Context;

namespace Platform.Campaigns.Processing.InputProcessing;

/// <summary>
/// Проверка списка ставок синтетического чека
/// </summary>
public class TaxationTypeProcessor : SyncInputProcessor<TaxationTypeDef, TaxationTypeDefFactory>
{
    private const string DeclineReason = "wrongTaxationType";

    public override void Process(Context.Context @in)
    {
        if (@in.Document is not ReceiptDocument receipt)
        {
            @in.Campaign.Decline(DeclineReason);
            return;
        }

        // An empty list declines. With Allowed {A,B}, a receipt listing {A,C} declines, while one
        // listing {A} passes.
        if (!receipt.TaxationTypes.Any() || !Def.Allowed.IsSupersetOf(receipt.TaxationTypes))
        {
            @in.Campaign.Decline(DeclineReason);
        }
    }
}
