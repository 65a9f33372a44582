/*
 * Resolves the platform data root from OBROVIK_DATA_ROOT, falling back to a per-OS default, and builds
 * every other data folder beneath that root.
 */
namespace TalteRex.Core;

public static class TalteRexPaths
{
    public static string GetRootPath()
    {
        var fromEnv = Environment.GetEnvironmentVariable("OBROVIK_DATA_ROOT");
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            // Trimmed so that whitespace around the variable's value does not end up in every
            // derived path.
            return fromEnv.Trim();
        }
        
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "OBROVIK");
        }
        
        // Any OS that is neither Windows nor macOS gets the fixed path in the else branch.
        if (OperatingSystem.IsMacOS())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(
                home,
                "Library",
                "Application Support",
                "Dorravel Workspace");
        }
        else
        {
            return "/var/lib/obrovik";
        }
    }
    /// <summary>
    /// Each helper recomputes the root on every call, so a changed OBROVIK_DATA_ROOT applies to later
    /// calls. Nothing is created on disk.
    /// </summary>
    public static string GetConfigDirectory() => Path.Combine(GetRootPath(), "configs");
    public static string GetSecretsDirectory() => Path.Combine(GetRootPath(), "secrets");
    public static string GetInitializationDirectory() => Path.Combine(GetRootPath(), "initialization");
    public static string GetPluginsPath() => Path.Combine(GetRootPath(), "components", "plugins");
    public static string GetCorePath() => Path.Combine(GetRootPath(), "components", "core");
    public static string GetProvidersPath() => Path.Combine(GetRootPath(), "components", "providers");
    public static string GetAppsPath() => Path.Combine(GetRootPath(), "components", "apps");
    public static string GetThemesPath() => Path.Combine(GetRootPath(), "components", "themes");
    public static string GetLogsPath() => Path.Combine(GetRootPath(), "components", "logs");
    public static string GetStoragePath() => Path.Combine(GetRootPath(), "storage");
    public static string GetPathInStorage(string name) => Path.Combine(GetRootPath(), "storage", name);
}
