/*
 * Job name, action request and cron text for a recurring job. The strings start empty and the
 * request starts as a new object.
 */
namespace TalteRex.Abstractions.Providers.BackgroundJobs;

using System.ComponentModel.DataAnnotations;
using TalteRex.Abstractions.Core;


public class RunReccuringBackgoundJobModel
{
  public string JobName { get; set; } = "";

  public TalteRexComponentActionRequest ActionRequest { get; set; } = new();

  public string Cron { get; set; } = "";
}
