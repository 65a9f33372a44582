/*
 * Names an action to check. ComponentCode may be null, and ActionName defaults to empty.
 */
namespace TalteRex.Abstractions.Providers.Authorization;

public class IsActionAllowedModel
{
  public string? ComponentCode { get; set; }
  public string ActionName { get; set; } = "";
}
