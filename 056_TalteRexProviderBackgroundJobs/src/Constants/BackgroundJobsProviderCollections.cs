/*
 * Holds the compile-time name of the storage collection for background jobs.
 */
namespace TalteRex.Provider.Background.Jobs.Constants;

public class BackgroundJobsProviderCollections
{
    public const string Jobs = "OBROVIK_PROVIDER_BACKGROUND_JOBS_JOBS";
}
