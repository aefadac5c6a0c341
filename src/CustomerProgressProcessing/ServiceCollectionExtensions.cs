/*
 * Registers both customer-progress processors as scoped services and returns the collection for
 * chaining.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Campaigns.Processing.CustomerProgressProcessing;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCustomerProgressProcessors(this IServiceCollection services)
    {
        return services.AddScoped<CustomerProgressLoader>()
            .AddScoped<LadderSelector>();
    }
}
