/*
 * Makes the background-jobs error codes reachable from ErrorCodes; the receiver is unused, and
 * each call returns a new instance.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.BackgroundJobs;

public static class BackgroundJobsErrorCodeExtension
{
    public static BackgroundJobsErrorCodes BackgroundJobs(this ErrorCodes ec)
    {
        return new BackgroundJobsErrorCodes();
    }
}
