/*
 * Lists the action names the authorization provider answers to and makes them reachable from
 * ProviderActions through an extension method. InstanceAccess sends HasInstanceAccess as the
 * action of its request.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Authorization
{
    public class AuthorizationProviderActions
    {        
        public string PreRunActionAuthCheck = "OBROVIK_PROVIDER_AUTHORIZATION_PRE_RUN_ACTION_AUTH_CHECK";
        public string IsActionAllowed = "OBROVIK_PROVIDER_AUTHORIZATION_IS_ACTION_ALLOWED";
        public string GetAllowedActions = "OBROVIK_PROVIDER_AUTHORIZATION_GET_ALLOWED_ACTIONS";
        public string GetAllowedActionsForUser = "OBROVIK_PROVIDER_AUTHORIZATION_GET_ALLOWED_ACTIONS_FOR_USER";
        public string HasInstanceAccess = "OBROVIK_PROVIDER_AUTHORIZATION_HAS_INSTANCE_ACCESS";
        public string GetAuthorizationByResourceType = "OBROVIK_PROVIDER_AUTHORIZATION_GET_AUTHORIZATION_BY_RESOURCE_TYPE";
    }

    public static class AuthorizationProviderActionsExtension
    {
        /// <summary>
        /// Builds a new instance on each call, so assigning to one of its fields changes only that
        /// caller's copy.
        /// </summary>
        public static AuthorizationProviderActions Authorization(this ProviderActions ev)
        {
            return new AuthorizationProviderActions();
        }
    }
}
