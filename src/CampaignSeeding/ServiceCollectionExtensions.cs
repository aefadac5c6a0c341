/*
 * Registers the receipt seeder and the previous-calculation seeder as scoped services, one
 * instance of each per DI scope.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Campaigns.Processing.CampaignSeeding;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCampaignSeeders(this IServiceCollection services)
    {
        services
            .AddScoped<ICampaignSeeder, ReceiptCampaignSeeder>()
            .AddScoped<IPreviousCalculationCampaignSeeder, PreviousCalculationReceiptCampaignSeeder>();
        return services;
    }
}
