/*
 * Scheduler contract in which jobs arrive as expression trees rather than delegates, so an
 * implementation can read the target method and arguments. Every call returns an APIResult
 * synchronously.
 */
using TalteRex.Abstractions.Core;
using System.Linq.Expressions;

namespace TalteRex.Abstractions.Providers.BackgroundJobs
{
    public interface IBackgroundJobsProviderPlugin
    {
        APIResult Schedule<T>(Expression<Action<T>> expression, string delay);
        APIResult Delete(string jobId);
        APIResult Enqueue<T>(Expression<Action<T>> expression);
        APIResult Recurring<T>(string jobName, Expression<Action<T>> expression, string cron);
    }
}
