using Core.Locking;
using Core.Locking.Abstractions;
using Newtonsoft.Json.Linq;
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.Receipt;
using Platform.Campaigns.Primitives.Defs.Campaign.Objects.UniversalDocumentItem;
using Platform.Campaigns.Primitives.Processing;

namespace Tests;

public class RuleTests
{
    [Fact]
    public void ListWithDeclined_DeclineMovesAcceptedElementsOnlyAndTheCopyKeepsDeclined()
    {
        var list = new ListWithDeclined<string> { "a", "b" };

        list.Decline("a", "r1", "r2");
        list.Decline("a", "again");
        list.Decline("absent", "r");

        Assert.Equal(["b"], list);
        var declined = Assert.Single(list.Declined);
        Assert.Equal("a", declined.Element);
        Assert.Equal(["r1", "r2"], declined.DeclineReasons);

        var copy = new ListWithDeclined<string>(list);
        copy.DeclineAll(["all"]);
        Assert.Equal(["a", "b"], copy.Declined.Select(d => d.Element));
        Assert.Single(list.Declined);

        list.Clear();
        Assert.Empty(list);
        Assert.Empty(list.Declined);
    }

    [Fact]
    public void UntypedDef_IsEqualByValueAsADictionaryKey()
    {
        var first = ReceiptDefFactory.Instance.Deconstruct(new ReceiptDef { Id = Harness.PublisherId });
        var dictionary = new Dictionary<UntypedDef, int> { [first] = 1 };

        Assert.True(dictionary.ContainsKey(new UntypedDef("Receipt", JObject.Parse($"{{\"Id\":\"{Harness.PublisherId}\"}}"))));
        Assert.False(dictionary.ContainsKey(new UntypedDef("ReceiptItem", first.Content)));
    }

    [Fact]
    public void Construct_OfAnotherDefsContentGivesDefaults()
    {
        var receipt = ReceiptDefFactory.Instance.Deconstruct(new ReceiptDef { Id = Guid.NewGuid() });
        var item = Singleton<UniversalDocumentItemDefFactory>.Instance;

        Assert.False(item.Verify(receipt));
        Assert.Equal(Guid.Empty, item.Construct(receipt).DocumentId);
        Assert.Equal(0u, item.Construct(new UntypedDef("Other", JObject.Parse("{\"Position\":\"x\"}"))).Position);
    }

    [Fact]
    public async Task LockManager_RefusesAHeldKeyUntilItIsFreed()
    {
        var manager = new InMemoryLockManager();

        var held = await manager.TryAcquire("key", TimeSpan.FromMinutes(1));
        await Assert.ThrowsAsync<LockNotAcquiredException>(() => manager.TryAcquire("key"));

        held.Dispose();
        (await manager.TryAcquire("key")).Dispose();
        await manager.TryAcquire("expired", TimeSpan.Zero);
        (await manager.TryAcquire("expired")).Dispose();
    }
}
