// Stand-in for the host's storage: every Platform.Campaigns.Shims interface over one store that
// is loaded from and saved to a JSON file, answering from its data and from what was written.
using Core.Extensions;
using Core.Locking;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.Campaign;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Defs.Rewards.Cashback;
using Platform.Campaigns.Primitives.Documents;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Primitives.Processing;
using Platform.Campaigns.Shims.Arbitrage;
using Platform.Campaigns.Shims.Campaigns;
using Platform.Campaigns.Shims.Customers;
using Platform.Campaigns.Shims.PublisherSettings;
using Platform.Campaigns.Shims.Results;
using Platform.Campaigns.Shims.Retailers;
using Platform.Campaigns.Shims.Tracks;
using Platform.Campaigns.Storage.Cassandra.SerialNumber;
using Platform.Events.Contracts.Event.Create;

namespace Stubs.InMemory;

public class StoreData
{
    public List<StoredCampaign> Campaigns { get; init; } = [];

    public List<StoredCustomer> Customers { get; init; } = [];

    /// <summary>
    /// The KKT registration ids of each KKT list.
    /// </summary>
    public Dictionary<string, List<string>> KktLists { get; init; } = [];

    public List<StoredPublisher> Publishers { get; init; } = [];

    public List<StoredTrack> Tracks { get; init; } = [];

    public List<ArbitrageClaim> ArbitrageClaims { get; init; } = [];

    public List<Command> Events { get; init; } = [];

    public List<SerialNumberRecord> SerialNumbers { get; init; } = [];
}

public class StoredCampaign
{
    public Guid PublisherId { get; init; }

    public DateTimeOffset StartedAt { get; init; }

    public Guid? GroupCampaignId { get; init; }

    public CampaignDef Campaign { get; init; } = new();
}

public class StoredCustomer
{
    public Guid PublisherId { get; init; }

    public string CustomerId { get; init; } = string.Empty;

    public DateTime? BirthDate { get; init; }

    /// <summary>
    /// The ladder id chosen for the customer in each campaign.
    /// </summary>
    public Dictionary<Guid, Guid> Ladders { get; init; } = [];

    public List<StoredPermission> Permissions { get; init; } = [];

    /// <summary>
    /// When the customer accepted each campaign.
    /// </summary>
    public Dictionary<Guid, DateTimeOffset> Accepts { get; init; } = [];
}

public record StoredPermission(Guid CampaignId, CampaignPermission Permission, DateTimeOffset From);

public class StoredPublisher
{
    public Guid PublisherId { get; init; }

    public ReceiptScanningDateSettings ReceiptScanningDateSettings { get; init; } = new();
}

public class StoredTrack
{
    public Guid CampaignId { get; init; }

    public Guid PublisherId { get; init; }

    public string CustomerId { get; init; } = string.Empty;

    public List<Guid> DocumentIds { get; init; } = [];

    public DateTimeOffset WrittenAt { get; init; }

    public string? BuyerAddress { get; init; }

    public TrackDef Track { get; set; } = new();
}

public record ArbitrageClaim(string CampaignCode, string CustomerId, UntypedDef Object);

