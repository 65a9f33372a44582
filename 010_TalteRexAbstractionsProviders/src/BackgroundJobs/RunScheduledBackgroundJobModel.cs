/*
 * Request to run an action once later; Delay is passed as a string, and both properties start
 * non-null.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.BackgroundJobs
{
    public class RunScheduledBackgroundJobModel
    {
        public TalteRexComponentActionRequest ActionRequest { get; set; } = new TalteRexComponentActionRequest();
        public string Delay { get; set; } = "";
    }
}
