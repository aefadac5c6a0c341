/*
 * Checks each input rule of a campaign by running receipts, and sometimes a universal document,
 * through Harness. Most tests use RunInput, which makes a one-campaign harness with the rule as
 * its only input and processes Receipt(60) unless another receipt is given. A rule that rejects
 * the whole document shows up in DeclineReasons, while a rule that drops single item groups shows
 * up in Reasons and in the progress that remains. Tests that need stored state, such as customers,
 * publisher settings or earlier receipts, build a harness themselves and process several documents
 * against it.
 */
using Platform.Campaigns.Primitives;
using Platform.Campaigns.Primitives.Documents.Universal;
using Platform.Campaigns.Shims.Customers;
using static Tests.Harness;

namespace Tests;

public class InputRuleTests
{
    /// <summary>
    /// Carries only Id, CreatedAt and Total, so rules that need receipt fields find nothing to
    /// check.
    /// </summary>
    private static readonly UniversalDocument Universal = new() { Id = Guid.NewGuid(), CreatedAt = Date, Total = 60 };

    private static readonly Platform.Campaigns.Primitives.UntypedDef[] UniversalObjects = [Def("UniversalDocumentExtraction")];

    [Fact]
    public async Task ExcludeOzonPrepaid_DeclinesOnlyTheOzonAdvanceReceipt()
    {
        // The item name has surrounding spaces and the INN differs from the default; the second
        // receipt has neither and is expected to pass.
        var advance = Receipt([Item(60, name: " Получение аванса ")], inn: "7704217370");

        Assert.Equal(["ozonPrepaidReceipt"], (await RunInput(Def("ExcludeOzonPrepaid"), advance)).DeclineReasons);
        Assert.Empty((await RunInput(Def("ExcludeOzonPrepaid"), Receipt([Item(60, name: "Получение аванса")]))).DeclineReasons);
    }

    [Fact]
    public async Task MultiplyAmount_ScalesEachUnit()
    {
        // A ratio of 2 turns 60 into 120, which fills the first stage's goal of 100 and leaves 20
        // for the second stage.
        Assert.Equal([100m, 20m], TrackProgress(await RunInput(Def("MultiplyAmount", new { Ratio = 2 }), Receipt(60))));
    }

    [Fact]
    public async Task Age18Plus_DeclinesACustomerNotKnownToBeAdult()
    {
        // No customer is stored, so no birth date is known and the rule declines.
        Assert.Equal(["notAge18Plus"], (await RunInput(Def("Age18Plus"))).DeclineReasons);
        // Setup stores the customer with a 1990 birth date before the campaign runs.
        var adult = await RunInput(Def("Age18Plus"), setup: h =>
            h.Store.Data.Customers.Add(new() { PublisherId = PublisherId, CustomerId = CustomerId, BirthDate = new DateTime(1990, 1, 1) }));
        Assert.Empty(adult.DeclineReasons);
    }

    [Fact]
    public async Task Inn_IncludesOrExcludesTheListedInnsAndDeclinesOtherDocuments()
    {
        // The default receipt's INN is 7701234567, so Include passes and Exclude declines.
        Assert.Empty((await RunInput(Def("Inn", new { Inns = new[] { "7701234567" }, Mode = "Include" }))).DeclineReasons);
        Assert.Equal(["documentInnNotAllowed"], (await RunInput(Def("Inn", new { Inns = new[] { "7701234567" }, Mode = "Exclude" }))).DeclineReasons);

        var harness = new Harness();
        harness.Campaign(objects: UniversalObjects, inputs: [Def("Inn", new { Inns = new[] { "x" }, Mode = "Exclude" })]);
        // The Exclude list names an unrelated INN, yet the universal document, which has no INN,
        // is still declined.
        Assert.Equal(["documentInnNotAllowed"], (await harness.ProcessOne(Universal)).DeclineReasons);
    }

