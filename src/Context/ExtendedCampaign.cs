/*
 * Wraps a campaign def with a decline flag, the set of decline reasons and the ladder in use.
 */
using Platform.Campaigns.Primitives.Defs.Campaign;
using Platform.Campaigns.Primitives.Defs.Ladders;

namespace Platform.Campaigns.Processing.Context;

public class ExtendedCampaign : CampaignDef
{
    private ISet<string> _declineReasons = new HashSet<string>();

    public IReadOnlyCollection<string> DeclineReasons => _declineReasons as IReadOnlyCollection<string>;
    
    public bool IsDeclined { get; private set; }

    /// <summary>
    /// A decline cannot be undone, and a repeated reason is stored once because reasons live in a
    /// set.
    /// </summary>
    public void Decline(string reason)
    {
        IsDeclined = true;
       _declineReasons.Add(reason);
    }
    
    public LadderUntypedDef? CurrentLadder { get; set; }

    public ExtendedCampaign(CampaignDef campaign) : base(campaign)
    {
    }
}
