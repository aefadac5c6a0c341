/*
 * Registers the three early reward processors as scoped implementations of IEarlyRewardProcessor,
 * so resolving IEnumerable<IEarlyRewardProcessor> yields one instance of each per scope, in this
 * order.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Campaigns.Processing.RewardProcessing.Early;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddEarlyRewardProcessors(this IServiceCollection services) {
        return services
            .AddScoped<IEarlyRewardProcessor, BacktrackingFixedCashbackProcessor>()
            .AddScoped<IEarlyRewardProcessor, BacktrackingPercentCashbackProcessor>()
            .AddScoped<IEarlyRewardProcessor, PercentOfCheapestPositionCashbackProcessor>();
    }
}