    [Fact]
    public async Task KktList_ChecksTheReceiptsKktAgainstTheStoredLists()
    {
        // Stores a list named list that holds kkt-1, the default receipt's KktRegId.
        Action<Harness> lists = h => h.Store.Data.KktLists["list"] = ["kkt-1"];

        Assert.Empty((await RunInput(Def("KktList", new { KktListIds = new[] { "list" }, Mode = "Include" }), setup: lists)).DeclineReasons);
        Assert.Equal(["excludedByKktList"], (await RunInput(Def("KktList", new { KktListIds = new[] { "list" }, Mode = "Exclude" }), setup: lists)).DeclineReasons);
        // Without the stored list, an Include on it declines the receipt.
        Assert.Equal(["excludedByKktList"], (await RunInput(Def("KktList", new { KktListIds = new[] { "list" }, Mode = "Include" }))).DeclineReasons);
    }

    [Fact]
    public async Task PriceForSingleItem_DeclinesGroupsOutsideTheBounds()
    {
        // Bounds of 50 to 70 keep only the 60 item; 40 and 80 become the two declined objects.
        var result = await RunInput(Def("PriceForSingleItem", new { Minimum = 50, Maximum = 70 }), Receipt(40, 60, 80));

        Assert.Equal([60m], TrackProgress(result));
        Assert.Equal(2, result.DeclinedObjects.Count);
        Assert.Equal(["priceConstraintsNotMet"], Reasons(result));
    }

    [Fact]
    public async Task ReceiptScanDate_DeclinesAScanTooFarFromTheReceiptOrTheCampaignFinish()
    {
        // The receipt is scanned one day after its creation, so a limit of 0 days declines it and
        // a limit of 5 passes it.
        Assert.Equal(["tooOldDocument"], (await RunInput(Def("ReceiptScanDate", new { MaximumDaysBetweenRequestAndReceiptDate = 0 }))).DeclineReasons);
        Assert.Empty((await RunInput(Def("ReceiptScanDate", new { MaximumDaysBetweenRequestAndReceiptDate = 5 }))).DeclineReasons);
    }

    [Fact]
    public async Task ReceiptScanDate_FillsLimitsFromPublisherSettingsAndEndsTheCampaignAtADenialStart()
    {
        var harness = new Harness();
        // The publisher setting allows 0 days between the scan and the campaign's finish; with the
        // finish a year after Date, the first receipt still passes.
        harness.Store.Data.Publishers.Add(new()
        {
            PublisherId = PublisherId,
            ReceiptScanningDateSettings = new() { IsCommonValidationSupported = true, RequestAndCampaignFinishDateMaximumDays = 0 }
        });
        var campaign = harness.Campaign(inputs: [Def("ReceiptScanDate")]);
        Assert.Empty((await harness.ProcessOne(Receipt(60))).DeclineReasons);

        // After a denial dated three days before Date is stored for this campaign, the same kind
        // of receipt is declined as too old.
        harness.Store.Data.Customers.Add(new()
        {
            PublisherId = PublisherId, CustomerId = CustomerId,
            Permissions = [new(campaign.Id, CampaignPermission.Denied, Date.AddDays(-3))]
        });
        Assert.Equal(["tooOldDocument"], (await harness.ProcessOne(Receipt(60))).DeclineReasons);
    }

    [Fact]
    public async Task MaxConsiderableTotalQuantity_KeepsTheFirstGroupsUpToTheMaximum()
    {
        // Each item has quantity 1, so a maximum of 1 keeps only the first group of 10 and
        // declines the other two.
        var result = await RunInput(Def("MaxConsiderableTotalQuantity", new { Maximum = 1 }), Receipt(10, 20, 30));

        Assert.Equal([10m], TrackProgress(result));
        Assert.Equal(["maxConsiderableTotalQuantityReached"], Reasons(result));

        // A cap on the reward branch leaves the progress groups alone.
        var rewardCap = await RunInput(Def("MaxConsiderableTotalQuantity", new { Maximum = 0, Branch = PipelineBranchType.Reward }), Receipt(10));
        Assert.Equal([10m], TrackProgress(rewardCap));
        Assert.Empty(Reasons(rewardCap));
    }

