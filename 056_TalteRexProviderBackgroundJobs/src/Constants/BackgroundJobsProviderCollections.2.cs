/*
 * Holds the fixed collection name string used for background job records.
 */
namespace TalteRex.Provider.Background.Jobs.Constants;

public class BackgroundJobsProviderCollections
{
    public const string Jobs = "OBROVIK_PROVIDER_BACKGROUND_JOBS_JOBS";
}
