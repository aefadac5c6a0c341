// Runs one document through the campaigns of the stand-in store:
// dotnet run --project example -- STORE.json DOCUMENT.json [RESPONSES.json]
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.ExternalProcessing;
using Platform.Campaigns.Primitives.Documents.RussianFnsReceipt;
using Platform.Campaigns.Primitives.Documents.Universal;
using Platform.Campaigns.Processing;
using Stubs.InMemory;

// With fewer than two arguments it prints the usage to standard error and exits with code 1; the
// responses file is optional.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: example STORE.json DOCUMENT.json [RESPONSES.json]");
    return 1;
}

var store = InMemoryStore.Load(args[0]);
var input = JsonConvert.DeserializeObject<DocumentInput>(File.ReadAllText(args[1]), InMemoryStore.Settings)!;
// Without a third argument the processor gets null in place of external processing responses.
var responses = args.Length > 2
    ? JsonConvert.DeserializeObject<List<ExternalProcessingUntypedDef>>(File.ReadAllText(args[2]), InMemoryStore.Settings)
    : null;

// Logs of every level go to standard error, which leaves standard output for the JSON results
// alone.
await using var provider = new ServiceCollection()
    .AddLogging(b => b.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace))
    .AddOptions()
    .AddCampaignProcessing()
    .AddInMemoryStore(store)
    .BuildServiceProvider();
await using var scope = provider.CreateAsyncScope();

// The receipt is used when present, otherwise the universal document, so the input must carry at
// least one of them.
var results = await scope.ServiceProvider.GetRequiredService<DocumentProcessor>().Process(
    (Platform.Campaigns.Primitives.Documents.IDocument?)input.Receipt ?? input.UniversalDocument!,
    new PublisherWithCustomer(input.PublisherId, input.CustomerId),
    responses);

Console.WriteLine(JsonConvert.SerializeObject(results, InMemoryStore.Settings));
// The store is written back to the file it was loaded from, so the next run sees what this run
// recorded.
store.Save(args[0]);
return 0;

/// <summary>
/// A receipt or a universal document, with the publisher and the customer it belongs to.
/// </summary>
internal record DocumentInput(Guid PublisherId, string CustomerId, ReceiptDocument? Receipt, UniversalDocument? UniversalDocument);
