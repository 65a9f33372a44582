/*
 * Defines the background-jobs error catalog, which is reached by calling BackgroundJobs() on the
 * Core ErrorCodes type and is built as a new instance on each call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.BackgroundJobs;

public class BackgroundJobsProviderConstants
{
    
}


#region Error codes

public class BackgroundJobsErrorCodes
{
    /// <summary>
    /// Message becomes OBROVIK_PROVIDER_BACKGROUND_JOBS_INVALID_DELAY_FORMAT, while Code keeps the bare
    /// field name.
    /// </summary>
    public readonly ErrorCode INVALID_DELAY_FORMAT = new()
    {
        Code = nameof(INVALID_DELAY_FORMAT),
        Message = "OBROVIK_PROVIDER_BACKGROUND_JOBS_" + nameof(INVALID_DELAY_FORMAT),
        Type = "BackgrounJobs"
    };

    public readonly ErrorCode JOB_NOT_FOUND = new()
    {
        Code = nameof(JOB_NOT_FOUND),
        Message = "OBROVIK_PROVIDER_BACKGROUND_JOBS_" + nameof(JOB_NOT_FOUND),
        Type = "BackgrounJobs"
    };
}

public static class BackgroundJobsErrorCodeExtension
{
    public static BackgroundJobsErrorCodes BackgroundJobs(this ErrorCodes ec)
    {
        return new BackgroundJobsErrorCodes();
    }
}

#endregion
