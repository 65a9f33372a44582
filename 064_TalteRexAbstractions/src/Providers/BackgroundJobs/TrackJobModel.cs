/*
 * Record of a job to track. Status starts as Scheduled, while UserId and RunAt stay null unless
 * set.
 */
namespace TalteRex.Abstractions.Providers.BackgroundJobs;

public class TrackJobModel
{
  public string JobId { get; set; } = "";
  public string Tag { get; set; } = "";
  public string Action { get; set; } = "";
  public string Status { get; set; } = "Scheduled";
  public Guid? UserId { get; set; }
  public DateTime? RunAt { get; set; }
}
