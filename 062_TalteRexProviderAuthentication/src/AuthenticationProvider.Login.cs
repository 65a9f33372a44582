/*
 * Sends authentication requests to a single authentication plugin. Each loosely typed request
 * object is first turned into its model, with empty defaults for missing input. CallPlugin picks
 * the plugin and turns any exception into an error result, so callers receive results instead of
 * exceptions. GetInformation merges what every provider plugin reports, then applies
 * external-login settings from configuration and environment on top. OnAppReady schedules
 * recurring session cleanup through the background jobs provider, and CreateRootUser hashes a
 * password and writes the first user and its identity record through database actions.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Hash;
using TalteRex.Provider.Authentication.Extensions;
using System.Security.Claims;
using TalteRex.Abstractions.Providers.BackgroundJobs;

namespace TalteRex.Provider.Authentication;

public partial class AuthenticationProvider : TalteRexProviderBase, IAuthenticationProvider
{
    /// <summary>
    /// Supplies the plugins, configuration, environment variables and action runner that every
    /// method here depends on.
    /// </summary>
    private readonly IComponentContext _componentContext;
    private readonly ILogger<AuthenticationProvider> _logger;

    /// <summary>
    /// Hashes the password, inserts the user row, then ensures an actor row and records a local
    /// identity. Only the hash step and the user insert can make the call fail. Any exception,
    /// including a missing Username, Fullname or Email key, ends in a GENERIC error result carrying
    /// the exception message.
    /// </summary>
    private async Task<APIResult> CreateRootUser(Dictionary<string, object?>? userData, IComponentContext componentContext)
    {
        try
        {
            // Use the configured root user id (OBROVIK_ROOT_USER_ID) when set.
            var configuredId = componentContext.Environment.GetEnv("OBROVIK_ROOT_USER_ID");
            Guid fixedId = Guid.Empty;
            if (!string.IsNullOrEmpty(configuredId))
            {
                // If parsing fails, TryParse leaves fixedId as Guid.Empty, so an unparsable value
                // behaves the same as an unset one and a new id is generated below.
                Guid.TryParse(configuredId, out fixedId);
            }
            Console.WriteLine("root user");
            Console.WriteLine(fixedId);
            if (userData == null)
            {
                throw new Exception("User data is missing");
            }
            if (!userData.ContainsKey("Password"))
            {
                throw new Exception("Password is missing for root user creation");
            }

            // Example: with OBROVIK_ROOT_USER_ID unset, each call gets a fresh Guid; with a valid Guid
            // configured, that exact value becomes the root user's Id.
            var userId = fixedId == Guid.Empty ? Guid.NewGuid() : fixedId;

            // Hash password via Hash provider
            var hashAction = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Hash().Hash,
                Data = new HashRequestModel
                {
                    Text = userData["Password"]?.ToString() ?? string.Empty
                }
            };

            Console.WriteLine($"[CreateRootUser] Hash action='{hashAction.Action}' passwordLen={(userData["Password"]?.ToString() ?? "").Length}");
            var hashResult = await componentContext.Actions.RunAction(hashAction);
            Console.WriteLine($"[CreateRootUser] Hash result Success={hashResult.Success} ErrorCode={hashResult.ErrorCode} Message={hashResult.Message} Additional={hashResult.AdditionalErrorInformation} DataNull={hashResult.Data == null} DataType={(hashResult.Data)?.GetType().Name}");
            // A successful result with no Data also counts as failure, because the hash text is
            // needed for the stored Password column.
            if (!hashResult.Success || (hashResult.Data == null))
            {
                throw new Exception($"Password hashing failed: {hashResult.ErrorCode} {hashResult.Message} {hashResult.AdditionalErrorInformation}");
            }
            // The stored password is the hash provider's output converted to text; the plain
            // password never reaches the insert.
            string hashedPassword = hashResult.Data.ToString() ?? "";

            // These keys are read with the indexer, so a dictionary lacking any of them throws
            // KeyNotFoundException and reaches the outer catch. The root user is marked as e-mail
            // verified from the start.
            var insertUserData = new Dictionary<string, object?>
            {
                { "Id", userId },
                { "Username", userData["Username"] },
                { "Fullname", userData["Fullname"] },
                { "Email", userData["Email"] },
                { "Password", hashedPassword },
                { "EmailVerified", true },
                { "CreatedOn", DateTime.UtcNow }
            };

            var insertAction = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                    Data = insertUserData
                }
            };

            var insertResult = await componentContext.Actions.RunAction(insertAction);
            // A failed insert is returned unchanged, so the actor and identity steps run only
            // after the user row exists.
            if (!insertResult.Success)
            {
                return insertResult;
            }

            // Ensure the root user's actor row exists.
            try
            {
                // Failures here are only logged as warnings; the root user creation still reports
                // the insert's success.
                var ensureRootActor = new TalteRexComponentActionRequest
                {
                    Action = "OBROVIK_CORE_ENSURE_USER_ACTOR",
                    Data = new Dictionary<string, object?> { { "UserId", userId } }
                };
                var rootActorResult = await componentContext.Actions.RunAction(ensureRootActor);
                if (!rootActorResult.Success)
                {
                    _logger.LogWarning("[Actors] OBROVIK_CORE_ENSURE_USER_ACTOR for root user {User} failed: {Code} {Message}", userId, rootActorResult.ErrorCode, rootActorResult.Message);
                }
            }
            catch (Exception actorEx)
            {
                _logger.LogWarning(actorEx, "[Actors] OBROVIK_CORE_ENSURE_USER_ACTOR for root user {User} failed", userId);
            }

            // Writing the Id back into the caller's dictionary lets the caller read the generated
            // or configured id after the call.
            userData["Id"] = userId;

            // Record the root user's local identity.
            try
            {
                var rootSubject = userId.ToString();
                // The subject is the user id as a string. The key joins provider and subject, so a
                // user with id G gets ProviderSubjectKey "dorravel:G".
                var rootIdentityData = new Dictionary<string, object?>
                {
                    { "User", userId },
                    { "Provider", "dorravel" },
                    { "Subject", rootSubject },
                    { "ProviderSubjectKey", "dorravel:" + rootSubject }
                };
                var rootIdentityAction = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                        Data = rootIdentityData
                    }
                };
                // A failed result is logged as a warning here; an exception leads to the warning
                // below.
                var rootIdentityResult = await componentContext.Actions.RunAction(rootIdentityAction);
                if (!rootIdentityResult.Success)
                {
                    _logger.LogWarning("Failed to record root user's local identity: {Code} {Message}", rootIdentityResult.ErrorCode, rootIdentityResult.Message);
                }
            }
            catch (Exception idEx)
            {
                _logger.LogWarning(idEx, "Failed to record root user's local identity");
            }

            // Ensure userData has Id available
            userData["Id"] = userId;
            return insertResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating root user");
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Plugins are queried in the order GetProviderPlugins returns them. When two report the same
    /// key, the later plugin's value wins.
    /// </summary>
    public override async Task<Dictionary<string, object?>> GetInformation()
    {
        Dictionary<string, object?> pluginsInfo = new Dictionary<string, object?>();
        var plugins = _componentContext.GetProviderPlugins();
        foreach (var plugin in plugins)
        {
            try
            {
                var info = await plugin.GetInformation();
                if (info != null)
                {
                    foreach (var kvp in info)
                    {
                        pluginsInfo[kvp.Key] = kvp.Value;
                    }
                }
            }
            catch (Exception)
            {
                // A plugin that throws contributes nothing, and the others are still merged.
                continue;
            }
        }
        // Applied last, so the two external-login keys from config or environment replace any
        // values plugins reported under those names.
        ApplyExternalLoginConfig(pluginsInfo);
        return pluginsInfo;
    }

    // Adds the external login flag and URL from config; environment values override them.
    private void ApplyExternalLoginConfig(Dictionary<string, object?> info)
    {
        var envName = OBROVIKConfiguration.Get().Provider().Authentication().AuthenticationProviderUseExternal;
        var urlName = OBROVIKConfiguration.Get().Provider().Authentication().AuthenticationProviderUseExternalUrl;

        // The config value must parse with bool.TryParse, such as "true" or "False"; anything else
        // leaves the key as the plugins set it. The async lookup is waited on synchronously
        // because this method is not async.
        var cfgUseExternal = _componentContext.Config.GetConfig(GetCode(), envName).ConfigureAwait(false).GetAwaiter().GetResult();
        if (cfgUseExternal != null && bool.TryParse(cfgUseExternal.ToString(), out var useExternal))
        {
            info["OBROVIK_PROVIDER_AUTHENTICATION_USE_EXTERNAL"] = useExternal;
        }
        var cfgUrl = _componentContext.Config.GetConfig(GetCode(), urlName).ConfigureAwait(false).GetAwaiter().GetResult();
        if (cfgUrl != null && !string.IsNullOrWhiteSpace(cfgUrl.ToString()))
        {
            info["OBROVIK_PROVIDER_AUTHENTICATION_USE_EXTERNAL_URL"] = cfgUrl.ToString();
        }

        // Example: config "true" and OBROVIK_USE_EXTERNAL "false" gives false. OBROVIK_USE_EXTERNAL "yes"
        // fails to parse, so the config value of true stays.
        var envUseExternal = _componentContext.Environment.GetEnv("OBROVIK_USE_EXTERNAL");
        if (!string.IsNullOrWhiteSpace(envUseExternal) && bool.TryParse(envUseExternal, out var envUseExternalValue))
        {
            info["OBROVIK_PROVIDER_AUTHENTICATION_USE_EXTERNAL"] = envUseExternalValue;
        }
        var envUrl = _componentContext.Environment.GetEnv("OBROVIK_USE_EXTERNAL_URL");
        if (!string.IsNullOrWhiteSpace(envUrl))
        {
            info["OBROVIK_PROVIDER_AUTHENTICATION_USE_EXTERNAL_URL"] = envUrl;
        }
    }

    public AuthenticationProvider(IComponentContext componentContext, ILogger<AuthenticationProvider> logger)
    {
        // Missing dependencies are rejected at construction with InvalidOperationException, so the
        // methods never need to null-check these fields.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in AuthenticationProvider.");
        _logger = logger ?? throw new InvalidOperationException("Logger must be provided via factory in AuthenticationProvider.");
    }

    /// <summary>
    /// Every public operation runs through here, so plugin selection and error mapping live in one
    /// place.
    /// </summary>
    public async Task<APIResult> CallPlugin(Func<IAuthenticationProviderPlugin, Task<APIResult>> func)
    {
        try
        {
            // Only plugins implementing the authentication interface count. With none, the call
            // returns PLUGIN_NOT_FOUND before func runs.
            var authPlugins = _componentContext.GetProviderPlugins().OfType<IAuthenticationProviderPlugin>().ToList();
            if (!authPlugins.Any())
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("");
            }

            // Use the default authentication plugin; fall back to the first.
            IAuthenticationProviderPlugin? plugin =
                (_componentContext.GetProviderDefaultPlugin() as IAuthenticationProviderPlugin)
                ?? authPlugins.First();
            if (plugin == null)
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("");
            }

            // A result returned by the plugin, whether success or failure, is passed back
            // unchanged.
            return await func(plugin);
        }
        catch (Exception ex)
        {
            // Any exception, from plugin selection or from the plugin itself, is written to the
            // console. It then returns PLUGIN_NOT_FOUND, so a plugin's own exception looks the
            // same as a missing plugin to the caller.
            Console.WriteLine("[Error] " + ex.ToString());
            return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("Plugin call failed");
        }
    }

    public override async Task OnAppReady()
    {
        // The cron expression comes from this provider's configuration. The cast below needs it to
        // be a string or null; any other type throws.
        var cronTime = await _componentContext.Config.GetConfig(
            GetCode(),
            OBROVIKConfiguration.Get().Provider().Authentication().AuthenticationProviderAutoCleanOldSessionsCron).ConfigureAwait(false);
        // The job's action is CleanOldSessions, which reaches the plugin through the
        // CleanOldSessions method at the end of this class.
        var recurringJobModel = new RunReccuringBackgoundJobModel
        {
            JobName = "CleanOldSession",
            ActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().CleanOldSessions
            },
            Cron = (string)cronTime
        };

        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().BackgroundJobs().RunReccuringBackgoundJob,
            Data = recurringJobModel
        };
        // The scheduling result is not checked; a failed registration leaves cleanup unscheduled
        // without an exception here.
        await _componentContext.Actions.RunAction(actionRequest);
        await Task.Delay(1000);
    }

    public async Task<APIResult> Signup(object obj)
    {
        SignupModel requestData = obj.DeserializeSingleValue<SignupModel>();
        // A request that deserializes to null is replaced by an empty model, so the plugin always
        // receives a non-null SignupModel.
        return await CallPlugin(async (plugin) => await plugin.Signup(requestData ?? new SignupModel()));
    }

    public async Task<APIResult> ResumeLastSession()
    {
        var trace = System.Diagnostics.Stopwatch.StartNew();
        Console.WriteLine($"[AuthTrace] AuthenticationProvider.ResumeLastSession START");
        // The console lines before and after record the total elapsed milliseconds, including
        // plugin selection.
        var r = await CallPlugin(async (plugin) => await plugin.ResumeLastSession());
        Console.WriteLine($"[AuthTrace] AuthenticationProvider.ResumeLastSession done success={r.Success} +{trace.ElapsedMilliseconds}ms TOTAL");
        return r;
    }

    public async Task<APIResult> GetUserInformation()
    {
        return await CallPlugin(async (plugin) => await plugin.GetUserInformation());
    }
    public async Task<APIResult> Login(object obj)
    {
        var trace = System.Diagnostics.Stopwatch.StartNew();
        Console.WriteLine($"[AuthTrace] AuthenticationProvider.Login START");
        LoginModel requestData = obj.DeserializeSingleValue<LoginModel>();
        // Missing username, e-mail or password fields reach the plugin as empty strings, not
        // nulls.
        var r = await CallPlugin(async (plugin) => await plugin.Login(requestData?.Username ?? "", requestData?.Email ?? "", requestData?.Password ?? ""));
        Console.WriteLine($"[AuthTrace] AuthenticationProvider.Login done success={r.Success} +{trace.ElapsedMilliseconds}ms TOTAL");
        return r;
    }


    public async Task<APIResult> LoginSSO(object obj, ActionCallerContext actionCallerContext)
    {
        LoginSSOModel requestData = obj.DeserializeSingleValue<LoginSSOModel>();
        // The caller context is passed through untouched so the plugin can see who started the SSO
        // login.
        return await CallPlugin(async (plugin) => await plugin.LoginSSO(requestData ?? new LoginSSOModel(), actionCallerContext));
    }

    public async Task<APIResult> CreateLinkIntent(object obj)
    {
        CreateLinkIntentModel requestData = obj.DeserializeSingleValue<CreateLinkIntentModel>();
        return await CallPlugin(async (plugin) => await plugin.CreateLinkIntent(requestData ?? new CreateLinkIntentModel()));
    }

    public async Task<APIResult> LinkExternalIdentity(object obj, ActionCallerContext actionCallerContext)
    {
        LinkExternalIdentityModel requestData = obj.DeserializeSingleValue<LinkExternalIdentityModel>();
        return await CallPlugin(async (plugin) => await plugin.LinkExternalIdentity(requestData ?? new LinkExternalIdentityModel(), actionCallerContext));
    }

    /// <summary>
    /// Resolves the user id from the JWT principal through GetUserId. If that yields no Data, such
    /// as after a plugin error, the plugin receives Guid.Empty.
    /// </summary>
    public async Task<APIResult> LoadSessionUsingJwt(ClaimsPrincipal user)
    {
        GetUserIdModel getUserIdModel = new GetUserIdModel { User = user };
        var userIdResult = GetUserId(getUserIdModel);
        var userId = userIdResult.Data != null ? (Guid)userIdResult.Data : Guid.Empty;
        return await CallPlugin(async (plugin) => await plugin.LoadSessionUsingJwt(userId));
    }

    public APIResult GetUserId(object obj)
    {
        GetUserIdModel requestData = obj.DeserializeSingleValue<GetUserIdModel>();
        // The plugin's synchronous GetUserId is wrapped in a completed task so it can reuse
        // CallPlugin's selection and error mapping, and the result is then waited on. A null
        // principal is replaced by an empty ClaimsPrincipal.
        return CallPlugin(async (plugin) => await Task.FromResult(plugin.GetUserId(requestData?.User ?? new ClaimsPrincipal()))).GetAwaiter().GetResult();
    }

    public APIResult GetRoleIds(object obj)
    {
        GetRoleIdsModel requestData = obj.DeserializeSingleValue<GetRoleIdsModel>();
        // Same pattern as GetUserId: synchronous plugin call, empty principal when none is given,
        // errors mapped by CallPlugin.
        return CallPlugin(async (plugin) => await Task.FromResult(plugin.GetRoleIds(requestData?.User ?? new ClaimsPrincipal()))).GetAwaiter().GetResult();
    }

    public APIResult GetScopes(object obj)
    {
        GetScopesModel requestData = obj.DeserializeSingleValue<GetScopesModel>();
        // Same pattern as GetRoleIds, returning the plugin's scopes for the principal.
        return CallPlugin(async (plugin) => await Task.FromResult(plugin.GetScopes(requestData?.User ?? new ClaimsPrincipal()))).GetAwaiter().GetResult();
    }

    public async Task<APIResult> Logout()
    {
        return await CallPlugin(async (plugin) => await plugin.Logout());
    }

    public async Task<object> RefreshToken(object obj)
    {
        RefreshTokenModel requestData = obj.DeserializeSingleValue<RefreshTokenModel>();
        // Declared as returning object, so callers receive the APIResult boxed and must cast to
        // read it.
        return await CallPlugin(async (plugin) => (APIResult)await plugin.RefreshToken(requestData ?? new RefreshTokenModel()));
    }

    // PASSWORD
    public async Task<APIResult> ResetPassword(object obj)
    {
        ResetPasswordModel request = obj.DeserializeSingleValue<ResetPasswordModel>();
        // An empty ResetPasswordModel stands in when the request cannot be deserialized.
        return await CallPlugin(async (plugin) => await plugin.ResetPassword(request ?? new ResetPasswordModel()));
    }

    public async Task<APIResult> ChangePassword(object obj)
    {
        ChangePasswordModel request = obj.DeserializeSingleValue<ChangePasswordModel>();
        return await CallPlugin(async (plugin) => await plugin.ChangePassword(request ?? new ChangePasswordModel()));
    }

    public async Task<APIResult> ResetEmail(object obj)
    {
        ResetEmailModel request = obj.DeserializeSingleValue<ResetEmailModel>();
        // Only the token goes to the plugin; a missing request or token becomes an empty string.
        return await CallPlugin(async (plugin) => await plugin.ResetEmail(request?.Token ?? ""));
    }

    public Task CleanOldSessions()
    {
        // The plugin method returns no result, so success is reported as a plain Success=true
        // result. Exceptions become CallPlugin's error result instead of faulting the returned
        // task.
        return CallPlugin(async (plugin) =>
        {
            await plugin.CleanOldSessions();
            return new APIResult { Success = true };
        });
    }
}
