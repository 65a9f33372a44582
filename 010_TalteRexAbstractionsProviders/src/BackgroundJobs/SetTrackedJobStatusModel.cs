/*
 * Sets a tracked job's status, addressed by its Guid record id.
 */
namespace TalteRex.Abstractions.Providers.BackgroundJobs
{
    public class SetTrackedJobStatusModel
    {
        public Guid Id { get; set; }
        public string Status { get; set; } = "";
    }
}
