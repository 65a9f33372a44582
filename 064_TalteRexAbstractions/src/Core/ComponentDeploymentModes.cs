namespace TalteRex.Abstractions.Core;

public static class ComponentDeploymentModes
{
    /// <summary>
    /// Known Dorravel Workspace-owned component codes whose persisted state lives on the local
    /// filesystem. These components are self-hosted only, regardless of their manifest
    /// DeploymentModes declaration.
    /// </summary>
    public static readonly HashSet<string> LocalDiskBackedCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "OBROVIK_PLUGIN_MEDIA_FILE",
        "OBROVIK_PLUGIN_MEDIA_LOCAL",
        "OBROVIK_PLUGIN_LOGGER_FILE",
    };

    public const string Any = "*";
    public const string Managed = "MANAGED";
    public const string SelfHosted = "SELF_HOSTED";

    public static bool CanInstallOnWorkspace(string? componentCode, IEnumerable<string>? deploymentModes, bool isManaged)
    {
        if (!isManaged)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(componentCode) && LocalDiskBackedCodes.Contains(componentCode))
        {
            return false;
        }

        var modes = (deploymentModes ?? [])
            .Where(mode => !string.IsNullOrWhiteSpace(mode))
            .Select(mode => mode.Trim())
            .ToList();

        if (modes.Count == 0)
        {
            return true;
        }

        return modes.Any(mode => mode == Any || string.Equals(mode, Managed, StringComparison.OrdinalIgnoreCase));
    }
}
