/*
 * Carries one job identifier as text, empty until set.
 */
namespace TalteRex.Abstractions.Providers.BackgroundJobs;

public class RunDeleteBackgroundJobModel
{
  public string JobId { get; set; } = "";
}
