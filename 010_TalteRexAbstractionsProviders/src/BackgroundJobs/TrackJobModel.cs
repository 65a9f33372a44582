/*
 * Record registered when a job is tracked: job id, tag, action, and an optional user and run time.
 * Status starts as "Scheduled".
 */
namespace TalteRex.Abstractions.Providers.BackgroundJobs
{
    public class TrackJobModel
    {
        public string JobId { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Action { get; set; } = "";
        public string Status { get; set; } = "Scheduled";
        public Guid? UserId { get; set; }
        public DateTime? RunAt { get; set; }
    }
}
