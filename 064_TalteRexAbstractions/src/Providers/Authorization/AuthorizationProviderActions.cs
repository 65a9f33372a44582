/*
 * Authorization action names, reached through an extension on ProviderActions that ignores its
 * argument. The fields are writable, but each call returns a new instance, so a change made to one
 * copy reaches no other.
 */
namespace TalteRex.Abstractions.Providers.Authorization;

using TalteRex.Abstractions.Core;

public class AuthorizationProviderActions
{
  public string PreRunActionAuthCheck = $"OBROVIK_PROVIDER_AUTHORIZATION_PRE_RUN_ACTION_AUTH_CHECK";
  public string IsActionAllowed = $"OBROVIK_PROVIDER_AUTHORIZATION_IS_ACTION_ALLOWED";
  public string GetAllowedActions = $"OBROVIK_PROVIDER_AUTHORIZATION_GET_ALLOWED_ACTIONS";
  public string GetAllowedActionsForUser = $"OBROVIK_PROVIDER_AUTHORIZATION_GET_ALLOWED_ACTIONS_FOR_USER";
}

public static class AuthorizationProviderActionsExtension
{
  public static AuthorizationProviderActions Authorization(this ProviderActions ev)
  {
    return new AuthorizationProviderActions();
  }
}
