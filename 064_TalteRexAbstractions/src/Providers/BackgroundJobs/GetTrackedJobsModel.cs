/*
 * Query values for tracked jobs. Each one is nullable, so an unset value stays null.
 */
namespace TalteRex.Abstractions.Providers.BackgroundJobs;

public class GetTrackedJobsModel
{
  public string? Tag { get; set; }
  public Guid? UserId { get; set; }
  public string? Status { get; set; }
}
