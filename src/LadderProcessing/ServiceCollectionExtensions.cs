/*
 * Registers both ladder processors as scoped services under ILadderProcessor. Resolving all
 * ILadderProcessor services then yields instant first and accumulative second, in registration
 * order.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Campaigns.Processing.LadderProcessing
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddLadderProcessors(this IServiceCollection services)
        {
            return services
                .AddScoped<ILadderProcessor, InstantLadderProcessor>()
                .AddScoped<ILadderProcessor, AccumulativeLadderProcessor>();
        }
    }
}
