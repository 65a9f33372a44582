/*
 * The identity plugin's root: its code and provider, the services it is built with, the
 * constants and small helpers the other parts share, the cookie sign-in scheme that turns the
 * session cookie it issues into the request's user, and the session actions ResumeLastSession,
 * GetUserInformation and LoadSessionUsingJwt.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Abstractions.Providers.Hash;
using TalteRex.Plugin.Authentication.Identity.Extensions;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    private readonly IHWSEntitlements _obrovikEntitlements;

    private const string PluginCode = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY";
    private const string AuthenticationProviderCode = "OBROVIK_PROVIDER_AUTHENTICATION";

    // Standard role names and the scope of instance-wide roles.
    private const string AdminRoleName = "Admin";
    private const string UserRoleName = "User";
    private const string OrganizationAdminRoleName = "Organization Admin";
    private const string SystemAdministratorRoleName = "System Administrator";
    private const string InstanceRoleScope = "Instance";

    /// <summary>The identity provider name the provider records for a password account.</summary>
    private const string LocalIdentityProvider = "dorravel";
    private const string MfaSecretEncryptionKeyName = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_MFA_SECRET";

    // Organization invitations.
    private const string InvitationPending = "PENDING";
    private const string InvitationAccepted = "ACCEPTED";
    private const string InvitationDeclined = "DECLINED";
    private const string InvitationRevoked = "REVOKED";
    private const int InvitesPerUserPerDay = 50;
    private const string OrganizationInvitationTemplate = "Organization Invitation";
    private const string CanInviteEntitlement = "OBROVIK_ORGANIZATION_CAN_INVITE";
    private const string MaxMembersEntitlement = "OBROVIK_ORGANIZATION_MAX_MEMBERS";
    private const int MaxOrganizationNameLength = 100;

    // Request header and items of the organization a request works in.
    private const string OrganizationHeader = "X-OBROVIK-Organization";
    private const string VerifiedOrganizationItem = "OBROVIK_VERIFIED_ORGANIZATION";
    private const string ResolvingOrganizationItem = "OBROVIK_RESOLVING_ORGANIZATION";
    private const string AdministratorMembershipKey = "IsAdministratorMembership";

    private const int MaxUserSearchResults = 20;
    private const int MaxListUsersPage = 500;
    private const int JwtSecretKeyByteLength = 32;
    private const string BackgroundJobsScheduleAction = "OBROVIK_PROVIDER_BACKGROUND_JOBS_RUN_SCHEDULE_BACKGOUND_JOB";

    public IdentityAuthenticationPlugin(
        IComponentContext componentContext,
        ILogger<IdentityAuthenticationPlugin> logger,
        IHttpContextAccessor contextAccessor,
        IHWSEntitlements obrovikEntitlements)
    {
        _componentContext = componentContext;
        _logger = logger;
        _contextAccessor = contextAccessor;
        _obrovikEntitlements = obrovikEntitlements;
    }

    public override string GetCode() => PluginCode;

    public override string GetProvider() => AuthenticationProviderCode;

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Registers the cookie scheme GetUserInfo signs in with, as the default scheme, so the session
    /// cookie becomes the request's user (with its Sub, UserId and OrganizationId claims) for as
    /// long as its session exists. Runs before the plugin is constructed.
    /// </summary>
    public override IServiceCollection ConfigureServices(IServiceCollection services, bool isProduction)
    {
        string scheme = TalteRexCookie.AccessToken.ToString();
        services.AddAuthentication(scheme).AddCookie(scheme, options =>
        {
            options.Cookie.Name = scheme;
            options.Cookie.HttpOnly = true;
            options.Cookie.SameSite = SameSiteMode.Lax;
            options.SlidingExpiration = false;
            // A session ended by logout or revocation no longer has its refresh-token row, so its
            // cookie stops counting as a signed-in user.
            options.Events.OnValidatePrincipal = async context =>
            {
                var plugin = context.HttpContext.RequestServices.GetServices<ITalteRexPlugin>()
                    .OfType<IdentityAuthenticationPlugin>().FirstOrDefault();
                Guid.TryParse(context.Principal?.FindFirst(JWTClaimTypes.UserId.ToString())?.Value, out Guid userId);
                Guid.TryParse(context.Principal?.FindFirst(ClaimTypes.Sid)?.Value, out Guid sid);
                if (plugin == null || await plugin.IsSessionRevokedAsync(userId, sid))
                {
                    context.RejectPrincipal();
                }
            };
            options.Events.OnRedirectToLogin = context =>
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Task.CompletedTask;
            };
            options.Events.OnRedirectToAccessDenied = context =>
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return Task.CompletedTask;
            };
        });
        return services;
    }

    /// <summary>
    /// Picks a session up again from the signed-in user or the refresh cookie and issues fresh
    /// tokens and cookies for it.
    /// </summary>
    public async Task<APIResult> ResumeLastSession()
    {
        try
        {
            HttpContext? httpContext = _contextAccessor.HttpContext;
            Guid userId = ResolveCurrentUserId(httpContext);
            if (httpContext == null || userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult();
            }
            var user = await GetUserFromDatabase(userId);
            if (user == null)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
            }
            string? refreshToken = httpContext.Request.Cookies[TalteRexCookie.RefreshToken.ToString()];
            APIResult resumed = await GetUserInfo(user, httpContext, true, true, refreshToken);
            return resumed.Success ? SuccessCodes.Get().Authentication().LAST_SESSION_SUCCESS.GetAPIResult(resumed.Data) : resumed;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>The signed-in user's profile, roles and organizations, without new tokens.</summary>
    public async Task<APIResult> GetUserInformation()
    {
        HttpContext? httpContext = _contextAccessor.HttpContext;
        Guid userId = ResolveCurrentUserId(httpContext);
        return userId == Guid.Empty
            ? ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult()
            : await LoadUserInformationAsync(userId, httpContext);
    }

    /// <summary>The profile of the user a validated token named, without new tokens.</summary>
    public async Task<APIResult> LoadSessionUsingJwt(Guid Id)
    {
        return Id == Guid.Empty
            ? ErrorCodes.Get().Authentication().ACCESS_TOKEN_NOT_VALID.GetAPIResult()
            : await LoadUserInformationAsync(Id, _contextAccessor.HttpContext);
    }

    private async Task<APIResult> LoadUserInformationAsync(Guid userId, HttpContext? httpContext)
    {
        var user = await GetUserFromDatabase(userId);
        if (user == null)
        {
            return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
        }
        APIResult information = await GetUserInfo(user, httpContext, false, false);
        return information.Success ? SuccessCodes.Get().Authentication().USER_LOADED.GetAPIResult(information.Data) : information;
    }

    /// <summary>The user row with this id, or null when there is none.</summary>
    private async Task<Dictionary<string, object>?> GetUserFromDatabase(Guid userId)
    {
        if (userId == Guid.Empty)
        {
            return null;
        }
        APIResult result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS",
            new List<DatabaseQuerySearchItem> { new() { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId } });
        return result.Success && result.Data is List<Dictionary<string, object>> { Count: > 0 } rows ? rows[0] : null;
    }

    /// <summary>The address the request came from, or an empty string.</summary>
    private static string GetClientIp(HttpContext? httpContext)
        => httpContext?.Connection?.RemoteIpAddress?.ToString() ?? "";

    /// <summary>A setting of the authentication provider read as a boolean; anything but true is false.</summary>
    private bool GetAuthBoolConfig(string key, bool defaultValue = false)
    {
        string value = GetAuthStringConfig(key);
        return bool.TryParse(value, out bool parsed) ? parsed : defaultValue;
    }

    /// <summary>A setting of the authentication provider as text.</summary>
    private string GetAuthStringConfig(string key, string defaultValue = "")
    {
        object? value = _componentContext.Config.GetConfig(AuthenticationProviderCode, key)
            .ConfigureAwait(false).GetAwaiter().GetResult();
        return string.IsNullOrWhiteSpace(value?.ToString()) ? defaultValue : value.ToString()!;
    }

    /// <summary>The email templates through the email provider.</summary>
    private Task<APIResult> GetEmailTemplatesResult()
        => _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Email().GetEmailTemplates,
        });

    /// <summary>
    /// A password stored as an older unsalted hash is hashed again, in the hash provider's current
    /// form, once the user has proved it.
    /// </summary>
    private async Task UpgradePasswordHashIfLegacyAsync(Dictionary<string, object?> userRecord, string? password)
    {
        string stored = userRecord.GetValueOrDefault("Password")?.ToString() ?? "";
        if (string.IsNullOrEmpty(password) || stored.StartsWith("$pbkdf2-", StringComparison.Ordinal)
            || !Guid.TryParse(userRecord.GetValueOrDefault("Id")?.ToString(), out Guid userId))
        {
            return;
        }
        APIResult hashed = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Hash().Hash,
            Data = new HashRequestModel { Text = password },
        });
        if (hashed.Success && !string.IsNullOrEmpty(hashed.Data?.ToString()))
        {
            await UpdateRecordsByConditionsAsync("OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                EqualsCondition("Id", userId),
                new Dictionary<string, object> { { "Password", hashed.Data.ToString()! } });
        }
    }

    /// <summary>A signing key must hold at least JwtSecretKeyByteLength bytes.</summary>
    private static bool IsValidJwtSecretKeyLength(string secretKey)
        => System.Text.Encoding.UTF8.GetByteCount(secretKey) >= JwtSecretKeyByteLength;
}
