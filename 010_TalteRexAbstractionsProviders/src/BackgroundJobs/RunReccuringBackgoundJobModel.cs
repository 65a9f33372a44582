/*
 * Request for a named recurring job: the action to run and a cron string, both initialised so no
 * property starts null.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.BackgroundJobs
{
    public class RunReccuringBackgoundJobModel
    {
        public string JobName { get; set; } = "";
        public TalteRexComponentActionRequest ActionRequest { get; set; } = new TalteRexComponentActionRequest();
        public string Cron { get; set; } = "";
    }
}
