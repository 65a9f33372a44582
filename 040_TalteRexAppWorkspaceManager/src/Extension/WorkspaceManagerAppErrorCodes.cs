/*
 * Defines this app's error codes, each pairing a code name with a message key under the type
 * WorkspaceManagerApp, and exposes them through an extension method on the shared ErrorCodes entry
 * point.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.WorkspaceManager.Extension;

public class WorkspaceManagerAppErrorCodes
{
    public readonly ErrorCode NOT_IMPLEMENTED = new ErrorCode
    {
        Code = "NOT_IMPLEMENTED",
        Message = $"OBROVIK_APP_WORKSPACE_MANAGER_NOT_IMPLEMENTED"
        , Type = "WorkspaceManagerApp"
    };

    public readonly ErrorCode DATA_NOT_VALID = new ErrorCode
    {
        Code = "DATA_NOT_VALID",
        Message = $"OBROVIK_APP_WORKSPACE_MANAGER_DATA_NOT_VALID"
        , Type = "WorkspaceManagerApp"
    };

    public readonly ErrorCode REGISTRY_UNAVAILABLE = new ErrorCode
    {
        Code = "REGISTRY_UNAVAILABLE",
        Message = $"OBROVIK_APP_WORKSPACE_MANAGER_REGISTRY_UNAVAILABLE"
        , Type = "WorkspaceManagerApp"
    };
}

public static class WorkspaceManagerAppErrorCodeExtension
{
    /// <summary>
    /// Builds a new instance on every call, so each ErrorCodes.Get().WorkspaceManagerApp() access
    /// yields freshly constructed ErrorCode objects.
    /// </summary>
    public static WorkspaceManagerAppErrorCodes WorkspaceManagerApp(this ErrorCodes ec)
    {
        return new WorkspaceManagerAppErrorCodes();
    }
}
