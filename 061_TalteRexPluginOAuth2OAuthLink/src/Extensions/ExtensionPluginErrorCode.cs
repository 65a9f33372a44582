/*
 * Declares the plugin's error codes and exposes them through ErrorCodes.OAuthLink(). Each code
 * pairs a short code with a message key and the OAuthLink type. Every call to the extension builds
 * a new OAuthLinkPluginErrorCodes, so callers never share the same ErrorCode objects.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Extensions;

public class OAuthLinkPluginErrorCodes
{
    /// <summary>
    /// Only this code sets AdditionalErrorInformation, and it sets it explicitly to null; the
    /// others leave it at its default.
    /// </summary>
    public readonly ErrorCode ENTITLEMENT_INSUFICENT = new()
    {
        Code = "ENTITLEMENT_INSUFICENT",
        Message = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_ENTITLEMENT_INSUFICENT",
        AdditionalErrorInformation = null,
        Type = "OAuthLink"
    };
    
    public readonly ErrorCode ISSUER_TOO_SHORT = new()
    {
        Code = "ISSUER_TOO_SHORT",
        Message = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_ISSUER_TOO_SHORT",
        Type = "OAuthLink"
    };

    public readonly ErrorCode JWT_SECRET_KEY_TOO_SHORT = new()
    {
        Code = "JWT_SECRET_KEY_TOO_SHORT",
        Message = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_JWT_SECRET_KEY_TOO_SHORT",
        Type = "OAuthLink"
    };

    public readonly ErrorCode JWT_SECRET_KEY_TOO_LARGE = new()
    {
        Code = "JWT_SECRET_KEY_TOO_LARGE",
        Message = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_JWT_SECRET_KEY_TOO_LARGE",
        Type = "OAuthLink"
    };

    public readonly ErrorCode INVALID_JWT_SECRET_KEY = new()
    {
        Code = "INVALID_JWT_SECRET_KEY",
        Message = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_INVALID_JWT_SECRET_KEY",
        Type = "OAuthLink"
    };
    
    public readonly ErrorCode INVALID_JWT_SECRET_KEY_LENGTH = new()
    {
        Code = "INVALID_JWT_SECRET_KEY_LENGTH",
        Message = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_INVALID_JWT_SECRET_KEY_LENGTH",
        Type = "OAuthLink"
    };
}
public static class OAuthLinkPluginErrorCodeExtension
{
    /// <summary>
    /// ec is never read; it only attaches the method to ErrorCodes.
    /// </summary>
    public static OAuthLinkPluginErrorCodes OAuthLink(this ErrorCodes ec)
    {
        return new OAuthLinkPluginErrorCodes();
    }
}
