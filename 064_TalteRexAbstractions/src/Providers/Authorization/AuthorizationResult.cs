/*
 * Holds an authorization outcome that starts as denied, with an empty, non-null Conditions
 * dictionary.
 */
namespace TalteRex.Abstractions.Providers.Authorization;

public class AuthorizationResult
{
  public bool IsAuthorized { get; set; }
  public Dictionary<string, object> Conditions { get; set; }

  public AuthorizationResult()
  {
    IsAuthorized = false;
    Conditions = new();
  }
}
