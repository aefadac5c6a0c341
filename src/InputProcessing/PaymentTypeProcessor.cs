/*
 * Checks receipt payment types against the accepted codes 4, 5 and 6. Non-receipt documents
 * decline the campaign, and receipts whose INN is in Def.ExcludedInns are skipped. For item
 * campaigns the decision is made per group: a group is declined when any unit is a receipt item
 * whose payment type is set and not accepted. Otherwise the whole campaign is declined if any
 * receipt item has such a payment type. Items with no payment type never cause a decline.
 */
using System.Linq;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.ReceiptItem;
using Platform.Campaigns.Primitives.Defs.InputProcessors.PaymentType;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;

namespace Platform.Campaigns.Processing.InputProcessing
{
    public class PaymentTypeProcessor : SyncInputProcessor<PaymentTypeDef, PaymentTypeDefFactory>
    {
        private const string DeclineReason = "incorrectPaymentType";

        private readonly int[] _acceptablePaymentTypes = { 4, 5, 6 };

        public override void Process(Context.Context @in)
        {
            if (@in.Document is not ReceiptDocument receipt)
            {
                @in.Campaign.Decline(DeclineReason);
                return;
            }

            if (Def.ExcludedInns.Contains(receipt.Inn))
            {
                return;
            }

            if (Def.IsItemCampaign)
            {
                // Verify runs before Construct, so units whose source object is not a receipt item
                // are never constructed. ToArray fixes the set of groups before Decline changes
                // @in.Calculation.Groups.
                foreach (var group in @in.Calculation.Groups
                                          .Where(group => group.Units
                                                              .Any(unit
                                                                       => ReceiptItemDefFactory.Instance
                                                                                               .Verify(unit.SourceObject)))
                                          .Where(group => group.Units
                                                              .Any(unit
                                                                       => ReceiptItemDefFactory.Instance
                                                                                               .Verify(unit.SourceObject)
                                                                          && ReceiptItemDefFactory.Instance
                                                                                               .Construct(unit.SourceObject)
                                                                                               .PaymentType.HasValue
                                                                          && !_acceptablePaymentTypes.Contains(
                                                                               ReceiptItemDefFactory.Instance
                                                                                                    .Construct(unit.SourceObject)
                                                                                                    .PaymentType.Value)))
                                          .ToArray())
                {
                    @in.Calculation.Groups.Decline(group, DeclineReason);
                }
                // Item campaigns return here, so the receipt-wide check below never applies to
                // them.
                return;
            }

            // For example, items with payment types 4, null and 1 decline the campaign because of
            // the 1, while the null is ignored.
            if (receipt.Items
                       .Any(item => item.PaymentType.HasValue &&
                                    !_acceptablePaymentTypes.Contains(item.PaymentType.Value)))
            {
                @in.Campaign.Decline(DeclineReason);
            }
        }
    }
}
