/*
 * Holds the one authorization success code, typed Policy. It is reached through an extension on
 * SuccessCodes that ignores its argument and builds a new set on each call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Authorization
{
  public class AuthorizationSuccessCodes
  {
    public readonly SuccessCode DATA_LOADED = new()
    {
      Code = "DATA_LOADED",
      Message = "OBROVIK_PROVIDER_AUTHORIZATION_DATA_LOADED",
      Type = "Policy"
    };
  }

  public static class AuthorizationSuccessCodeExtension
  {
    public static AuthorizationSuccessCodes Authorization(this SuccessCodes sc)
    {
      return new();
    }
  }
}
