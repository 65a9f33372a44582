/*
 * Wraps one nullable action request that starts as null and has no default.
 */
namespace TalteRex.Abstractions.Providers.BackgroundJobs;

using System.ComponentModel.DataAnnotations;
using TalteRex.Abstractions.Core;


public class RunEnqueueBackgroundJobModel
{
  public TalteRexComponentActionRequest? ActionRequest { get; set; }
}
