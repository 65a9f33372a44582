/*
 * The Google sign-in plugin's error codes, reached through ErrorCodes.Get().GoogleExternalAuth().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.External.Auth.Google.Extensions;

/// <summary>
/// Three codes are typed Validation and three Configuration; in each, Message is the Code with the
/// plugin's OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_ prefix.
/// </summary>
public class GoogleExternalAuthPluginErrorCodes
{
    /// <summary>
    /// Uses the parameterless constructor with an initializer, leaving any other members at their
    /// defaults.
    /// </summary>
    public readonly ErrorCode INVALID_GOOGLE_CLIENT_ID = new()
    {
        Code = "INVALID_GOOGLE_CLIENT_ID",
        Message = "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_INVALID_GOOGLE_CLIENT_ID",
        Type = "Validation"
    };

    public readonly ErrorCode INVALID_GOOGLE_CLIENT_SECRET = new()
    {
        Code = "INVALID_GOOGLE_CLIENT_SECRET",
        Message = "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_INVALID_GOOGLE_CLIENT_SECRET",
        Type = "Validation"
    };

    public readonly ErrorCode INVALID_GOOGLE_REDIRECT_URI = new()
    {
        Code = "INVALID_GOOGLE_REDIRECT_URI",
        Message = "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_INVALID_GOOGLE_REDIRECT_URI",
        Type = "Validation"
    };

    /// <summary>
    /// The Configuration codes start here; their Message texts share the prefix of the
    /// configuration key names the plugin reads.
    /// </summary>
    public readonly ErrorCode CLIENT_ID_MISSING = new()
    {
        Code = "CLIENT_ID_MISSING",
        Message = "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_CLIENT_ID_MISSING",
        Type = "Configuration"
    };

    public readonly ErrorCode CLIENT_SECRET_MISSING = new()
    {
        Code = "CLIENT_SECRET_MISSING",
        Message = "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_CLIENT_SECRET_MISSING",
        Type = "Configuration"
    };

    public readonly ErrorCode REDIRECT_URI_MISSING = new()
    {
        Code = "REDIRECT_URI_MISSING",
        Message = "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_REDIRECT_URI_MISSING",
        Type = "Configuration"
    };
}

public static class GoogleExternalAuthPluginErrorCodeExtension
{
    /// <summary>
    /// Returns a new instance on each call, so the codes are not shared objects and reaching the
    /// same code twice builds two separate instances.
    /// </summary>
    public static GoogleExternalAuthPluginErrorCodes GoogleExternalAuth(this ErrorCodes ec)
    {
        return new GoogleExternalAuthPluginErrorCodes();
    }
}
