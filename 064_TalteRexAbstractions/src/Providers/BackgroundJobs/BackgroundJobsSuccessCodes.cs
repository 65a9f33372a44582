/*
 * Four background-job success codes. Each has a Code equal to its field name, a Message made of
 * that name with the provider prefix, and the Type BackgroundJobs. They are instance fields, built
 * afresh whenever the extension creates a new set.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.BackgroundJobs
{
  public class BackgroundJobsSuccessCodes
  {
    public readonly SuccessCode RECURRING_JOB_SCHEDULED_SUCCESSFULLY = new()
    {
      Code = "RECURRING_JOB_SCHEDULED_SUCCESSFULLY",
      Message = "OBROVIK_PROVIDER_BACKGROUND_JOBS_RECURRING_JOB_SCHEDULED_SUCCESSFULLY",
      Type = "BackgroundJobs"
    };

    public readonly SuccessCode JOB_SCHEDULED_SUCCESSFULLY = new()
    {
      Code = "JOB_SCHEDULED_SUCCESSFULLY",
      Message = "OBROVIK_PROVIDER_BACKGROUND_JOBS_JOB_SCHEDULED_SUCCESSFULLY",
      Type = "BackgroundJobs"
    };

    public readonly SuccessCode JOB_ENQUEUED_SUCCESSFULLY = new()
    {
      Code = "JOB_ENQUEUED_SUCCESSFULLY",
      Message = "OBROVIK_PROVIDER_BACKGROUND_JOBS_JOB_ENQUEUED_SUCCESSFULLY",
      Type = "BackgroundJobs"
    };

    public readonly SuccessCode JOB_DELETED_SUCCESSFULLY = new()
    {
      Code = "JOB_DELETED_SUCCESSFULLY",
      Message = "OBROVIK_PROVIDER_BACKGROUND_JOBS_JOB_DELETED_SUCCESSFULLY",
      Type = "BackgroundJobs"
    };
  }

  public static class BackgroundJobsSuccessCodeExtension
  {
    /// <summary>
    /// Ignores its SuccessCodes argument and returns a new set on each call, so codes taken from
    /// two calls are different objects.
    /// </summary>
    public static BackgroundJobsSuccessCodes BackgroundJobs(this SuccessCodes sc)
    {
      return new();
    }
  }
}
