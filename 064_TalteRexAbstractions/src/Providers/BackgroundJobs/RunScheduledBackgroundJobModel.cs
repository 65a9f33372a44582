/*
 * An action request, created empty by default, and a Delay kept as unparsed text.
 */
namespace TalteRex.Abstractions.Providers.BackgroundJobs;

using System.ComponentModel.DataAnnotations;
using TalteRex.Abstractions.Core;


public class RunScheduledBackgroundJobModel
{
  public TalteRexComponentActionRequest ActionRequest { get; set; } = new();

  public string Delay { get; set; } = "";
}
