namespace TalteRex.Core;

/// <summary>
/// Every path hangs off GetRootPath. The root is resolved on each call, so a change to
/// OBROVIK_DATA_ROOT takes effect without a restart.
/// </summary>
public static class TalteRexPaths
{
    public static string GetRootPath()
    {
        // A non-blank override wins on every operating system and is used trimmed. For example, "
        // /data/x " becomes "/data/x".
        string? dataRootOverride = Environment.GetEnvironmentVariable("OBROVIK_DATA_ROOT");
        if (!string.IsNullOrWhiteSpace(dataRootOverride))
        {
            return dataRootOverride.Trim();
        }

        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OBROVIK");
        }

        if (OperatingSystem.IsMacOS())
        {
            // macOS maps CommonApplicationData to /Library, which is not writable
            // without elevated privileges. Use the per-user Application Support
            // directory instead.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, "Library", "Application Support", "Dorravel Workspace");
        }

        // Linux — FHS compliant path.
        return "/var/lib/obrovik";
    }

    public static string GetConfigDirectory()
    {
        return Path.Combine(GetRootPath(), "configs");
    }

    public static string GetSecretsDirectory()
    {
        return Path.Combine(GetRootPath(), "secrets");
    }

    public static string GetInitializationDirectory()
    {
        return Path.Combine(GetRootPath(), "initialization");
    }

    public static string GetPluginsPath()
    {
        return Path.Combine(GetRootPath(), "components", "plugins");
    }

    public static string GetCorePath()
    {
        return Path.Combine(GetRootPath(), "components", "core");
    }

    public static string GetProvidersPath()
    {
        return Path.Combine(GetRootPath(), "components", "providers");
    }

    public static string GetAppsPath()
    {
        return Path.Combine(GetRootPath(), "components", "apps");
    }

    public static string GetLogsPath()
    {
        // Logs live under components, not directly under the root.
        return Path.Combine(GetRootPath(), "components", "logs");
    }

    public static string GetStoragePath()
    {
        return Path.Combine(GetRootPath(), "storage");
    }

    /// <summary>
    /// The name is combined as given. An absolute name replaces the whole root, as Path.Combine
    /// does.
    /// </summary>
    public static string GetPathInStorage(string name)
    {
        return Path.Combine(GetRootPath(), "storage", name);
    }
}
