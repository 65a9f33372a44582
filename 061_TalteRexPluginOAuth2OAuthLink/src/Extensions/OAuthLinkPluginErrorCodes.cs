/*
 * Defines the extension's error codes as ErrorCode objects, reached through an OAuthLink extension
 * method on ErrorCodes. Each code pairs a short Code with a Message built from the same name, and
 * all of them share the Type OAuthLink.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Extensions;

public class OAuthLinkPluginErrorCodes
{
    /// <summary>
    /// Message is the Code prefixed with OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_, the same section name under
    /// which the JWT helper reads its settings.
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

    public readonly ErrorCode CONSENT_SIGN_IN_REQUIRED = new()
    {
        Code = "CONSENT_SIGN_IN_REQUIRED",
        Message = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_CONSENT_SIGN_IN_REQUIRED",
        Type = "OAuthLink"
    };

    public readonly ErrorCode CONSENT_REQUEST_EXPIRED = new()
    {
        Code = "CONSENT_REQUEST_EXPIRED",
        Message = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_CONSENT_REQUEST_EXPIRED",
        Type = "OAuthLink"
    };

    public readonly ErrorCode SCOPE_ACTION_NOT_IN_COMPONENT = new()
    {
        Code = "SCOPE_ACTION_NOT_IN_COMPONENT",
        Message = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_SCOPE_ACTION_NOT_IN_COMPONENT",
        Type = "OAuthLink"
    };

    public readonly ErrorCode SCOPE_NAME_NOT_VALID = new()
    {
        Code = "SCOPE_NAME_NOT_VALID",
        Message = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_SCOPE_NAME_NOT_VALID",
        Type = "OAuthLink"
    };

    public readonly ErrorCode CLIENT_REGISTRATION_NOT_VALID = new()
    {
        Code = "CLIENT_REGISTRATION_NOT_VALID",
        Message = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_CLIENT_REGISTRATION_NOT_VALID",
        Type = "OAuthLink"
    };

    public readonly ErrorCode CLIENT_REGISTRATION_LIMIT_REACHED = new()
    {
        Code = "CLIENT_REGISTRATION_LIMIT_REACHED",
        Message = "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK_CLIENT_REGISTRATION_LIMIT_REACHED",
        Type = "OAuthLink"
    };
}

public static class OAuthLinkPluginErrorCodeExtension
{
    /// <summary>
    /// Each call builds a new OAuthLinkPluginErrorCodes, so every ErrorCode object is created anew
    /// rather than shared between calls; codes should be compared by their Code string, not by
    /// reference.
    /// </summary>
    public static OAuthLinkPluginErrorCodes OAuthLink(this ErrorCodes ec)
    {
        return new OAuthLinkPluginErrorCodes();
    }
}
