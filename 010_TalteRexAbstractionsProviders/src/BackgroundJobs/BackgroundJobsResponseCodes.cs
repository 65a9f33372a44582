/*
 * Supplies the success results for background-job operations: recurring scheduling, one-off
 * scheduling, enqueueing and deletion. The extension method hangs a BackgroundJobs() accessor on
 * SuccessCodes, which returns a holder whose readonly fields carry these codes.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.BackgroundJobs
{
    public class BackgroundJobsSuccessCodes
    {
      /// <summary>
      /// Each code sets Code to the field name, Message to the same name behind a provider prefix,
      /// and Type to the shared area name. No extra information is attached.
      /// </summary>
      public readonly SuccessCode RECURRING_JOB_SCHEDULED_SUCCESSFULLY = new SuccessCode
      {
          Code = "RECURRING_JOB_SCHEDULED_SUCCESSFULLY",
          Message = "OBROVIK_PROVIDER_BACKGROUND_JOBS_RECURRING_JOB_SCHEDULED_SUCCESSFULLY",
          AdditionalSuccessInformation = null,
          Type = "BackgroundJobs"
      };

      public readonly SuccessCode JOB_SCHEDULED_SUCCESSFULLY = new SuccessCode
      {
          Code = "JOB_SCHEDULED_SUCCESSFULLY",
          Message = "OBROVIK_PROVIDER_BACKGROUND_JOBS_JOB_SCHEDULED_SUCCESSFULLY",
          AdditionalSuccessInformation = null,
          Type = "BackgroundJobs"
      };

      public readonly SuccessCode JOB_ENQUEUED_SUCCESSFULLY = new SuccessCode
      {
          Code = "JOB_ENQUEUED_SUCCESSFULLY",
          Message = "OBROVIK_PROVIDER_BACKGROUND_JOBS_JOB_ENQUEUED_SUCCESSFULLY",
          AdditionalSuccessInformation = null,
          Type = "BackgroundJobs"
      };

      public readonly SuccessCode JOB_DELETED_SUCCESSFULLY = new SuccessCode
      {
          Code = "JOB_DELETED_SUCCESSFULLY",
          Message = "OBROVIK_PROVIDER_BACKGROUND_JOBS_JOB_DELETED_SUCCESSFULLY",
          AdditionalSuccessInformation = null,
          Type = "BackgroundJobs"
      };

  }

    public static class BackgroundJobsSuccessCodeExtension
    {
        /// <summary>
        /// The receiver is not read, and every call builds a new holder, so each caller gets its
        /// own code instances.
        /// </summary>
        public static BackgroundJobsSuccessCodes BackgroundJobs(this SuccessCodes sc)
        {
            return new BackgroundJobsSuccessCodes();
        }
    }
}
