using Platform.Campaigns.Processing.Context;
using Platform.Campaigns.Primitives.Defs.Campaign;

namespace Platform.Campaigns.Processing.CampaignSeeding;

/// <summary>
/// Seeds campaign from processing context.
/// Invalidation-based campaign calculation.
/// </summary>
public interface IPreviousCalculationCampaignSeeder
{
    /// <summary>
    /// Returns campaigns previously calculated for the document, excluding those already processed.
    /// </summary>
    IAsyncEnumerable<CampaignDef> Seed(
        Context.Context context,
        IEnumerable<CampaignDef> alreadyProcessedCampaigns,
        CancellationToken ct = default);
}
