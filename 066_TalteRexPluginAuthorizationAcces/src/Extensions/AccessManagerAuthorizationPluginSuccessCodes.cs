/*
 * Exposes the DATA_LOADED success code through an AccessManager() extension on SuccessCodes. Each
 * call builds a new instance, using the same layout as the error codes: a Code, a plugin-prefixed
 * Message and Type "Authorization".
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Authorization.AccessManager.Extensions;

public class AccessManagerPluginSuccessCodes
{
    public readonly SuccessCode DATA_LOADED = new SuccessCode
    {
        Code = "DATA_LOADED",
        Message = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_DATA_LOADED",
        AdditionalSuccessInformation = null,
        Type = "Authorization"
    };
}
public static class AccessManagerPluginSuccessCodeExtension
{
    public static AccessManagerPluginSuccessCodes AccessManager(this SuccessCodes sc)
    {
        return new AccessManagerPluginSuccessCodes();
    }
}
