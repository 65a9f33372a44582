/*
 * Background-job provider action names, reached through an extension on ProviderActions that
 * ignores its argument and returns a new instance on each call. The fields are writable, so a
 * change on one instance does not reach other instances or later calls.
 */
namespace TalteRex.Abstractions.Providers.BackgroundJobs;

using TalteRex.Abstractions.Core;

public class BackgroundJobsProviderActions
{
  public string Install = $"OBROVIK_PROVIDER_BACKGROUND_JOBS_INSTALL";
  public string RunReccuringBackgoundJob = $"OBROVIK_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_BACKGOUND_JOB";
  public string TrackJob = $"OBROVIK_PROVIDER_BACKGROUND_JOBS_TRACK_JOB";
  public string GetTrackedJobs = $"OBROVIK_PROVIDER_BACKGROUND_JOBS_GET_TRACKED_JOBS";
  public string SetTrackedJobStatus = $"OBROVIK_PROVIDER_BACKGROUND_JOBS_SET_TRACKED_JOB_STATUS";
}

public static class BackgroundJobsProviderActionsExtension
{
  public static BackgroundJobsProviderActions BackgroundJobs(this ProviderActions ev)
  {
    return new BackgroundJobsProviderActions();
  }
}
