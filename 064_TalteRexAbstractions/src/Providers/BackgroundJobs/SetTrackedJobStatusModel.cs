/*
 * Targets a tracked job by Id, which is Guid.Empty until set, with new Status text.
 */
namespace TalteRex.Abstractions.Providers.BackgroundJobs;

public class SetTrackedJobStatusModel
{
  public Guid Id { get; set; }
  public string Status { get; set; } = "";
}
