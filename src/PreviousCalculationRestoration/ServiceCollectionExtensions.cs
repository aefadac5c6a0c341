/*
 * Registers five object filters as singletons under IPreviousCalculationObjectFilter, plus the
 * restorer as scoped. Asking for IEnumerable of the interface returns all five in the order they
 * are added here.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Platform.Campaigns.Processing.PreviousCalculationRestoration.AdditionalCampaign;

namespace Platform.Campaigns.Processing.PreviousCalculationRestoration;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddPreviousCalculationRestorer(
        this IServiceCollection services
    )
    {
        // With several AddSingleton calls for one interface, resolving a single
        // IPreviousCalculationObjectFilter returns the last one registered,
        // AdditionalCampaignObjectFilter.
        return services
            .AddSingleton<IPreviousCalculationObjectFilter, PreviousCalculationReceiptObjectFilter
            >()
            .AddSingleton<IPreviousCalculationObjectFilter,
                PreviousCalculationReceiptItemObjectFilter>()
            .AddSingleton<IPreviousCalculationObjectFilter,
                PreviousCalculationUniversalDocumentObjectFilter>()
            .AddSingleton<IPreviousCalculationObjectFilter,
                PreviousCalculationUniversalDocumentItemObjectFilter>()
            .AddSingleton<IPreviousCalculationObjectFilter,
                AdditionalCampaignObjectFilter>()
            .AddScoped<PreviousCalculationRestorer>();
    }
}
