/*
 * Defines the access manager's error codes and exposes them through an AccessManager() extension
 * on ErrorCodes. Each call returns a new AccessManagerPluginErrorCodes, so its ErrorCode objects
 * are created per call rather than shared.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Authorization.AccessManager.Extensions;

public class AccessManagerPluginErrorCodes
{
    /// <summary>
    /// Each entry pairs a short Code with a plugin-prefixed Message identifier, leaves
    /// AdditionalErrorInformation null and uses Type "Authorization". Code is the field to compare
    /// results on, as AccessManagerInitializer does with the database NO_DATA_FOUND code.
    /// </summary>
    public readonly ErrorCode INVALID_POLICY_COLLECTION_NAME = new ErrorCode
    {
        Code = "INVALID_POLICY_COLLECTION_NAME",
        Message = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_INVALID_POLICY_COLLECTION_NAME",
        AdditionalErrorInformation = null,
        Type = "Authorization"
    };

    public readonly ErrorCode NOT_AUTHORIZED_TO_ACCESS_COLLECTION = new ErrorCode
    {
        Code = "NOT_AUTHORIZED_TO_ACCESS_COLLECTION",
        Message = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_NOT_AUTHORIZED_TO_ACCESS_COLLECTION",
        AdditionalErrorInformation = null,
        Type = "Authorization"
    };
    
    public readonly ErrorCode UNAUTHORIZED_ACCESS = new ErrorCode
    {
        Code = "UNAUTHORIZED_ACCESS",
        Message = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_UNAUTHORIZED_ACCESS",
        AdditionalErrorInformation = null,
        Type = "Authorization"
    };

    public readonly  ErrorCode PLUGIN_NOT_FOUND = new ErrorCode
    {
        Code = "PLUGIN_NOT_FOUND",
        Message = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_PLUGIN_NOT_FOUND",
        AdditionalErrorInformation = null,
        Type = "Authorization"
    };
}
public static class AccessManagerPluginErrorCodeExtension
{
    public static AccessManagerPluginErrorCodes AccessManager(this ErrorCodes ec)
    {
        return new AccessManagerPluginErrorCodes();
    }
}
