namespace TalteRex.Core.Enums;

/// <summary>
/// Represents the type of component in the Dorravel Workspace.
/// </summary>
public enum ComponentType
{
    /// <summary>
    /// Core framework component
    /// </summary>
    Core,

    /// <summary>
    /// Provider that contains components (Plugins)
    /// </summary>
    Provider,

    /// <summary>
    /// Plugin that depends on a Provider and gets injected with providers
    /// </summary>
    Plugin,

    /// <summary>
    /// Application that can be launched from the frontend
    /// </summary>
    App
}
