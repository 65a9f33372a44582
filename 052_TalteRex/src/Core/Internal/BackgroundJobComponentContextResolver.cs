/*
 * Hands background jobs the component context they run actions under: the background-jobs
 * provider's own, so a job's actions are checked against that provider's manifest.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using TalteRex.Core.Interfaces;

namespace TalteRex.Core.Internal;

internal sealed class BackgroundJobComponentContextResolver(IServiceProvider serviceProvider) : IBackgroundJobComponentContextResolver
{
    private const string BackgroundJobsProviderCode = "OBROVIK_PROVIDER_BACKGROUND_JOBS";

    public IComponentContext Resolve()
    {
        var registry = serviceProvider.GetRequiredService<IComponentRegistry>();
        if (registry.GetComponent(BackgroundJobsProviderCode)?.ComponentContext is not { } context)
        {
            // Creating the provider registers it, with its context.
            _ = serviceProvider.GetServices<ITalteRexProvider>().ToList();
            context = registry.GetComponent(BackgroundJobsProviderCode)?.ComponentContext
                ?? throw new TalteRexException(ErrorCodes.Get().Core().CONTEXT_NOT_FOUND);
        }
        return context;
    }
}
