/*
 * Entry points for background-job operations. Each takes a dynamic argument bound at run time, so
 * a missing member fails only when it is accessed.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.BackgroundJobs
{
    public interface IBackgroundJobsProvider
    {
        /// <summary>
        /// The recurring and enqueue calls return a plain Task, so their callers get no APIResult
        /// back.
        /// </summary>
        Task RunReccuringBackgoundJob(dynamic obj);
        Task<APIResult> RunScheduleBackgroundJob(dynamic obj);
        Task RunEnqueueBackgoundJob(dynamic obj);
        Task<APIResult> RunDeleteBackgroundJob(dynamic obj);
        Task<APIResult> TrackJob(dynamic obj);
        Task<APIResult> GetTrackedJobs(dynamic obj);
        Task<APIResult> SetTrackedJobStatus(dynamic obj);
    }
}