public class InMemoryStore(StoreData data) :
    ICampaignRetriever, ITracksRetriever, ICustomerLadderRetriever, IAge18PlusRetriever,
    ICampaignPermissionRetriever, ICampaignAcceptManager, IKktListRetriever,
    IReceiptScanningDateSettingsRetriever, IArbitrageFilter, IResultWriter
{
    public static readonly JsonSerializerSettings Settings = new()
    {
        Formatting = Formatting.Indented,
        Converters = [new StringEnumConverter()]
    };

    private static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);

    public StoreData Data { get; } = data;

    public static InMemoryStore Load(string path) =>
        new(JsonConvert.DeserializeObject<StoreData>(File.ReadAllText(path), Settings) ?? new StoreData());

    public void Save(string path)
    {
        lock (Data)
            File.WriteAllText(path, JsonConvert.SerializeObject(Data, Settings));
    }

    public void AddEvent(Command command)
    {
        lock (Data)
            Data.Events.Add(command);
    }

    private static DateTimeOffset At(DateTime time) => time.ToMoscowTimeZone();

    private static T Copy<T>(T value) => JToken.FromObject(value!, Serializer).ToObject<T>(Serializer)!;

    private T[] Query<T>(Func<StoreData, IEnumerable<T>> query)
    {
        lock (Data)
            return query(Data).Select(Copy).ToArray();
    }

    private StoredCustomer? Customer(Guid publisherId, string customerId) =>
        Query(d => d.Customers.Where(c => c.PublisherId == publisherId && c.CustomerId == customerId)).FirstOrDefault();

    private IEnumerable<StoredTrack> Tracks(Guid campaignId, Guid publisherId, string customerId) =>
        Data.Tracks.Where(t => t.CampaignId == campaignId && t.PublisherId == publisherId && t.CustomerId == customerId);

    #region ICampaignRetriever

    public IAsyncEnumerable<CampaignDef> EnumerateForDocument(IReadOnlyCollection<string> objectCommonNames,
        DateTime createdAt, Guid publisherId, CancellationToken ct) =>
        Query(d => d.Campaigns
            .Where(c => c.PublisherId == publisherId && c.StartedAt <= At(createdAt) && At(createdAt) <= c.Campaign.FinishedAt)
            .Where(c => c.Campaign.ObjectDefs.Any(o => objectCommonNames.Contains(o.TypeName)))
            .Select(c => c.Campaign)).ToAsyncEnumerable();

    public IAsyncEnumerable<CampaignDef> EnumeratePreviouslyCalculatedForDocument(
        IReadOnlyCollection<string> objectCommonNames, Guid documentId, Guid publisherId, string customerId,
        IEnumerable<Guid> campaignIds, CancellationToken ct) =>
        Query(d => d.Campaigns
            .Where(c => !campaignIds.Contains(c.Campaign.Id))
            .Where(c => Tracks(c.Campaign.Id, publisherId, customerId).Any(t => t.DocumentIds.Contains(documentId)))
            .Select(c => c.Campaign)).ToAsyncEnumerable();

    public IAsyncEnumerable<Guid> EnumerateChildrenCampaignsIds(Guid groupCampaignId, CancellationToken ct) =>
        Query(d => d.Campaigns.Where(c => c.GroupCampaignId == groupCampaignId).Select(c => c.Campaign.Id))
            .ToAsyncEnumerable();

    #endregion

    #region ITracksRetriever

    public Task<TrackDef?> GetActiveForCustomerAndCampaign(Guid campaignId, string ladderCode, Guid publisherId,
        string customerId, CancellationToken ct) =>
        Task.FromResult(Query(d => Tracks(campaignId, publisherId, customerId)
            .Select(t => t.Track)
            .Where(t => t.IsActive && t.LadderCode == ladderCode)).LastOrDefault());

    public IAsyncEnumerable<TrackDef> EnumerateForCustomerAndDocument(Guid campaignId, Guid publisherId,
        string customerId, Guid documentId, CancellationToken ct) =>
        Query(d => Tracks(campaignId, publisherId, customerId)
            .Where(t => t.DocumentIds.Contains(documentId))
            .Select(t => t.Track)).ToAsyncEnumerable();

    public Task<int> CountTracksForCustomerAndCampaign(Guid campaignId, string? ladderCode, Guid publisherId,
        string customerId, DateTimeOffset? from = null, DateTimeOffset? to = null, CancellationToken ct = default)
    {
        lock (Data)
            return Task.FromResult(Tracks(campaignId, publisherId, customerId).Count(t =>
                (ladderCode is null || t.Track.LadderCode == ladderCode) &&
                (from is null || t.WrittenAt >= from) && (to is null || t.WrittenAt < to)));
    }

    public IAsyncEnumerable<TrackDef> EnumerateForCustomer(IReadOnlyCollection<Guid> campaignIds, string customerId,
        CancellationToken ct) =>
        Query(d => d.Tracks.Where(t => campaignIds.Contains(t.CampaignId) && t.CustomerId == customerId)
            .Select(t => t.Track)).ToAsyncEnumerable();

    public Task<bool> IsDocumentUsedByOtherPublisher(Guid documentId, Guid publisherId, CancellationToken ct)
    {
        lock (Data)
            return Task.FromResult(Data.Tracks.Any(t => t.PublisherId != publisherId && t.DocumentIds.Contains(documentId)));
    }

    public Task<long> SumCashbackForBuyerAddress(Guid campaignId, string buyerAddress, CancellationToken ct)
    {
        lock (Data)
            return Task.FromResult(Data.Tracks
                .Where(t => t.CampaignId == campaignId && t.BuyerAddress == buyerAddress)
                .SelectMany(t => t.Track.Blocks.SelectMany(b => b.Rewards))
                .ConstructAllOfType<CashbackDef, CashbackDefFactory>()
                .Sum(c => c.Amount));
    }

    #endregion

    #region Customers

    public Task<Guid?> GetLadderId(Guid campaignId, Guid publisherId, string customerId, DateTime at,
        CancellationToken ct) =>
        Task.FromResult(Customer(publisherId, customerId)?.Ladders.TryGetValue(campaignId, out var id) == true
            ? id
            : (Guid?)null);

    public Task<bool> IsAge18Plus(Guid publisherId, string customerId, CancellationToken ct) =>
        Task.FromResult(Customer(publisherId, customerId)?.BirthDate?.AddYears(18) <= DateTime.UtcNow);

    private StoredPermission? PermissionAt(Guid campaignId, Guid publisherId, string customerId, DateTime at) =>
        Customer(publisherId, customerId)?.Permissions
            .Where(p => p.CampaignId == campaignId && p.From <= At(at))
            .MaxBy(p => p.From);

    public Task<CampaignPermission?> Get(Guid campaignId, Guid publisherId, string customerId, DateTime at,
        CancellationToken ct) =>
        Task.FromResult(PermissionAt(campaignId, publisherId, customerId, at)?.Permission);

    public Task<DateTimeOffset?> GetActualDeniedPermissionStartDate(Guid campaignId, Guid publisherId,
        string customerId, DateTime scannedAt, CancellationToken ct) =>
        Task.FromResult(PermissionAt(campaignId, publisherId, customerId, scannedAt) is
            { Permission: CampaignPermission.Denied } denied
            ? denied.From
            : (DateTimeOffset?)null);

    public Task<bool> HasAccept(Guid campaignId, Guid publisherId, string customerId, DateTimeOffset at,
        CancellationToken ct) =>
        Task.FromResult(Customer(publisherId, customerId)?.Accepts.TryGetValue(campaignId, out var accepted) == true &&
                        accepted <= at);

    public Task<bool> TryAutomaticallyAccept(Guid campaignId, Guid publisherId, string customerId, DateTimeOffset at,
        CancellationToken ct)
    {
        lock (Data)
        {
            var customer = Data.Customers.FirstOrDefault(c => c.PublisherId == publisherId && c.CustomerId == customerId);
            if (customer is null)
            {
                customer = new StoredCustomer { PublisherId = publisherId, CustomerId = customerId };
                Data.Customers.Add(customer);
            }

            customer.Accepts[campaignId] = at;
        }

        return Task.FromResult(true);
    }

    #endregion

    public Task<bool> ContainsInAny(string kktRegId, IReadOnlyCollection<string> kktListIds)
    {
        lock (Data)
            return Task.FromResult(kktListIds.Any(id => Data.KktLists.TryGetValue(id, out var list) && list.Contains(kktRegId)));
    }

    public Task<ReceiptScanningDateSettings> GetAsync(Guid publisherId, CancellationToken ct) =>
        Task.FromResult(Query(d => d.Publishers.Where(p => p.PublisherId == publisherId))
            .FirstOrDefault()?.ReceiptScanningDateSettings ?? new ReceiptScanningDateSettings());

    public IAsyncEnumerable<UntypedDef> FilterObjectsAndGetConflicting(Guid documentId, Guid requestId,
        PublisherWithCustomer customer, string campaignCode, IReadOnlyCollection<UntypedDef> objects)
    {
        var conflicting = new List<UntypedDef>();
        lock (Data)
        {
            foreach (var @object in objects)
            {
                var claim = Data.ArbitrageClaims.FirstOrDefault(c => c.CampaignCode == campaignCode && c.Object.Equals(@object));
                if (claim is null)
                    Data.ArbitrageClaims.Add(new ArbitrageClaim(campaignCode, customer.CustomerId, @object));
                else if (claim.CustomerId != customer.CustomerId)
                    conflicting.Add(@object);
            }
        }

        return conflicting.ToAsyncEnumerable();
    }

    /// <summary>
    /// Stores the accepted tracks of each result. New tracks, blocks and increments get ids; a
    /// track whose id is stored already replaces the stored one.
    /// </summary>
    public Task Write(IDocument document, PublisherWithCustomer customer, IReadOnlyCollection<ProcessorResultElement> results)
    {
        lock (Data)
        {
            foreach (var result in results)
            foreach (var changed in result.ChangedTracks)
            {
                var json = JObject.FromObject(changed, Serializer);
                foreach (var item in new[] { json }.Concat(json.SelectTokens("Blocks[*]"))
                             .Concat(json.SelectTokens("Blocks[*].ForProgressIncrements[*]"))
                             .Concat(json.SelectTokens("Blocks[*].ForRewardIncrements[*]")))
                {
                    if (item["Id"]!.ToObject<Guid>() == Guid.Empty)
                        item["Id"] = Guid.NewGuid();
                }

                var track = json.ToObject<TrackDef>(Serializer)!;
                var stored = Data.Tracks.FirstOrDefault(t => t.Track.Id == track.Id);
                if (stored is null)
                {
                    Data.Tracks.Add(stored = new StoredTrack
                    {
                        CampaignId = result.Campaign.Id,
                        PublisherId = customer.PublisherId,
                        CustomerId = customer.CustomerId,
                        WrittenAt = (DateTimeOffset)document.CreatedAt,
                        BuyerAddress = (document as ReceiptDocument)?.BuyerAddress
                    });
                }

                stored.Track = track;
                if (!stored.DocumentIds.Contains(document.Id))
                    stored.DocumentIds.Add(document.Id);
            }
        }

        return Task.CompletedTask;
    }
}

/// <summary>
/// Records each events command in the store.
/// </summary>
public class CommandHandler(InMemoryStore store) : IRequestHandler<Command>
{
    public Task Handle(Command request, CancellationToken cancellationToken)
    {
        store.AddEvent(request);
        return Task.CompletedTask;
    }
}

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the store for every Shims interface, with the stand-in lock manager, the serial-number
    /// storage over the store's list and the events handler.
    /// </summary>
    public static IServiceCollection AddInMemoryStore(this IServiceCollection services, InMemoryStore store)
    {
        services.AddSingleton(store)
            .AddSingleton<ILockManager, InMemoryLockManager>()
            .AddSingleton(new Storage(store.Data.SerialNumbers))
            .AddMediatR(c => c.RegisterServicesFromAssemblyContaining<CommandHandler>());
        foreach (var shim in typeof(InMemoryStore).GetInterfaces())
            services.AddSingleton(shim, store);
        return services;
    }
}