    [Fact]
    public async Task MaxConsiderableTotalAmount_ScalesTheCrossingGroupAndDeclinesTheRest()
    {
        // Groups are counted in order: the first 60 fits, the second is cut to 40 so the total is
        // exactly 100, and the third is declined.
        var result = await RunInput(Def("MaxConsiderableTotalAmount", new { Maximum = 100 }), Receipt(60, 60, 60));

        Assert.Equal([60m, 40m], TrackProgress(result));
        Assert.Equal(["priceConstraintsNotMet"], Reasons(result));
    }

    [Theory]
    [InlineData("CymelioCardNumber")]
    [InlineData("LorriTiaCard")]
    public async Task ExternalCardCheck_RequestsFirstThenDecidesOnTheResponse(string rule)
    {
        var harness = new Harness();
        harness.Campaign(inputs: [Def(rule)]);
        var receipt = Receipt(60);

        // With no response given, the run returns one request named after the rule, changes no
        // track and stores none.
        var first = await harness.ProcessOne(receipt);
        var request = Assert.Single(first.ExternalProcessingRequests);
        Assert.Equal(rule + "Request", request.TypeName);
        Assert.Empty(first.ChangedTracks);
        Assert.Empty(harness.Store.Data.Tracks);

        // A negative response declines with the rule name in lower camel case plus NotValidated;
        // for example, CymelioCardNumber gives cymelioCardNumberNotValidated.
        var invalid = await harness.ProcessOne(receipt, responses: [new(rule + "Response", Newtonsoft.Json.Linq.JObject.FromObject(new { IsValid = false }))]);
        Assert.Equal([char.ToLower(rule[0]) + rule[1..] + "NotValidated"], invalid.DeclineReasons);

        // The same receipt with a positive response is accepted and changes one track.
        var valid = await harness.ProcessOne(receipt, responses: [new(rule + "Response", Newtonsoft.Json.Linq.JObject.FromObject(new { IsValid = true }))]);
        Assert.Single(valid.ChangedTracks);

        var universal = new Harness();
        universal.Campaign(objects: UniversalObjects, inputs: [Def(rule)]);
        Assert.NotEmpty((await universal.ProcessOne(Universal)).DeclineReasons);
    }

    [Fact]
    public async Task Permission_DenyOthersDeclinesADenialAndAllowOthersAnythingButAnAllowance()
    {
        // With no customer stored, DenyOthers passes and AllowOthers declines.
        Assert.Empty((await RunInput(Def("Permission", new { Mode = "DenyOthers" }))).DeclineReasons);
        Assert.Equal(["noPermission"], (await RunInput(Def("Permission", new { Mode = "AllowOthers" }))).DeclineReasons);

        var harness = new Harness();
        var campaign = harness.Campaign(inputs: [Def("Permission", new { Mode = "AllowOthers" })]);
        // An allowance dated a day before Date and a denial dated a day after it; the receipt,
        // created at Date, is expected to pass.
        harness.Store.Data.Customers.Add(new()
        {
            PublisherId = PublisherId, CustomerId = CustomerId,
            Permissions = [new(campaign.Id, CampaignPermission.Allowed, Date.AddDays(-1)), new(campaign.Id, CampaignPermission.Denied, Date.AddDays(1))]
        });
        Assert.Empty((await harness.ProcessOne(Receipt(60))).DeclineReasons);
    }

    [Fact]
    public async Task TaxationType_AllowsOnlyReceiptsWithinTheAllowedSet()
    {
        // The default receipt has taxation type 1.
        Assert.Empty((await RunInput(Def("TaxationType", new { Allowed = new[] { 1, 2 } }))).DeclineReasons);
        Assert.Equal(["wrongTaxationType"], (await RunInput(Def("TaxationType", new { Allowed = new[] { 2 } }))).DeclineReasons);
    }

    [Fact]
    public async Task Retailer_IncludeAndExcludeLists()
    {
        // The default receipt's RetailerId is the publisher id, so including it passes, while
        // including another id or excluding it declines.
        Assert.Empty((await RunInput(Def("Retailer", new { IncludeRetailerIds = new[] { PublisherId } }))).DeclineReasons);
        Assert.Equal(["documentRetailerIsNotAllowed"], (await RunInput(Def("Retailer", new { IncludeRetailerIds = new[] { Guid.NewGuid() } }))).DeclineReasons);
        Assert.Equal(["documentRetailerIsNotAllowed"], (await RunInput(Def("Retailer", new { ExcludeRetailerIds = new[] { PublisherId } }))).DeclineReasons);
    }

