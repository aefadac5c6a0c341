/*
 * Declines the campaign when the calculation holds more than 1000 groups and returns false;
 * exactly 1000 groups passes.
 */
namespace Platform.Campaigns.Processing.InputProcessing.Guard;

public sealed class CampaignObjectsGuard
{
    private const string DeclineReason = "tooManyCampaignObjects";

    public bool Process(Context.Context @in)
    {
        bool campaignObjectsCountIsSatisfied = @in.Calculation.Groups.Count <= 1000;

        if (!campaignObjectsCountIsSatisfied)
        {
            @in.Campaign.Decline(DeclineReason);
        }

        return campaignObjectsCountIsSatisfied;
    }
}
