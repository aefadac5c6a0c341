using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.Campaign;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Documents;
using Platform.Campaigns.Primitives.Processing;

namespace Platform.Campaigns.Shims.Arbitrage
{
    /// <summary>
    /// Claims the document's objects for the customer in the campaign.
    /// </summary>
    public interface IArbitrageFilter
    {
        /// <summary>
        /// Returns the objects that another customer already claimed in the campaign.
        /// </summary>
        IAsyncEnumerable<UntypedDef> FilterObjectsAndGetConflicting(Guid documentId, Guid requestId,
            PublisherWithCustomer customer, string campaignCode, IReadOnlyCollection<UntypedDef> objects);
    }

    /// <summary>
    /// The claims are held by another run; try again later.
    /// </summary>
    public class ArbitrageLockedException : Exception;
}

namespace Platform.Campaigns.Shims.Campaigns
{
    public interface ICampaignRetriever
    {
        /// <summary>
        /// The publisher's campaigns running at createdAt that take objects of the named kinds.
        /// </summary>
        IAsyncEnumerable<CampaignDef> EnumerateForDocument(IReadOnlyCollection<string> objectCommonNames,
            DateTime createdAt, Guid publisherId, CancellationToken ct);

        /// <summary>
        /// The campaigns that wrote tracks for the document and customer, less the given ones.
        /// </summary>
        IAsyncEnumerable<CampaignDef> EnumeratePreviouslyCalculatedForDocument(
            IReadOnlyCollection<string> objectCommonNames, Guid documentId, Guid publisherId, string customerId,
            IEnumerable<Guid> campaignIds, CancellationToken ct);

        IAsyncEnumerable<Guid> EnumerateChildrenCampaignsIds(Guid groupCampaignId, CancellationToken ct);
    }
}

namespace Platform.Campaigns.Shims.Customers
{
    public interface IAge18PlusRetriever
    {
        Task<bool> IsAge18Plus(Guid publisherId, string customerId, CancellationToken ct);
    }

    public interface ICampaignAcceptManager
    {
        Task<bool> HasAccept(Guid campaignId, Guid publisherId, string customerId, DateTimeOffset at,
            CancellationToken ct);

        Task<bool> TryAutomaticallyAccept(Guid campaignId, Guid publisherId, string customerId, DateTimeOffset at,
            CancellationToken ct);
    }

    public interface ICampaignPermissionRetriever
    {
        /// <summary>
        /// The permission in force at the given time, or null when the customer has none.
        /// </summary>
        Task<CampaignPermission?> Get(Guid campaignId, Guid publisherId, string customerId, DateTime at,
            CancellationToken ct);

        /// <summary>
        /// When the permission in force at scannedAt is a denial, the time it started.
        /// </summary>
        Task<DateTimeOffset?> GetActualDeniedPermissionStartDate(Guid campaignId, Guid publisherId,
            string customerId, DateTime scannedAt, CancellationToken ct);
    }

    public interface ICustomerLadderRetriever
    {
        Task<Guid?> GetLadderId(Guid campaignId, Guid publisherId, string customerId, DateTime at,
            CancellationToken ct);
    }

    public enum CampaignPermission
    {
        Denied,
        Allowed
    }
}

namespace Platform.Campaigns.Shims.PublisherSettings
{
    public interface IReceiptScanningDateSettingsRetriever
    {
        Task<ReceiptScanningDateSettings> GetAsync(Guid publisherId, CancellationToken ct);
    }

    public class ReceiptScanningDateSettings
    {
        public bool IsCommonValidationSupported { get; init; }

        public int? RequestAndReceiptDateMaximumDays { get; init; }

        public int? RequestAndCampaignFinishDateMaximumDays { get; init; }
    }
}

namespace Platform.Campaigns.Shims.Results
{
    public interface IResultWriter
    {
        Task Write(IDocument document, PublisherWithCustomer customer, IReadOnlyCollection<ProcessorResultElement> results);
    }
}

namespace Platform.Campaigns.Shims.Retailers
{
    public interface IKktListRetriever
    {
        Task<bool> ContainsInAny(string kktRegId, IReadOnlyCollection<string> kktListIds);
    }
}

namespace Platform.Campaigns.Shims.Tracks
{
    public interface ITracksRetriever
    {
        Task<TrackDef?> GetActiveForCustomerAndCampaign(Guid campaignId, string ladderCode, Guid publisherId,
            string customerId, CancellationToken ct);

        IAsyncEnumerable<TrackDef> EnumerateForCustomerAndDocument(Guid campaignId, Guid publisherId,
            string customerId, Guid documentId, CancellationToken ct);

        /// <summary>
        /// Counts the tracks written in the period; a null ladder code counts every ladder.
        /// </summary>
        Task<int> CountTracksForCustomerAndCampaign(Guid campaignId, string? ladderCode, Guid publisherId,
            string customerId, DateTimeOffset? from = null, DateTimeOffset? to = null, CancellationToken ct = default);

        IAsyncEnumerable<TrackDef> EnumerateForCustomer(IReadOnlyCollection<Guid> campaignIds, string customerId,
            CancellationToken ct);

        /// <summary>
        /// Whether results for the document were written under another publisher.
        /// </summary>
        Task<bool> IsDocumentUsedByOtherPublisher(Guid documentId, Guid publisherId, CancellationToken ct);

        /// <summary>
        /// The cashback written in the campaign for documents with the buyer address.
        /// </summary>
        Task<long> SumCashbackForBuyerAddress(Guid campaignId, string buyerAddress, CancellationToken ct);
    }
}