    [Fact]
    public async Task RetailerGroups_NeedOneIncludedGroupAndNoExcludedOne()
    {
        var group = Guid.NewGuid();
        // Built directly because Receipt sets no retailer groups; the default receipt below shows
        // that a receipt without groups fails an include list.
        var grouped = new Platform.Campaigns.Primitives.Documents.RussianFnsReceipt.ReceiptDocument
        {
            Id = Guid.NewGuid(), CreatedAt = Date, Items = [Item(60)], RetailerGroupsIds = [group]
        };

        Assert.Empty((await RunInput(Def("RetailerGroups", new { IncludeRetailerGroupsIds = new[] { group } }), grouped)).DeclineReasons);
        Assert.Equal(["retailerGroupMismatch"], (await RunInput(Def("RetailerGroups", new { IncludeRetailerGroupsIds = new[] { group } }))).DeclineReasons);
        Assert.Equal(["retailerGroupMismatch"], (await RunInput(Def("RetailerGroups", new { ExcludeRetailerGroupsIds = new[] { group } }), grouped)).DeclineReasons);
    }

    [Fact]
    public async Task RetailName_IncludeAndExcludeLists()
    {
        Assert.Empty((await RunInput(Def("RetailName", new { IncludeNames = new[] { "shop" } }))).DeclineReasons);
        Assert.Equal(["retailNameIsNotAllowed"], (await RunInput(Def("RetailName", new { ExcludeNames = new[] { "shop" } }))).DeclineReasons);
    }

    [Fact]
    public async Task PaymentType_DeclinesItemGroupsOrTheWholeCampaign()
    {
        // Two items with payment types 1 and 4 and sums 60 and 70.
        var receipt = Receipt([Item(60, 1, paymentType: 1), Item(70, 2, paymentType: 4)]);

        // As an item campaign, only the type 1 item is dropped, leaving 70; without IsItemCampaign
        // the whole campaign is declined.
        var items = await RunInput(Def("PaymentType", new { IsItemCampaign = true }), receipt);
        Assert.Equal([70m], TrackProgress(items));
        Assert.Equal(["incorrectPaymentType"], Reasons(items));

        Assert.Equal(["incorrectPaymentType"], (await RunInput(Def("PaymentType"), receipt)).DeclineReasons);
        // Listing the receipt's INN in ExcludedInns removes the decline for the same receipt.
        Assert.Empty((await RunInput(Def("PaymentType", new { ExcludedInns = new[] { "7701234567" } }), receipt)).DeclineReasons);
    }

    [Fact]
    public async Task SerialNumber_DeclinesASerialAlreadyUsedOnAnotherReceipt()
    {
        var harness = new Harness();
        harness.Campaign(inputs: [Def("SerialNumber")]);
        var first = Receipt([Item(60, serialNumber: "s1")]);

        // The first receipt with serial s1 counts, and a receipt with a different serial, s2, also
        // passes.
        Assert.Single((await harness.ProcessOne(first)).ChangedTracks);
        Assert.Empty(Reasons(await harness.ProcessOne(Receipt([Item(60, serialNumber: "s2")]))));

        // A later receipt repeating s1 has its item declined as not unique.
        var second = await harness.ProcessOne(Receipt([Item(60, serialNumber: "s1")]));
        Assert.Equal(["productSerialNumberIsNotUnique"], Reasons(second));
    }

    [Fact]
    public async Task SerialNumber_IsRememberedByTheStoreBetweenRuns()
    {
        var harness = new Harness();
        harness.Campaign(inputs: [Def("SerialNumber")]);
        Assert.Empty(Reasons(await harness.ProcessOne(Receipt([Item(60, serialNumber: "SN-1")]))));

        // Saves and reloads the store and rebuilds the services, so the repeated serial is caught
        // from the reloaded data alone.
        harness.Reload();
        Assert.Equal(["productSerialNumberIsNotUnique"], Reasons(await harness.ProcessOne(Receipt([Item(60, serialNumber: "SN-1")]))));
    }
}
