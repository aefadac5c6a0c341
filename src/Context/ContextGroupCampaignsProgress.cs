/*
 * Keeps a running long total for each pair of campaign code and property name, so repeated updates
 * to the same pair add up.
 */
namespace Platform.Campaigns.Processing.Context;

public sealed class ContextGroupCampaignsProgress
{
    /// <summary>
    /// Record equality makes keys with the same code and property hit the same entry.
    /// </summary>
    private record ValueKey(string CampaignCode, string Property);

    private readonly Dictionary<ValueKey, long> _progressMap;

    public ContextGroupCampaignsProgress()
    {
        _progressMap = new Dictionary<ValueKey, long>();
    }

    public void UpdateGroupProgress(string campaignCode, string property, long value)
    {
        var key = new ValueKey(campaignCode, property);
        if (_progressMap.TryGetValue(key, out var progress))
        {
            _progressMap[key] = progress + value;
        }
        else
        {
            _progressMap[key] = value;
        }
    }

    /// <summary>
    /// A pair that was never updated reads as 0; updates of 3 and 4 read as 7.
    /// </summary>
    public long GetGroupProgress(string campaignCode, string property) =>
        _progressMap.TryGetValue(new ValueKey(campaignCode, property), out var progress) ? progress : 0;
}
