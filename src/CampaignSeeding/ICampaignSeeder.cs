using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Primitives.Defs.Campaign;

namespace Platform.Campaigns.Processing.CampaignSeeding;

/// <summary>
/// Seeds campaign from processing context.
/// Receipt-based campaign calculation.
/// </summary>
public interface ICampaignSeeder
{
    /// <summary>
    /// Returns the campaigns that apply to the context's document.
    /// </summary>
    Task<IReadOnlyCollection<CampaignDef>> Seed(Context.Context context, CancellationToken ct = default);
}
