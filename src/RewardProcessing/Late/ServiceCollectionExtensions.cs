/*
 * Adds no services and returns the collection as is, so registration calls can chain.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Campaigns.Processing.RewardProcessing.Late;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddLateRewardProcessors(this IServiceCollection services)
    {
        return services;
    }
}
