/*
 * Exposes authentication setting key names as public string fields, reached through an
 * Authentication() extension method on ProviderOBROVIKConfiguration. Callers read a field to get its
 * key text. The fields are plain instance fields, not constants, so each object holds its own
 * values.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Authentication.Extensions;

public class AuthenticationProviderOBROVIKConfiguration
{
    public string AuthenticationProviderDefaultPlugin = "OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_PLUGIN";
    public string AuthenticationProviderAutoCleanOldSessionsCron = "OBROVIK_PROVIDER_AUTHENTICATION_AUTO_CLEAN_OLD_SESSIONS_CRON";
    public string AuthenticationProviderUseExternal = "OBROVIK_PROVIDER_AUTHENTICATION_USE_EXTERNAL";
    public string AuthenticationProviderUseExternalUrl = "OBROVIK_PROVIDER_AUTHENTICATION_USE_EXTERNAL_URL";
    public string AuthenticationProviderDefaultRoleOnSignup = "OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_ROLE_SIGNUP";
    public string AuthenticationProviderEmailVerification = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_VERIFICATION";
    public string AuthenticationProviderDisableSignup = "OBROVIK_PROVIDER_AUTHENTICATION_DISABLE_SIGNUP";
}

public static class AuthenticationProviderOBROVIKConfigurationExtension
{
    /// <summary>
    /// Ignores its receiver and builds a new instance on every call, so a field changed on one
    /// returned object does not show up through the next call.
    /// </summary>
    public static AuthenticationProviderOBROVIKConfiguration Authentication(this ProviderOBROVIKConfiguration ev)
    {
        return new AuthenticationProviderOBROVIKConfiguration();
    }
}
