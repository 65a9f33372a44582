/*
 * Wraps the action request to enqueue; unlike the other job models, ActionRequest has no
 * initializer.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.BackgroundJobs
{
    public class RunEnqueueBackgroundJobModel
    {
        public TalteRexComponentActionRequest ActionRequest { get; set; }
    }
}
