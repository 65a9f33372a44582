/*
 * Defines the workspace manager's success codes, reached as
 * SuccessCodes.Get().WorkspaceManagerApp().X. Each call builds a new holder whose readonly codes
 * all carry the Type WorkspaceManagerApp.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.WorkspaceManager.Extension;

public class WorkspaceManagerAppSuccessCodes
{
    /// <summary>
    /// The interpolated Message has no placeholders, so it is the literal key.
    /// </summary>
    public readonly SuccessCode SET_CONFIGURATION = new SuccessCode
    {
        Code = "SET_CONFIGURATION",
        Message = $"OBROVIK_APP_WORKSPACE_MANAGER_SET_CONFIGURATION"
        , Type = "WorkspaceManagerApp"
    };

    public readonly SuccessCode TEST_CONFIGURATION = new SuccessCode
    {
        Code = "TEST_CONFIGURATION",
        Message = $"OBROVIK_APP_WORKSPACE_MANAGER_TEST_CONFIGURATION"
        , Type = "WorkspaceManagerApp"
    };

    public readonly SuccessCode CONFIGURATION_OPTIONS_LOADED = new SuccessCode
    {
        Code = "CONFIGURATION_OPTIONS_LOADED",
        Message = $"OBROVIK_APP_WORKSPACE_MANAGER_CONFIGURATION_OPTIONS_LOADED"
        , Type = "WorkspaceManagerApp"
    };
}

public static class WorkspaceManagerAppSuccessCodeExtension
{
    /// <summary>
    /// The receiver is not read; it only attaches the method to SuccessCodes.
    /// </summary>
    public static WorkspaceManagerAppSuccessCodes WorkspaceManagerApp(this SuccessCodes sc)
    {
        return new WorkspaceManagerAppSuccessCodes();
    }
}
