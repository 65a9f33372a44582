/*
 * Exposes the job plugin key name through a BackgroundJobs extension on ProviderOBROVIKConfiguration.
 */
namespace TalteRex.Provider.Background.Jobs.Extensions;

using TalteRex.Abstractions.Core;

public class BackgroundJobsProviderOBROVIKConfiguration
{
    public string BackgroundJobsProviderDefaultPlugin = "OBROVIK_PROVIDER_BACKGROUND_JOBS_DEFAULT_PLUGIN";
}

public static class BackgroundJobsProviderOBROVIKConfigurationExtension
{
    /// <summary>
    /// Each call builds a new instance, so edits to one result never reach later calls.
    /// </summary>
    public static BackgroundJobsProviderOBROVIKConfiguration BackgroundJobs(this ProviderOBROVIKConfiguration ev) => new();
}
