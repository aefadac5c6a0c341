/*
 * Registers six object extractors as scoped implementations of IObjectExtractor, so each DI scope
 * gets its own instances. Resolving IEnumerable<IObjectExtractor> yields them in the order they
 * are registered here. The collection is returned so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.Campaigns.Processing.ObjectExtraction.UniversalDocumentItem;
using Platform.Campaigns.Processing.ObjectExtraction.UniversalDocument;
using Platform.Campaigns.Processing.ObjectExtraction.SameAsOther;
using Platform.Campaigns.Processing.ObjectExtraction.Receipt;
using Platform.Campaigns.Processing.ObjectExtraction.AdditionalCampaign;
using Platform.Campaigns.Processing.ObjectExtraction.ReceiptItem;

namespace Platform.Campaigns.Processing.ObjectExtraction;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddObjectExtractors(
        this IServiceCollection services) 
    {
        // Adding another extractor needs only one more line like these; its place in the list sets
        // its place in the resolved sequence.
        services.AddScoped<IObjectExtractor, ReceiptObjectExtractor>();
        services.AddScoped<IObjectExtractor, ReceiptItemObjectExtractor>();
        services.AddScoped<IObjectExtractor, UniversalDocumentObjectExtractor>();
        services.AddScoped<IObjectExtractor, UniversalDocumentItemObjectExtractor>();
        services.AddScoped<IObjectExtractor, AdditionalCampaignObjectExtractor>();
        services.AddScoped<IObjectExtractor, SameAsOtherObjectExtractor>();
        return services;
    }
}
