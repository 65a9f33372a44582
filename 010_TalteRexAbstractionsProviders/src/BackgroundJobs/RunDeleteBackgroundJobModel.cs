/*
 * Carries the identifier of a job to delete, never null by default.
 */
namespace TalteRex.Abstractions.Providers.BackgroundJobs
{
    public class RunDeleteBackgroundJobModel
    {
        public string JobId { get; set; } = "";
    }
}
