/*
 * Registers each input processor as a scoped IInputProcessor. Resolving the enumerable yields one
 * instance of each per scope, in this registration order. A new processor takes effect only once
 * it is added here, and constructor dependencies such as retrievers and storage must be registered
 * separately.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Campaigns.Processing.InputProcessing;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddInputProcessors(this IServiceCollection services)
    {
        services.AddScoped<IInputProcessor, ExcludeOzonPrepaidProcessor>()
            .AddScoped<IInputProcessor, MultiplyAmountProcessor>()
            .AddScoped<IInputProcessor, Age18PlusProcessor>()
            .AddScoped<IInputProcessor, InnProcessor>()
            .AddScoped<IInputProcessor, KktListProcessor>()
            .AddScoped<IInputProcessor, PriceForSingleItemProcessor>()
            .AddScoped<IInputProcessor, ReceiptScanDateProcessor>()
            .AddScoped<IInputProcessor, MaxConsiderableTotalQuantityProcessor>()
            .AddScoped<IInputProcessor, MaxConsiderableTotalAmountProcessor>()
            .AddScoped<IInputProcessor, CymelioCardNumberProcessor>()
            .AddScoped<IInputProcessor, PermissionProcessor>()
            .AddScoped<IInputProcessor, TaxationTypeProcessor>()
            .AddScoped<IInputProcessor, RetailerProcessor>()
            .AddScoped<IInputProcessor, RetailerGroupsProcessor>()
            .AddScoped<IInputProcessor, RetailNameProcessor>()
            .AddScoped<IInputProcessor, PaymentTypeProcessor>()
            .AddScoped<IInputProcessor, LorriTiaCardProcessor>()
            .AddScoped<IInputProcessor, SerialNumberProcessor>();

        return services;
    }
}
