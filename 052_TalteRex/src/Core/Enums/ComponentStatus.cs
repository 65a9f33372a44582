namespace TalteRex.Core.Enums;

/// <summary>
/// Represents the status of a component in the Dorravel Workspace
/// </summary>
public enum ComponentStatus
{
    /// <summary>
    /// Component is active and running normally
    /// </summary>
    Active,

    /// <summary>
    /// Component is disabled/maintenance mode
    /// </summary>
    Disabled,

    /// <summary>
    /// Component encountered an error
    /// </summary>
    Error,

    /// <summary>
    /// Component is being updated/reloaded
    /// </summary>
    Updating
}
