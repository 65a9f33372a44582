namespace TalteRex.Core;

/// <summary>
/// Manages safe component folder replacement for install/uninstall.
/// Uses staging-folder swaps instead of in-place extraction.
/// </summary>
internal static class ComponentFolderHelper
{
    /// <summary>
    /// Appended to a live folder path to name its staging copy; ApplyPendingSwaps finds staged
    /// folders by this suffix, so the two must stay in step.
    /// </summary>
    public const string PendingSuffix = ".pending";
    /// <summary>
    /// Three attempts with one second between them, so a locked folder delays a delete by at most
    /// about two seconds.
    /// </summary>
    private const int MaxRetries = 3;
    private const int RetryDelayMs = 1000;

    public static string GetPendingDirectory(string componentDir)
        => componentDir + PendingSuffix;

    /// <summary>
    /// Called on startup before loading components.
    /// Commits any pending staging folders and cleans up orphaned backups.
    /// </summary>
    public static void ApplyPendingSwaps()
    {
        foreach (var baseDir in GetComponentBaseDirectories())
        {
            if (!Directory.Exists(baseDir)) continue;

            // Commit any .pending folders
            foreach (var pendingDir in Directory.GetDirectories(baseDir, $"*{PendingSuffix}"))
            {
                // Strips the suffix to recover the live folder path, e.g. "apps/Foo.pending"
                // becomes "apps/Foo".
                var componentDir = pendingDir[..^PendingSuffix.Length];
                CommitStaging(componentDir);
            }

            // Clean up orphaned .backup.* and .removed.* folders
            foreach (var orphanDir in Directory.GetDirectories(baseDir))
            {
                var name = Path.GetFileName(orphanDir);
                if (name.Contains(".backup.") || name.Contains(".removed."))
                {
                    try
                    {
                        TryDeleteDirectoryQuietly(orphanDir);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // Still locked; it is tried again on the next startup.
                    }
                }
            }
        }
    }

    /// <summary>
    /// Extracts a zip to a pending staging folder instead of the live component folder.
    /// Live component remains untouched until CommitStaging is called.
    /// </summary>
    public static void ExtractZipToStaging(string zipPath, string componentDir)
    {
        var pendingDir = GetPendingDirectory(componentDir);
        // Clears leftovers from an earlier interrupted extraction, since ExtractToDirectory may
        // fail on files that already exist.
        TryDeleteDirectoryQuietly(pendingDir);
        System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, pendingDir);
    }

    /// <summary>
    /// Swaps the pending staging folder into place.
    /// Live folder is moved to backup first, then replaced.
    /// </summary>
    public static void CommitStaging(string componentDir)
    {
        var pendingDir = GetPendingDirectory(componentDir);
        if (!Directory.Exists(pendingDir)) return;

        // First install: nothing live to back up, so the staged folder is simply renamed into
        // place.
        if (!Directory.Exists(componentDir))
        {
            Directory.Move(pendingDir, componentDir);
            return;
        }

        // The GUID keeps the backup name unique, so a backup that could not be deleted earlier
        // never collides with this one.
        var backupDir = $"{componentDir}.backup.{Guid.NewGuid().ToString("N")}";
        // Moving live aside before moving staged in means the component path is never a mix of old
        // and new files; a failed delete leaves a backup for startup cleanup.
        Directory.Move(componentDir, backupDir);
        Directory.Move(pendingDir, componentDir);
        TryDeleteDirectoryQuietly(backupDir);
    }

    /// <summary>
    /// Removes a staging folder without touching the live component.
    /// Use when a download/extraction fails partway through.
    /// </summary>
    public static void CleanupStaging(string componentDir)
    {
        TryDeleteDirectoryQuietly(GetPendingDirectory(componentDir));
    }

    /// <summary>
    /// Renames the live component folder to a removed-marker so it is
    /// deleted on next startup instead of racing with a file handle.
    /// </summary>
    public static void DeferComponentFolderRemoval(string componentDir)
    {
        if (!Directory.Exists(componentDir)) return;
        var removedDir = $"{componentDir}.removed.{Guid.NewGuid().ToString("N")}";
        Directory.Move(componentDir, removedDir);
    }

    private static IEnumerable<string> GetComponentBaseDirectories()
    {
        yield return TalteRexPaths.GetPluginsPath();
        yield return TalteRexPaths.GetProvidersPath();
        yield return TalteRexPaths.GetAppsPath();
    }

    private static void TryDeleteDirectoryQuietly(string path)
    {
        // On the last attempt the filters are false, so an IOException or
        // UnauthorizedAccessException escapes to the caller instead of being swallowed.
        for (var attempt = 0; attempt < MaxRetries; attempt++)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                return;
            }
            catch (IOException) when (attempt < MaxRetries - 1)
            {
                Thread.Sleep(RetryDelayMs);
            }
            catch (UnauthorizedAccessException) when (attempt < MaxRetries - 1)
            {
                Thread.Sleep(RetryDelayMs);
            }
        }
    }
}
