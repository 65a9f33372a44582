/*
 * Decides whether the current caller may run a named action, and answers permission queries for
 * the platform. Every real permission decision goes to one authorization plugin chosen by
 * CallPlugin: the configured default when it implements the plugin interface, otherwise the first
 * registered one. Root users skip the plugin and are granted everything; they are recognized from
 * the request's user-id claim or from a supplied user id. PreRunActionAuthCheck is the gate:
 * public actions pass, OAuth2 callers need the action's scope and then the same permission check
 * as everyone else. All outcomes, including failures, come back as APIResult values.
 */
using System.Security.Claims;

using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Provider.Authorization.Extensions;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Provider.Authorization
{
    public class AuthorizationProvider : TalteRexProviderBase, IAuthorizationProvider
    {
        /// <summary>
        /// Supplies the registered plugins, the action catalogue, stored configuration and the
        /// root-user test used throughout.
        /// </summary>
        private readonly IComponentContext _componentContext;
        /// <summary>
        /// Gives access to the current request's principal for the OAuth2 check and the root-caller
        /// test.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        public override bool IsRequired
        {
            get { return true; }
        }

        /// <summary>
        /// This code is also the configuration namespace under which SaveConfiguration stores the
        /// default-plugin setting.
        /// </summary>
        public override string GetCode()
        {
            return "OBROVIK_PROVIDER_AUTHORIZATION";
        }

        /// <summary>
        /// Status is COMPONENT_LOADED when at least one provider plugin is registered and
        /// COMPONENT_NOT_LOADED when none is. No plugin is called.
        /// </summary>
        public override void Load()
        {
            var loaded = true;
            var authorizationPlugins = _componentContext.GetProviderPlugins();
            if (!authorizationPlugins.Any())
            {
                loaded = false;
            }

            Status = loaded
                ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
                : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// Stores which plugin CallPlugin should prefer. A null dictionary is treated as empty. A
        /// missing or blank value, e.g. "  ", stores the first registered plugin's code instead, so
        /// at least one plugin must exist in that case.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            if (configs == null)
            {
                configs = new Dictionary<string, object>();
            }

            var config = OBROVIKConfiguration.Get().Provider().Authorization().AuthorizationProviderDefaultPlugin;

            var authorizationProviderDefaultPlugin = configs.GetValueOrDefault(config)?.ToString();

            if (string.IsNullOrWhiteSpace(authorizationProviderDefaultPlugin) && !_componentContext.GetProviderPlugins().Any())
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }
            // The asynchronous write is waited on here, so the success result is returned only
            // after SetConfig has finished.
            _componentContext.Config.SetConfig(GetCode(), config, string.IsNullOrWhiteSpace(authorizationProviderDefaultPlugin) ? _componentContext.GetProviderPlugins().First().GetCode() : authorizationProviderDefaultPlugin).ConfigureAwait(false).GetAwaiter().GetResult();

            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// No work is done in any phase; COMPONENT_INSTALLED is reported whatever the phase or
        /// user.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
        {
            try
            {
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// As with Install, nothing is removed and COMPONENT_UNINSTALLED is reported for every
        /// phase.
        /// </summary>
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {exception.Message}");
            }
        }

        public AuthorizationProvider(
            IComponentContext componentContext,
            IHttpContextAccessor httpContextAccessor)
        {
            // Both dependencies are checked here, so a missing one fails at construction rather
            // than at the first authorization call.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in AuthorizationProvider");
            _httpContextAccessor = httpContextAccessor ?? throw new InvalidOperationException("IHttpContextAccessor must be provided via factory in AuthorizationProvider");
        }

        /// <summary>
        /// Runs func against the single active authorization plugin. Only plugins implementing
        /// IAuthorizationProviderPlugin count. Any exception, from the plugin lookup or from inside
        /// func, is written to the console and reported as PLUGIN_NOT_FOUND, so callers see every
        /// failure as a non-success result.
        /// </summary>
        public async Task<APIResult> CallPlugin(Func<IAuthorizationProviderPlugin, Task<APIResult>> func)
        {
            try
            {
                var plugins = _componentContext
                    .GetProviderPlugins()
                    .OfType<IAuthorizationProviderPlugin>()
                    .ToList();

                if (!plugins.Any())
                {
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                }

                // The as-cast yields null when no default is set or the default is not an
                // authorization plugin; the first authorization plugin is then used.
                var defaultPlugin = _componentContext.GetProviderDefaultPlugin() as IAuthorizationProviderPlugin;
                var activePlugin = defaultPlugin ?? plugins.First();

                if (activePlugin == null)
                {
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                }

                return await func(activePlugin);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[Error] {e}");
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("Plugin call failed");
            }
        }

        /// <summary>
        /// Order matters: unknown actions are refused first, public actions open without looking at
        /// the caller, OAuth2 callers need scope plus permission, and all others get the permission
        /// check alone.
        /// </summary>
        public async Task<APIResult> PreRunActionAuthCheck(object obj)
        {
            try
            {

                // obj must be a string dictionary with a non-blank "Action" entry; anything else,
                // including null, returns ACTION_NOT_FOUND.
                if (obj is not Dictionary<string, string> source ||
                    !source.TryGetValue("Action", out var targetActionName) ||
                    string.IsNullOrWhiteSpace(targetActionName))
                {
                    return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult();
                }

                // Names are compared case-sensitively, so "getUser" does not find "GetUser", and
                // an unknown name is refused.
                var action = _componentContext.GetAllActions().FirstOrDefault(a => a.Name.Equals(targetActionName, StringComparison.InvariantCulture));
                if (action == null)
                {
                    return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult();
                }

                if (action.IsPublic)
                {
                    Console.WriteLine($"[Authorization][PreRunActionAuthCheck] OPEN action='{targetActionName}'");
                    return SuccessCodes.Get().Core().ACTION_OPEN.GetAPIResult();
                }

                var user = _httpContextAccessor.HttpContext?.User;

                var isOAuth2 = user.IsOAuth2Principal();
                Console.WriteLine($"[Authorization][PreRunActionAuthCheck] action='{targetActionName}' AuthType='{user?.Identity?.AuthenticationType}' IsAuthenticated={user?.Identity?.IsAuthenticated} IsOAuth2={isOAuth2}");

                if (isOAuth2)
                {
                    // OAuth2 path: scope check first, then the permission check.
                    string? componentCode = null;

                    // This call only learns the action's component code through the captured
                    // variable; the APIResult of CallPlugin itself is discarded.
                    await CallPlugin(plugin =>
                    {
                        componentCode = plugin.GetComponentCode(targetActionName);
                        return Task.FromResult(SuccessCodes.Get().Authorization().DATA_LOADED.GetAPIResult());
                    });

                    // The required scope is built from the component code and the action name, and
                    // it must be among the token's granted scopes.
                    var requiredScope = ActionScopeHelper.FormatScope(componentCode, targetActionName);
                    var grantedScopes = ActionScopeHelper.GetScopes(user);
                    Console.WriteLine($"[Authorization][PreRunActionAuthCheck] OAuth2 scope check required='{requiredScope}' granted=[{string.Join(' ', grantedScopes)}]");
                    if (!ActionScopeHelper.HasScope(grantedScopes, requiredScope))
                    {
                        Console.WriteLine($"[Authorization][PreRunActionAuthCheck] DENY INSUFFICIENT_SCOPE for '{targetActionName}'");
                        return ErrorCodes.Get().Authorization().INSUFFICIENT_SCOPE
                            .GetAPIResult($"Required scope: {requiredScope}. Granted: {string.Join(' ', grantedScopes)}");
                    }

                    // Scope is right; now verify the user actually has this permission.
                    var permissionResult = await CheckAction(targetActionName);
                    // CheckAction also lets root callers through, so a root OAuth2 caller still
                    // needs the scope but no plugin permission.
                    if (!permissionResult.Success)
                    {
                        Console.WriteLine($"[Authorization][PreRunActionAuthCheck] DENY OAuth2 '{targetActionName}': scope granted but the user lacks the permission");
                        return permissionResult;
                    }

                    Console.WriteLine($"[Authorization][PreRunActionAuthCheck] ALLOW OAuth2 scope for '{targetActionName}'");
                    return SuccessCodes.Get().Authorization().DATA_LOADED.GetAPIResult(new
                    {
                        IsAuthorized = true,
                        RequiredScope = requiredScope,
                        GrantedScopes = grantedScopes.ToList()
                    });
                }
                else
                {
                    // Non-OAuth2 callers skip the scope gate entirely and are judged only by the
                    // permission check below.
                    Console.WriteLine($"[Authorization][PreRunActionAuthCheck] Falling through to PBAC action check for '{targetActionName}' (not OAuth2 principal — send OAuth access_token as Bearer to use scope gate)");
                }

                // PBAC action check through the authorization plugin.
                var result = await CheckAction(targetActionName);
                Console.WriteLine($"[Authorization][PreRunActionAuthCheck] PBAC result Success={result.Success} ErrorCode='{result.ErrorCode}' Message='{result.Message}'");
                return result;
            }
            catch (Exception ex)
            {
                // Unwraps to the innermost exception so the message names the root cause. Any
                // failure here becomes UNAUTHORIZED_ACCESS, so an error denies the action.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }

                Console.WriteLine($"[Authorization][PreRunActionAuthCheck] ERROR: {ex}");
                return ErrorCodes.Get().Authorization().UNAUTHORIZED_ACCESS.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// A blank or missing action name returns ACTION_NOT_FOUND. A missing component code
        /// reaches the plugin as an empty string.
        /// </summary>
        public async Task<APIResult> IsActionAllowed(object obj)
        {
            var request = obj.DeserializeSingleValue<IsActionAllowedModel>();
            var actionName = request?.ActionName ?? "";
            if (string.IsNullOrWhiteSpace(actionName))
            {
                return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult();
            }

            return await CheckAction(actionName, request?.ComponentCode);
        }

        /// <summary>
        /// Root callers get the wildcard map without a plugin call. Others get the plugin's answer
        /// for the current caller, wrapped in DATA_LOADED.
        /// </summary>
        public async Task<APIResult> GetAllowedActions()
        {
            if (this.IsRootCaller())
            {
                return SuccessCodes.Get().Authorization().DATA_LOADED.GetAPIResult(RootAllowedActions());
            }

            return await CallPlugin(async plugin =>
            {
                var result = await plugin.GetAllowedActions();
                return SuccessCodes.Get().Authorization().DATA_LOADED.GetAPIResult(result);
            });
        }

        /// <summary>
        /// Unlike GetAllowedActions, root status is tested for the requested user id, not for the
        /// caller.
        /// </summary>
        public async Task<APIResult> GetAllowedActionsForUser(object obj)
        {
            GetAllowedActionsForUserModel? user = obj.DeserializeSingleValue<GetAllowedActionsForUserModel>();
            // A missing request or empty id yields success with an empty map, not an error.
            if (user == null || user.UserId == Guid.Empty)
            {
                return SuccessCodes.Get().Authorization().DATA_LOADED.GetAPIResult(new Dictionary<string, List<string>>());
            }

            if (this._componentContext.Environment.IsRoot(user.UserId))
            {
                return SuccessCodes.Get().Authorization().DATA_LOADED.GetAPIResult(RootAllowedActions());
            }

            return await CallPlugin(async plugin =>
            {
                var result = await plugin.GetAllowedActionsForUser(user);
                return SuccessCodes.Get().Authorization().DATA_LOADED.GetAPIResult(result);
            });
        }

        /// <summary>
        /// A null request, empty user id or blank action name is refused with UNAUTHORIZED_ACCESS.
        /// Root is judged by the requested user id. Otherwise the plugin's IsAuthorized flag
        /// chooses between DATA_LOADED and UNAUTHORIZED_ACCESS.
        /// </summary>
        public async Task<APIResult> HasInstanceAccess(object obj)
        {
            HasInstanceAccessModel? request = obj.DeserializeSingleValue<HasInstanceAccessModel>();
            if (request == null || request.UserId == Guid.Empty || string.IsNullOrWhiteSpace(request.ActionName))
            {
                return ErrorCodes.Get().Authorization().UNAUTHORIZED_ACCESS.GetAPIResult();
            }

            if (this._componentContext.Environment.IsRoot(request.UserId))
            {
                return SuccessCodes.Get().Authorization().DATA_LOADED.GetAPIResult(new AuthorizationResult { IsAuthorized = true });
            }

            return await CallPlugin(async plugin =>
            {
                var result = await plugin.HasInstanceAccess(request.UserId, request.ComponentCode ?? "", request.ActionName);
                return result.IsAuthorized
                    ? SuccessCodes.Get().Authorization().DATA_LOADED.GetAPIResult(result)
                    : ErrorCodes.Get().Authorization().UNAUTHORIZED_ACCESS.GetAPIResult();
            });
        }

        /// <summary>
        /// The plugin's permission map (Read, Write, Update, Delete, Execute, Access) for every
        /// resource of the requested type, as the current caller holds them.
        /// </summary>
        public async Task<APIResult> GetAuthorizationByResourceType(object obj)
        {
            var request = obj.DeserializeSingleValue<GetAuthorizationByResourceTypeModel>();
            return await CallPlugin(async plugin =>
                SuccessCodes.Get().Authorization().DATA_LOADED.GetAPIResult(await plugin.GetAuthorizationByResourceType(request?.ResourceType ?? ResourceType.Collection)));
        }

        /// <summary>
        /// Root answer: a single "*" key listing "*". A new dictionary is built on every call, so
        /// changing one result affects no other.
        /// </summary>
        private static Dictionary<string, List<string>> RootAllowedActions()
        {
            return new Dictionary<string, List<string>>
            {
                ["*"] = new List<string> { "*" }
            };
        }

        /// <summary>
        /// Shared permission test for PreRunActionAuthCheck and IsActionAllowed. Root callers pass
        /// without the plugin. Otherwise the plugin's IsAuthorized flag becomes either DATA_LOADED
        /// carrying the plugin's result or a bare UNAUTHORIZED_ACCESS. A null componentCode is sent
        /// as "".
        /// </summary>
        private async Task<APIResult> CheckAction(string actionName, string? componentCode = null)
        {
            if (this.IsRootCaller())
            {
                return SuccessCodes.Get().Authorization().DATA_LOADED.GetAPIResult(new AuthorizationResult { IsAuthorized = true });
            }

            return await CallPlugin(async plugin =>
            {
                var result = await plugin.IsActionAllowed(componentCode ?? "", actionName);

                return result.IsAuthorized
                    ? SuccessCodes.Get().Authorization().DATA_LOADED.GetAPIResult(result)
                    : ErrorCodes.Get().Authorization().UNAUTHORIZED_ACCESS.GetAPIResult();
            });
        }

        /// <summary>
        /// True only when the current request has a UserID claim that parses to a non-empty Guid
        /// the environment marks as root. No request, no claim, "abc" or the empty Guid all give
        /// false.
        /// </summary>
        private bool IsRootCaller()
        {
            var userIdClaim = _httpContextAccessor.HttpContext?.User?
                .Claims
                .FirstOrDefault(c => c.Type == JWTClaimTypes.UserId.ToString())?
                .Value;

            return Guid.TryParse(userIdClaim, out var userId)
                && userId != Guid.Empty
                && this._componentContext.Environment.IsRoot(userId);
        }
    }
}
