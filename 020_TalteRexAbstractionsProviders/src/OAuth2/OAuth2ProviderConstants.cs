/*
 * Defines the OAuth2 provider's string keys: two constants for its display name and logo, the
 * names of its actions, and catalogues of error and success codes in which each entry pairs a
 * Code, a Message key and a Type category. The action and code groups are plain classes reached
 * through extension methods named OAuth2, so callers write a chained call such as OAuth2().Token.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.OAuth2;

/// <summary>
/// Unlike the groups below, these are compile-time constants, so their values are copied into every
/// assembly that references them, and changing one means rebuilding those assemblies.
/// </summary>
public class OAuth2ProviderConstants
{
    public const string AppName = "OBROVIK_PROVIDER_OAUTH2_DISPLAY_NAME";
    public const string AppLogo = "OBROVIK_PROVIDER_OAUTH2_LOGO";
}

/// <summary>
/// These are writable instance fields rather than constants, so they can't appear in switch case
/// labels or attribute arguments, and a value reassigned on one instance is not seen through
/// another.
/// </summary>
public class OAuth2ProviderActions
{
    /// <summary>
    /// Each value is OBROVIK_PROVIDER_OAUTH2_ followed by the action name in upper snake case, e.g.
    /// GetUserInfo becomes OBROVIK_PROVIDER_OAUTH2_GET_USER_INFO.
    /// </summary>
    public string GetOpenIdConfiguration = "OBROVIK_PROVIDER_OAUTH2_GET_OPENID_CONFIGURATION";
    public string GetUserInfo = "OBROVIK_PROVIDER_OAUTH2_GET_USER_INFO";
    public string GetSupportedClaims = "OBROVIK_PROVIDER_OAUTH2_GET_SUPPORTED_CLAIMS";
    public string Authorize = "OBROVIK_PROVIDER_OAUTH2_AUTHORIZE";
    public string Token = "OBROVIK_PROVIDER_OAUTH2_TOKEN";
    public string Login = "OBROVIK_PROVIDER_OAUTH2_LOGIN";
    public string Logout = "OBROVIK_PROVIDER_OAUTH2_LOGOUT";
    public string SignUp = "OBROVIK_PROVIDER_OAUTH2_SIGNUP";
    public string Consent = "OBROVIK_PROVIDER_OAUTH2_CONSENT";
    public string Authenticate = "OBROVIK_PROVIDER_OAUTH2_AUTHENTICATE";
    public string GetUserScopes = "OBROVIK_PROVIDER_OAUTH2_GET_USER_SCOPES";
    public string ParamsValidation = "OBROVIK_PROVIDER_OAUTH2_PARAMS_VALIDATION";
    public string VerifyJWTToken = "OBROVIK_PROVIDER_OAUTH2_VERIFY_JWT_TOKEN";

    /// <summary>
    /// Unlike the entries above, it has no method of the same name on IOAuth2Provider or
    /// IOAuth2ProviderPlugin.
    /// </summary>
    public string AttachBearerPrincipal = "OBROVIK_PROVIDER_OAUTH2_ATTACH_BEARER_PRINCIPAL";
}

public static class OAuth2ProviderActionsExtension
{
    /// <summary>
    /// The receiver is never read, and each call allocates a new group, so no state is shared
    /// between callers.
    /// </summary>
    public static OAuth2ProviderActions OAuth2(this ProviderActions ev)
    {
        return new OAuth2ProviderActions();
    }
}

/// <summary>
/// Code equals the field name and Message is that name prefixed with OBROVIK_PROVIDER_OAUTH2_, e.g.
/// CLIENT_NOT_FOUND gives OBROVIK_PROVIDER_OAUTH2_CLIENT_NOT_FOUND. Type is one of Service, General,
/// Validation, Auth or OAuth2, and the readonly fields can't be reassigned after construction.
/// </summary>
public class OAuth2ErrorCodes
{
    public readonly ErrorCode CLIENT_NOT_FOUND = new()
    {
        Code = "CLIENT_NOT_FOUND",
        Message = "OBROVIK_PROVIDER_OAUTH2_CLIENT_NOT_FOUND",
        Type = "Service"
    };

    public readonly ErrorCode CLIENT_CANNOT_BE_DELETED = new()
    {
        Code = "CLIENT_CANNOT_BE_DELETED",
        Message = "OBROVIK_PROVIDER_OAUTH2_CLIENT_CANNOT_BE_DELETED",
        Type = "Service"
    };

    public readonly ErrorCode CLIENT_CANNOT_BE_UPDATED = new()
    {
        Code = "CLIENT_CANNOT_BE_UPDATED",
        Message = "OBROVIK_PROVIDER_OAUTH2_CLIENT_CANNOT_BE_UPDATED",
        Type = "Service"
    };

    public readonly ErrorCode SOMETHING_WENT_WRONG = new()
    {
        Code = "SOMETHING_WENT_WRONG",
        Message = "OBROVIK_PROVIDER_OAUTH2_SOMETHING_WENT_WRONG",
        Type = "General"
    };

    public readonly ErrorCode PLEASE_PROVIDE_CLIENT_NAME = new()
    {
        Code = "PLEASE_PROVIDE_CLIENT_NAME",
        Message = "OBROVIK_PROVIDER_OAUTH2_PLEASE_PROVIDE_CLIENT_NAME",
        Type = "Validation"
    };
    
    public readonly ErrorCode PLEASE_PROVIDE_CLIENT_ID = new()
    {
        Code = "PLEASE_PROVIDE_CLIENT_ID",
        Message = "OBROVIK_PROVIDER_OAUTH2_PLEASE_PROVIDE_CLIENT_ID",
        Type = "Validation"
    };

    public readonly ErrorCode REFRESH_TOKEN_NOT_VALID = new()
    {
        Code = "REFRESH_TOKEN_NOT_VALID",
        Message = "OBROVIK_PROVIDER_OAUTH2_REFRESH_TOKEN_NOT_VALID",
        Type = "Auth"
    };

    public readonly ErrorCode REFRESH_TOKEN_LOADED = new()
    {
        Code = "REFRESH_TOKEN_LOADED",
        Message = "OBROVIK_PROVIDER_OAUTH2_REFRESH_TOKEN_LOADED",
        Type = "Auth"
    };

    public readonly ErrorCode SCOPES_NOT_FOUND = new()
    {
        Code = "SCOPES_NOT_FOUND",
        Message = "OBROVIK_PROVIDER_OAUTH2_SCOPES_NOT_FOUND",
        Type = "OAuth2"
    };

    public readonly ErrorCode CLIENTS_NOT_FOUND = new()
    {
        Code = "CLIENTS_NOT_FOUND",
        Message = "OBROVIK_PROVIDER_OAUTH2_CLIENTS_NOT_FOUND",
        Type = "OAuth2"
    };

    public readonly ErrorCode PLEASE_PROVIDE_SETTINGS_DATA = new()
    {
        Code = "PLEASE_PROVIDE_SETTINGS_DATA",
        Message = "OBROVIK_PROVIDER_OAUTH2_PLEASE_PROVIDE_SETTINGS_DATA",
        Type = "OAuth2"
    };

    public readonly ErrorCode SETTINGS_NOT_FOUND = new()
    {
        Code = "SETTINGS_NOT_FOUND",
        Message = "OBROVIK_PROVIDER_OAUTH2_SETTINGS_NOT_FOUND",
        Type = "OAuth2"
    };

    public readonly ErrorCode DATA_NOT_VALID = new()
    {
        Code = "DATA_NOT_VALID",
        Message = "OBROVIK_PROVIDER_OAUTH2_DATA_NOT_VALID",
        Type = "Validation"
    };

    public readonly ErrorCode PARAMS_NOT_VALID = new()
    {
        Code = "PARAMS_NOT_VALID",
        Message = "OBROVIK_PROVIDER_OAUTH2_PARAMS_NOT_VALID",
        Type = "OAuth2"
    };

    public readonly ErrorCode TOKEN_NOT_VALID = new()
    {
        Code = "TOKEN_NOT_VALID",
        Message = "OBROVIK_PROVIDER_OAUTH2_TOKEN_NOT_VALID",
        Type = "OAuth2"
    };
}

public static class OAuth2ErrorCodeExtension
{
    /// <summary>
    /// Each call builds a new OAuth2ErrorCodes and so runs all fifteen initializers again.
    /// </summary>
    public static OAuth2ErrorCodes OAuth2(this ErrorCodes ec)
    {
        return new OAuth2ErrorCodes();
    }
}

/// <summary>
/// Follows the same Code, Message and Type pattern as the error codes, with every Type set to
/// OAuth2.
/// </summary>
public class OAuth2SuccessCodes
{
    public readonly SuccessCode CLIENT_CREATED_SUCCESSFULLY = new()
    {
        Code = "CLIENT_CREATED_SUCCESSFULLY",
        Message = "OBROVIK_PROVIDER_OAUTH2_CLIENT_CREATED_SUCCESSFULLY",
        Type = "OAuth2"
    };

    public readonly SuccessCode CLIENT_UPDATED_SUCCESSFULLY = new()
    {
        Code = "CLIENT_UPDATED_SUCCESSFULLY",
        Message = "OBROVIK_PROVIDER_OAUTH2_CLIENT_UPDATED_SUCCESSFULLY",
        Type = "OAuth2"
    };

    public readonly SuccessCode CLIENT_DELETED_SUCCESSFULLY = new()
    {
        Code = "CLIENT_DELETED_SUCCESSFULLY",
        Message = "OBROVIK_PROVIDER_OAUTH2_CLIENT_DELETED_SUCCESSFULLY",
        Type = "OAuth2"
    };

    public readonly SuccessCode LOGOUT_SUCCESSFULLY = new()
    {
        Code = "LOGOUT_SUCCESSFULLY",
        Message = "OBROVIK_PROVIDER_OAUTH2_LOGOUT_SUCCESSFULLY",
        Type = "OAuth2"
    };

    public readonly SuccessCode SCOPES_FETCHED_SUCCESSFULLY = new()
    {
        Code = "SCOPES_FETCHED_SUCCESSFULLY",
        Message = "OBROVIK_PROVIDER_OAUTH2_SCOPES_FETCHED_SUCCESSFULLY",
        Type = "OAuth2"
    };

    public readonly SuccessCode CLIENTS_FETCHED_SUCCESSFULLY = new()
    {
        Code = "CLIENTS_FETCHED_SUCCESSFULLY",
        Message = "OBROVIK_PROVIDER_OAUTH2_CLIENTS_FETCHED_SUCCESSFULLY",
        Type = "OAuth2"
    };


    public readonly SuccessCode SETTINGS_UPDATED = new()
    {
        Code = "SETTINGS_UPDATED",
        Message = "OBROVIK_PROVIDER_OAUTH2_SETTINGS_UPDATED",
        Type = "OAuth2"
    };

    public readonly SuccessCode DATA_LOADED_SUCCESSFULLY = new()
    {
        Code = "DATA_LOADED_SUCCESSFULLY",
        Message = "OBROVIK_PROVIDER_OAUTH2_DATA_LOADED_SUCCESSFULLY",
        Type = "OAuth2"
    };

    public readonly SuccessCode OPEN_ID_CONFIG_LOADED = new()
    {
        Code = "OPEN_ID_CONFIG_LOADED",
        Message = "OBROVIK_PROVIDER_OAUTH2_OPEN_ID_CONFIG_LOADED",
        Type = "OAuth2"
    };

    public readonly SuccessCode SUPPORTED_CLAIMS_LOADED = new()
    {
        Code = "SUPPORTED_CLAIMS_LOADED",
        Message = "OBROVIK_PROVIDER_OAUTH2_SUPPORTED_CLAIMS_LOADED",
        Type = "OAuth2"
    };

    public readonly ErrorCode PARAMS_ARE_VALID = new()
    {
        Code = "PARAMS_ARE_VALID",
        Message = "OBROVIK_PROVIDER_OAUTH2_PARAMS_ARE_VALID",
        Type = "OAuth2"
    };
}

public static class OAuth2SuccessCodeExtension
{
    /// <summary>
    /// Same pattern as the other extensions: the receiver is unused and a new instance is returned
    /// on each call.
    /// </summary>
    public static OAuth2SuccessCodes OAuth2(this SuccessCodes sc)
    {
        return new OAuth2SuccessCodes();
    }
}
