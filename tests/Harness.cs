/*
 * Test helper that stores campaigns in an in-memory store and runs documents through the real
 * campaign processing services. Static builders turn anonymous objects into JSON-backed defs, and
 * build receipts and items whose fixed defaults the tests' expected values depend on. Instance
 * methods add campaigns to the store and process documents. The service provider is built on the
 * first Process call and then reused, so later calls in a test share the same store and services
 * until Reload swaps the store and drops the provider.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.Campaign;
using Platform.Campaigns.Primitives.Defs.Campaign.Tracks;
using Platform.Campaigns.Primitives.Defs.Rewards.Cashback;
using Platform.Campaigns.Primitives.Defs.ExternalProcessing;
using Platform.Campaigns.Primitives.Defs.Ladders;
using Platform.Campaigns.Primitives.Documents;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt.Items;
using Platform.Campaigns.Primitives.Processing;
using Platform.Campaigns.Processing;
using Stubs.InMemory;

namespace Tests;

/// <summary>
/// Runs documents through AddCampaignProcessing and DocumentProcessor over an in-memory store, as
/// the example does.
/// </summary>
public sealed class Harness
{
    /// <summary>
    /// The one publisher used throughout: stored campaigns belong to it, Process sends it with each
    /// document, and Receipt also uses it as RetailerId.
    /// </summary>
    public static readonly Guid PublisherId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    public const string CustomerId = "customer-1";
    /// <summary>
    /// Reference moment: receipts are created at Date and scanned a day later, and campaigns run
    /// from a year before it to a year after it.
    /// </summary>
    public static readonly DateTime Date = new(2026, 12, 1, 12, 0, 0);

    /// <summary>
    /// Null until the first Process; after that it is reused, so all calls share one set of
    /// services over Store.
    /// </summary>
    private ServiceProvider? _provider;

    public InMemoryStore Store { get; private set; } = new(new StoreData());

    /// <summary>
    /// Saves the store to a file and loads it again, as the example does between two runs.
    /// </summary>
    public void Reload()
    {
        var path = Path.GetTempFileName();
        Store.Save(path);
        // Store becomes a new object loaded from the file, so only what Save writes survives.
        Store = InMemoryStore.Load(path);
        File.Delete(path);
        // The cached provider was registered with the old Store object; clearing it makes the next
        // Process build one over the reloaded store.
        _provider = null;
    }

    /// <summary>
    /// JObject.FromObject turns the anonymous object's properties into the def's fields; null gives
    /// an empty object.
    /// </summary>
    public static UntypedDef Def(string typeName, object? content = null) =>
        new(typeName, JObject.FromObject(content ?? new { }));

    /// <summary>
    /// With no stages given, the ladder gets stages 0 and 1, each with a progress goal of 100.
    /// </summary>
    public static LadderUntypedDef Ladder(string typeName = "AccumulativeLadder", string code = "main",
        bool isDefault = true, params object[] stages) => new()
    {
        Id = Guid.NewGuid(), Code = code, IsDefault = isDefault, TypeName = typeName,
        Content = JObject.FromObject(new { Stages = stages.Length > 0 ? stages : [Stage(0, 100), Stage(1, 100)] })
    };

    public static object Stage(int index, decimal goal, params UntypedDef[] rewards) =>
        new { Index = index, ProgressGoal = goal, Rewards = rewards };

    public static UntypedDef Fixed(long amount) => Def("BacktrackingFixedCashback", new { Amount = amount, Currency = "RUB" });

    /// <summary>
    /// With no facet groups given, one accountable group with no filters is used, so every item
    /// matches; each argument passed is one facet group.
    /// </summary>
    public static UntypedDef Items(PipelineBranchType branch = PipelineBranchType.Progress, string code = "c", params object[] facetGroups) =>
        Def("ReceiptItemExtraction", new
        {
            CampaignCode = code, Branch = branch,
            FacetGroups = facetGroups.Length > 0 ? facetGroups : [new { IsAccountable = true }]
        });

    public static UntypedDef Translate(PipelineBranchType branch = PipelineBranchType.Progress, string field = "Amount") =>
        Def("ChooseFieldTranslator", new { Branch = branch, Field = field });

    /// <summary>
    /// A campaign of the publisher: by default it takes each receipt item's amount as progress on a
    /// two-stage accumulative ladder with goals 100 and 100.
    /// </summary>
    public CampaignDef Campaign(string code = "c", UntypedDef[]? objects = null, UntypedDef[]? inputs = null,
        UntypedDef[]? translators = null, UntypedDef[]? outputs = null, LadderUntypedDef[]? ladders = null,
        CampaignDefType type = CampaignDefType.DocumentOwner, Guid? groupCampaignId = null,
        CalculationInfoDef? calculationInfo = null)
    {
        // Unset parts fall back to defaults: one default ladder, an item extraction whose
        // CampaignCode equals the campaign code, and one Amount translator on the Progress branch.
        var campaign = new CampaignDef
        {
            Id = Guid.NewGuid(), Code = code, Type = type, FinishedAt = Date.AddYears(1),
            Ladders = ladders ?? [Ladder()],
            ObjectDefs = objects ?? [Items(code: code)],
            InputProcessorDefs = inputs ?? [],
            CalculationGroupsTranslatorDefs = translators ?? [Translate()],
            OutputProcessorDefs = outputs ?? [],
            CalculationInfo = calculationInfo ?? new()
        };
        // StartedAt a year before Date, together with FinishedAt a year after it, keeps Date-dated
        // receipts inside the campaign's period.
        Store.Data.Campaigns.Add(new StoredCampaign
        {
            PublisherId = PublisherId, StartedAt = Date.AddYears(-1), Campaign = campaign,
            GroupCampaignId = groupCampaignId
        });
        return campaign;
    }

    /// <summary>
    /// Each sum becomes an item with quantity 1 at positions 1, 2, 3 and so on; Receipt(40, 60, 80)
    /// gives three such items.
    /// </summary>
    public static ReceiptDocument Receipt(params long[] itemSums) => Receipt(itemSums.Select((s, i) => Item(s, (uint)i + 1)).ToArray());

    /// <summary>
    /// TotalSum is the sum of the items' sums. The INN, KktRegId kkt-1, taxation type 1, RetailName
    /// shop and the publisher as retailer are the values that input-rule tests include or exclude.
    /// </summary>
    public static ReceiptDocument Receipt(ReceiptDocumentItem[] items, string inn = "7701234567", string? buyerAddress = null,
        DateTime? createdAt = null) => new()
    {
        Id = Guid.NewGuid(), RequestId = Guid.NewGuid(), CreatedAt = createdAt ?? Date, ScannedAt = Date.AddDays(1), Inn = inn,
        TotalSum = items.Sum(i => i.Sum), Items = items, BuyerAddress = buyerAddress, KktRegId = "kkt-1",
        TaxationTypes = [1], RetailName = "shop", RetailerId = PublisherId
    };

    /// <summary>
    /// sum is passed as both of the item's money arguments, and the argument after the serial
    /// number is set only when a serial number is given.
    /// </summary>
    public static ReceiptDocumentItem Item(long sum, uint position = 1, decimal quantity = 1, Facet? facet = null,
        int? paymentType = null, string? serialNumber = null, string name = "milk") =>
        new(name, position, quantity, sum, sum, facet, paymentType, serialNumber, serialNumber is null ? null : "046", null);

    public async Task<ProcessorResultElement[]> Process(IDocument document, string customerId = CustomerId,
        params ExternalProcessingUntypedDef[] responses)
    {
        // AddInMemoryStore receives the current Store object, which is why Reload must clear this
        // provider.
        _provider ??= new ServiceCollection().AddLogging().AddOptions().AddCampaignProcessing()
            .AddInMemoryStore(Store).BuildServiceProvider();
        // Each call gets its own scope, so any scoped services are fresh for each document while
        // singletons persist across calls.
        await using var scope = _provider.CreateAsyncScope();
        var results = await scope.ServiceProvider.GetRequiredService<DocumentProcessor>()
            .Process(document, new PublisherWithCustomer(PublisherId, customerId), responses);
        // The results are copied into an array while the scope is still open.
        return results.ToArray();
    }

    /// <summary>
    /// Processes the document and returns the only result.
    /// </summary>
    public async Task<ProcessorResultElement> ProcessOne(IDocument document, string customerId = CustomerId,
        params ExternalProcessingUntypedDef[] responses) => Assert.Single(await Process(document, customerId, responses));

    /// <summary>
    /// Runs a receipt through one campaign with the given input rule.
    /// </summary>
    public static async Task<ProcessorResultElement> RunInput(UntypedDef input, ReceiptDocument? receipt = null,
        Action<Harness>? setup = null)
    {
        // setup runs before the campaign is added, so a test can seed customers, publishers or KKT
        // lists first; the default receipt is Receipt(60).
        var harness = new Harness();
        setup?.Invoke(harness);
        harness.Campaign(inputs: [input]);
        return await harness.ProcessOne(receipt ?? Receipt(60));
    }

    /// <summary>
    /// Every reason the result gives: the campaign's, the declined objects' and the declined tracks'.
    /// </summary>
    public static string[] Reasons(ProcessorResultElement result) =>
        result.DeclineReasons.Concat(result.DeclinedObjects.SelectMany(d => d.DeclineReasons))
            .Concat(result.DeclinedTracks.SelectMany(d => d.DeclineReasons)).Distinct().ToArray();

    public static decimal[] Progress(TrackBlockDef block) => block.ForProgressIncrements.Select(i => i.Value).ToArray();

    /// <summary>
    /// Builds each reward of the block as a CashbackDef through CashbackDefFactory and returns
    /// their amounts.
    /// </summary>
    public static long[] Cashback(TrackBlockDef block) =>
        block.Rewards.ConstructAllOfType<CashbackDef, CashbackDefFactory>().Select(c => c.Amount).ToArray();

    /// <summary>
    /// Flattens the progress increments of every block of every changed track, in order, so one
    /// receipt spread over two stages reads as, for example, [100, 30].
    /// </summary>
    public static decimal[] TrackProgress(ProcessorResultElement result) =>
        result.ChangedTracks.SelectMany(t => t.Blocks).SelectMany(Progress).ToArray();
}
