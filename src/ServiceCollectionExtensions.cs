/*
 * Registers the whole campaign processing pipeline with dependency injection by chaining each
 * stage's registration extension, then adds DocumentProcessor as a scoped service. The stages run
 * from campaign seeding and locking through input, progress, ladder and reward processing to
 * output. Early reward processors come before output processors and late ones after them. Each
 * extension returns the collection, which lets the calls chain.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.Campaigns.Processing.CalculationGroupsTranslation;
using Platform.Campaigns.Processing.CampaignSeeding;
using Platform.Campaigns.Processing.CustomerProgressProcessing;
using Platform.Campaigns.Processing.InputProcessing;
using Platform.Campaigns.Processing.LadderProcessing;
using Platform.Campaigns.Processing.Locking;
using Platform.Campaigns.Processing.ObjectExtraction;
using Platform.Campaigns.Processing.OutputProcessing;
using Platform.Campaigns.Processing.PreviousCalculationRestoration;
using Platform.Campaigns.Processing.RewardProcessing.Early;
using Platform.Campaigns.Processing.RewardProcessing.Late;

namespace Platform.Campaigns.Processing;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCampaignProcessing(this IServiceCollection services)
    {
        return services.AddCampaignSeeders()
            .AddLocking()
            .AddPreviousCalculationRestorer()
            .AddObjectExtractors()
            .AddInputProcessors()
            .AddCalculationGroupTranslators()
            .AddCustomerProgressProcessors()
            .AddLadderProcessors()
            .AddEarlyRewardProcessors()
            .AddOutputProcessors()
            .AddLateRewardProcessors()
            .AddScoped<DocumentProcessor>();
    }
}
