/*
 * Defines the only background-jobs error code, for a delay value in the wrong format, built from a
 * prefixed identifier, its short name and a third string.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.BackgroundJobs;

public class BackgroundJobsErrorCodes
{
    public readonly ErrorCode INVALID_DELAY_FORMAT = new ErrorCode(
        "OBROVIK_PROVIDER_BACKGROUND_JOBS_INVALID_DELAY_FORMAT",
        "INVALID_DELAY_FORMAT",
        "BackgrounJobs"
    );
}
