/*
 * Registers the choose-field processor as a scoped calculation-groups translator, so each DI scope
 * resolves its own instance.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Campaigns.Processing.CalculationGroupsTranslation;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCalculationGroupTranslators(this IServiceCollection services)
    {
        services
            .AddScoped<ICalculationGroupsTranslator, ChooseFieldTranslationProcessor>();
        return services;
    }
}
