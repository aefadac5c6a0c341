/*
 * Registers the output processors as scoped IOutputProcessor services, plus
 * BuyerAddressRewardBlocker as its own scoped service. Resolving IEnumerable<IOutputProcessor>
 * then yields one instance of each per scope, in the order listed here. A processor not added to
 * this chain is never resolved through IOutputProcessor.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Platform.Campaigns.Processing.OutputProcessing.GroupCampaignRestrictions;

namespace Platform.Campaigns.Processing.OutputProcessing;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddOutputProcessors(this IServiceCollection services)
    {
        // Returns the same collection so callers can chain further registrations.
        return services
            .AddScoped<IOutputProcessor, DeclineAllIfDocumentIsUsedForOtherPublisherProcessor>()
            .AddScoped<IOutputProcessor, SqueezeTracksIntoOneProcessor>()
            .AddScoped<IOutputProcessor, DeclineTracksWithoutRewardIncrementsProcessor>()

            // general
            .AddScoped<IOutputProcessor, MaxRewardForOneBuyerAddressProcessor>()
            .AddScoped<IOutputProcessor, MaxTracksForOneDocumentProcessor>()
            .AddScoped<IOutputProcessor, MaxTracksProcessor>()
            .AddScoped<IOutputProcessor, MaxTracksForPeriodProcessor>()
            .AddScoped<IOutputProcessor, ArbitrageProcessor>()
            .AddScoped<IOutputProcessor, MultiplyCashbackProcessor>()
            .AddScoped<IOutputProcessor, MaxTrackCashbackRewardProcessor>()
            .AddScoped<IOutputProcessor, AcceptProcessor>()
            
            // group campaign restrictions
            .AddScoped<IOutputProcessor, MaxRewardProcessor>()
            .AddScoped<IOutputProcessor, MaxNumberOfParticipationsProcessor>()
            
            .AddScoped<BuyerAddressRewardBlocker>()
            ;
    }
}
