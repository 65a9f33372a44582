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
}

public static class WorkspaceManagerAppErrorCodeExtension
{
    public static WorkspaceManagerAppErrorCodes WorkspaceManagerApp(this ErrorCodes ec)
    {
        return new WorkspaceManagerAppErrorCodes();
    }
}
