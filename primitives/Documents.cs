/*
 * Models the documents a campaign is calculated over. The two concrete kinds, a fiscal receipt and
 * a universal document, extend Document, which adds retailer data to the identity and timestamps
 * of IDocument. Each kind lists its items with position, quantity, price, amount and a Facet,
 * which carries the class, brand and tag values that the extraction defs' facet and criteria
 * groups name. Each kind also reports which extraction TypeNames apply to it.
 */
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt.Items;
using Platform.Campaigns.Primitives.Documents.Universal.Items;

namespace Platform.Campaigns.Primitives.Documents
{
    public interface IDocument
    {
        Guid Id { get; }

        DateTime CreatedAt { get; }

        /// <summary>
        /// Nullable, unlike CreatedAt, so a document may have no scan time.
        /// </summary>
        DateTimeOffset? ScannedAt { get; }

        Guid RequestId { get; }

        /// <summary>
        /// The TypeNames of the object extraction defs that can take objects from this document.
        /// </summary>
        IReadOnlyCollection<string> SupportedObjectCommonNames { get; }
    }

    public abstract class Document : IDocument
    {
        public Guid Id { get; init; }

        public DateTime CreatedAt { get; init; }

        public DateTimeOffset? ScannedAt { get; init; }

        public Guid RequestId { get; init; }

        /// <summary>
        /// RetailerId may be absent, while RetailerGroupsIds defaults to an empty array rather than
        /// null.
        /// </summary>
        public Guid? RetailerId { get; init; }

        public Guid[] RetailerGroupsIds { get; init; } = [];

        public string RetailName { get; init; } = string.Empty;

        public abstract IReadOnlyCollection<string> SupportedObjectCommonNames { get; }
    }

    public class Facet
    {
        public Guid Id { get; init; }

        /// <summary>
        /// Null when the facet has no class; the empty Facet made by the item constructors has a
        /// null Class and an empty brand and tag list.
        /// </summary>
        public FacetClass? Class { get; init; }

        public string BrandName { get; init; } = string.Empty;

        public IReadOnlyList<string> TagNames { get; init; } = [];
    }

    public class FacetClass
    {
        public Guid Id { get; init; }

        public IReadOnlyList<Guid> ParentIdsChain { get; init; } = [];
    }
}

namespace Platform.Campaigns.Primitives.Documents.RussianFnsReceipt
{
    /// <summary>
    /// A fiscal receipt. Amounts are in kopecks.
    /// </summary>
    public class ReceiptDocument : Document
    {
        /// <summary>
        /// These strings match factory TypeNames, which drop the DefFactory suffix:
        /// ReceiptExtractionDefFactory gives ReceiptExtraction. The last two names are shared with
        /// universal documents.
        /// </summary>
        public override IReadOnlyCollection<string> SupportedObjectCommonNames =>
            ["ReceiptExtraction", "ReceiptItemExtraction", "SameAsOtherExtraction", "AdditionalCampaignExtraction"];

        public string Inn { get; init; } = string.Empty;

        public string KktRegId { get; init; } = string.Empty;

        public IReadOnlyList<int> TaxationTypes { get; init; } = [];

        public long TotalSum { get; init; }

        public string? BuyerAddress { get; init; }

        public IReadOnlyList<ReceiptDocumentItem> Items { get; init; } = [];
    }
}

namespace Platform.Campaigns.Primitives.Documents.RussianFnsReceipt.Items
{
    /// <summary>
    /// A null facet becomes an empty Facet and a null forceCampaigns an empty sequence, so Facet
    /// and ForceCampaigns are never null. The other nullable arguments stay null.
    /// </summary>
    public class ReceiptDocumentItem(string name, uint position, decimal quantity, long price, long sum, Facet? facet,
        int? paymentType, string? serialNumber, string? gtin, IEnumerable<string>? forceCampaigns)
    {
        public string Name { get; } = name;

        public uint Position { get; } = position;

        public decimal Quantity { get; } = quantity;

        public long Price { get; } = price;

        public long Sum { get; } = sum;

        public Facet Facet { get; } = facet ?? new();

        public int? PaymentType { get; } = paymentType;

        public string? SerialNumber { get; } = serialNumber;

        public string? Gtin { get; } = gtin;

        /// <summary>
        /// Stored as passed, so a lazy sequence passed in is enumerated again on each read.
        /// </summary>
        public IEnumerable<string> ForceCampaigns { get; } = forceCampaigns ?? [];
    }
}

namespace Platform.Campaigns.Primitives.Documents.Universal
{
    /// <summary>
    /// A document other than a fiscal receipt. Amounts are in kopecks.
    /// </summary>
    public class UniversalDocument : Document
    {
        /// <summary>
        /// Differs from the receipt list only in its first two names, UniversalDocumentExtraction
        /// and UniversalDocumentItemExtraction.
        /// </summary>
        public override IReadOnlyCollection<string> SupportedObjectCommonNames =>
            ["UniversalDocumentExtraction", "UniversalDocumentItemExtraction", "SameAsOtherExtraction", "AdditionalCampaignExtraction"];

        public long Total { get; init; }

        public IReadOnlyList<UniversalDocumentItem> Items { get; init; } = [];
    }
}

namespace Platform.Campaigns.Primitives.Documents.Universal.Items
{
    /// <summary>
    /// Follows the same null rules as the receipt item but has no payment type, serial number or
    /// GTIN.
    /// </summary>
    public class UniversalDocumentItem(string name, uint position, decimal quantity, long price, long total,
        Facet? facet, IEnumerable<string>? forceCampaigns)
    {
        public string Name { get; } = name;

        public uint Position { get; } = position;

        public decimal Quantity { get; } = quantity;

        public long Price { get; } = price;

        public long Total { get; } = total;

        public Facet Facet { get; } = facet ?? new();

        public IEnumerable<string> ForceCampaigns { get; } = forceCampaigns ?? [];
    }
}
