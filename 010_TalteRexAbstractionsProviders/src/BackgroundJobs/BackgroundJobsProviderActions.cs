/*
 * Names the background-jobs actions: installing, running a recurring job, tracking a job, listing
 * tracked jobs and setting their status. The values are mutable instance fields, read through a
 * new instance.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.BackgroundJobs;

public class BackgroundJobsProviderActions
{
    public string Install = "OBROVIK_PROVIDER_BACKGROUND_JOBS_INSTALL";

    public string RunReccuringBackgoundJob = "OBROVIK_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_JOB";

    public string TrackJob = "OBROVIK_PROVIDER_BACKGROUND_JOBS_TRACK_JOB";

    public string GetTrackedJobs = "OBROVIK_PROVIDER_BACKGROUND_JOBS_GET_TRACKED_JOBS";

    public string SetTrackedJobStatus = "OBROVIK_PROVIDER_BACKGROUND_JOBS_SET_TRACKED_JOB_STATUS";
}
