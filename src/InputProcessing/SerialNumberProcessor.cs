/*
 * Records receipt item serial numbers in storage and declines calculation groups whose items reuse
 * a serial number already stored for another document. Non-receipt documents are ignored. First
 * every serial-bearing item is looked up and, if new, stored against this receipt. Then each
 * group's units are rebuilt as receipt items and matched by serial number and GTIN against the
 * collected results.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.ReceiptItem;
using Platform.Campaigns.Primitives.Defs.InputProcessors.SerialNumber;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;

namespace Platform.Campaigns.Processing.InputProcessing;
using Platform.Campaigns.Storage.Cassandra.SerialNumber;

public class SerialNumberProcessor : InputProcessor<VoidDef, SerialNumberDefFactory>
{
    private readonly Storage _storage;
    private const string DeclineReason = "productSerialNumberIsNotUnique";

    public SerialNumberProcessor(Storage storage)
    {
        _storage = storage;
    }

    public override async Task ProcessAsync(Context.Context @in, CancellationToken ct = default)
    {
        if (@in.Document is not ReceiptDocument receipt)
        {
            return;
        }

        // Runs before any group check, so serials are stored even if groups are later declined.
        var serialNumbersResult = await SaveSerialNumbers(receipt);

        if (serialNumbersResult.Count == 0)
        {
            return;
        }

        var groups = @in.Calculation.Groups.ToImmutableArray();
        foreach (var group in groups)
        {
            var serialNumbers = group.Units.Select(unit =>
                {
                    var item = Singleton<ReceiptItemDefFactory>.Instance.Construct(unit.SourceObject);

                    return (item.SerialNumber, item.Gtin);
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.SerialNumber)).ToArray();
            // A group is declined if any of its serial-bearing units matches a result flagged as a
            // duplicate.
            if (serialNumbers.Any(item => serialNumbersResult.Any(x => x.serialNumber == item.SerialNumber && x.gtin == item.Gtin && x.HasDuplicate)))
            {
                @in.Calculation.Groups.Decline(group, DeclineReason);
            }
        }
    }

    private async Task<ICollection<(string serialNumber, string gtin, bool HasDuplicate)>> SaveSerialNumbers(ReceiptDocument receipt)
    {
        var result = new List<(string serialNumber, string gtin, bool HasDuplicate)>();

        var items = receipt.Items.Where(x => !string.IsNullOrWhiteSpace(x.SerialNumber)).ToArray();
        foreach (var item in items)
        {
            // The GTIN used for storage is trimmed of whitespace and leading zeros, so "000123"
            // becomes "123". A missing GTIN becomes empty.
            var gtin = item.Gtin?.Trim().TrimStart('0') ?? string.Empty;
            var rawSerialNumber = item.SerialNumber!;

            var existing = await _storage.GetBySerialNumber(rawSerialNumber, gtin, receipt.CreatedAt);
            if (existing == null)
            {
                // Only unseen serials are inserted, tied to this receipt's id.
                await _storage.Insert(rawSerialNumber, gtin, receipt.Id);
            }

            // A duplicate means a stored record belongs to a different document, so reprocessing
            // the same receipt does not flag its own serials.
            result.Add((rawSerialNumber, item.Gtin!, existing is not null && existing.Value.Item3 != receipt.Id));
        }

        return result;
    }
}
