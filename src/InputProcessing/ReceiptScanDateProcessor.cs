/*
 * Declines the document as too old on either of two grounds. The first is that its scan time lies
 * too many days from its creation time. The second is that its scan day lies too many days after
 * the campaign's effective finish. Limits come from Def, and any limit Def leaves unset is filled
 * from the publisher's settings. A limit still null after that counts as satisfied.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Core.Extensions;
using Platform.Campaigns.Primitives.Defs.InputProcessors.ReceiptScanDate;
using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Shims.Customers;
using Platform.Campaigns.Shims.PublisherSettings;

namespace Platform.Campaigns.Processing.InputProcessing;

/// <summary>
/// Проверить дату заполнения заявки
/// </summary>
public class ReceiptScanDateProcessor : InputProcessor<ReceiptScanDateDef, ReceiptScanDateDefFactory>
{
    private readonly IReceiptScanningDateSettingsRetriever _settingsRetriever;
    private readonly ICampaignPermissionRetriever _permissionRetriever;
    private const string DeclineReason = "tooOldDocument";

    public ReceiptScanDateProcessor(
        IReceiptScanningDateSettingsRetriever settingsRetriever,
        ICampaignPermissionRetriever permissionRetriever)
    {
        _settingsRetriever = settingsRetriever;
        _permissionRetriever = permissionRetriever;
    }

    public override async Task ProcessAsync(Context.Context @in, CancellationToken ct = default)
    {
        // The document must carry ScannedAt, because Nullable.Value throws otherwise. Taking
        // DateTime drops the offset.
        var scannedAt = @in.Document.ScannedAt!.Value.DateTime;
        var documentCreatedAt = @in.Document.CreatedAt;
        var receiptDate = documentCreatedAt.ToMoscowTimeZone().ToUniversalTime();

        var maximumDaysBetweenRequestAndReceiptDate = Def.MaximumDaysBetweenRequestAndReceiptDate;
        var maximumDaysBetweenRequestAndCampaignFinishDate = Def.MaximumDaysBetweenRequestAndCampaignFinishDate;

        if (!maximumDaysBetweenRequestAndReceiptDate.HasValue ||
            !maximumDaysBetweenRequestAndCampaignFinishDate.HasValue)
        {
            // Settings are fetched only when Def leaves at least one limit unset.
            var settings = await _settingsRetriever.GetAsync(@in.Customer.PublisherId, ct);

            // Если не включена серверная обработка
            if (!settings.IsCommonValidationSupported &&
                !maximumDaysBetweenRequestAndReceiptDate.HasValue &&
                !maximumDaysBetweenRequestAndCampaignFinishDate.HasValue)
            {
                // Skips all checks only when settings lack common validation and Def sets neither
                // limit. If Def sets one limit, the other is still taken from settings.
                return;
            }

            maximumDaysBetweenRequestAndReceiptDate ??= settings.RequestAndReceiptDateMaximumDays;
            maximumDaysBetweenRequestAndCampaignFinishDate ??= settings.RequestAndCampaignFinishDateMaximumDays;
        }

        // TimeSpan.Days truncates, and Abs ignores direction. With a limit of 3, a gap of 3 days
        // 23 hours gives 3 and passes, while 4 days 1 hour gives 4 and fails.
        var maximumDaysBetweenRequestAndReceiptDateIsSatisfied = maximumDaysBetweenRequestAndReceiptDate switch
        {
            null => true,
            _ => Math.Abs((scannedAt - receiptDate).Days) <= maximumDaysBetweenRequestAndReceiptDate.Value,
        };

        bool maximumDaysBetweenRequestAndCampaignFinishDateIsSatisfied;
        if (maximumDaysBetweenRequestAndCampaignFinishDate is null)
        {
            maximumDaysBetweenRequestAndCampaignFinishDateIsSatisfied = true;
        }
        else
        {
            // Округление, потому что мы должны ориентроваться на то, в какой день пользователь заполнял заявку, а не на то,
            // в какой момент времени пользователь заполнял заявку
            var scannedAtDay = scannedAt.Date;

            var campaignFinishDateByPermissionRetriever = await RetrieveCampaignFinishDate(@in, scannedAt, ct);

            // Both sides are whole days. A scan 5 days after the finish day fails a limit of 3. A
            // scan on or before that day gives zero or less and always passes.
            maximumDaysBetweenRequestAndCampaignFinishDateIsSatisfied = (scannedAtDay - campaignFinishDateByPermissionRetriever.Date).Days <=
                                                                        maximumDaysBetweenRequestAndCampaignFinishDate.Value;
        }

        if (!maximumDaysBetweenRequestAndReceiptDateIsSatisfied || !maximumDaysBetweenRequestAndCampaignFinishDateIsSatisfied)
        {
            @in.Campaign.Decline(DeclineReason);
        }
    }


    /// <summary>
    /// Returns the earlier of two dates: the campaign finish, and the start of the denied
    /// permission that is actual at scan time. With no such start, it returns the campaign finish.
    /// </summary>
    private async Task<DateTimeOffset> RetrieveCampaignFinishDate(Context.Context @in, DateTime scannedAt, CancellationToken ct)
    {
        var campaignPermissionStartDate = await _permissionRetriever.GetActualDeniedPermissionStartDate(
            @in.Campaign.Id, @in.Customer.PublisherId, @in.Customer.CustomerId, scannedAt, ct);

        // Ограничиваем конец действия разрешения временем конца акции:
        // если конец разрешения приходится на время после конца акции, подставляем конец акции
        var campaignFinishDateByPermissionRetriever = campaignPermissionStartDate is not null && campaignPermissionStartDate < @in.Campaign.FinishedAt
            ? campaignPermissionStartDate.Value
            : @in.Campaign.FinishedAt;
        return campaignFinishDateByPermissionRetriever;
    }
}
