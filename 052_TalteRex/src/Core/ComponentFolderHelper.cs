/*
 * Replaces, stages and removes component folders through renames rather than in-place overwrites.
 * A new copy is unpacked into a sibling ".pending" folder and later committed by moving the
 * current folder aside to a ".backup." name and moving the staged copy in. Uninstall renames the
 * folder to a ".removed." name instead of deleting it. At startup ApplyPendingSwaps commits any
 * staged copies left behind and then deletes backup and removed folders under the plugin, provider
 * and app directories.
 */
using System.IO.Compression;

namespace TalteRex.Core;

internal static class ComponentFolderHelper
{
    /// <summary>
    /// The staged copy of "{dir}/Foo" lives at "{dir}/Foo.pending".
    /// </summary>
    public const string PendingSuffix = ".pending";
    private const int MaxRetries = 3;
    private const int RetryDelayMs = 1000;

    public static string GetPendingDirectory(string componentDir) => componentDir + PendingSuffix;

    /// <summary>
    /// Commits replacement component folders left behind by a previous runtime instance.
    /// </summary>
    public static void ApplyPendingSwaps()
    {
        foreach (var baseDir in GetComponentBaseDirectories())
        {
            if (!Directory.Exists(baseDir))
            {
                continue;
            }

            // Commits run before the sweep below, so a backup a commit just created is also
            // deleted in the same pass.
            foreach (var pendingDir in Directory.GetDirectories(baseDir, "*" + PendingSuffix))
            {
                // Example: "Foo.pending" becomes "Foo".
                var componentDir = pendingDir[..^PendingSuffix.Length];
                CommitStaging(componentDir);
            }

            foreach (var dir in Directory.GetDirectories(baseDir))
            {
                var name = Path.GetFileName(dir);
                if (name.Contains(".backup.", StringComparison.Ordinal) || name.Contains(".removed.", StringComparison.Ordinal))
                {
                    TryDeleteDirectoryQuietly(dir);
                }
            }
        }
    }

    public static void ExtractZipToStaging(string zipPath, string componentDir)
    {
        var pendingDir = GetPendingDirectory(componentDir);
        // Any earlier staged copy is cleared first because extraction does not overwrite existing
        // files.
        TryDeleteDirectoryQuietly(pendingDir);
        ZipFile.ExtractToDirectory(zipPath, pendingDir, overwriteFiles: false);
    }

    /// <summary>
    /// Replaces the component folder with its staged copy, moving the old folder aside first.
    /// </summary>
    public static void CommitStaging(string componentDir)
    {
        var pendingDir = GetPendingDirectory(componentDir);
        if (!Directory.Exists(pendingDir))
        {
            // Nothing staged means nothing to commit.
            return;
        }

        if (!Directory.Exists(componentDir))
        {
            Directory.Move(pendingDir, componentDir);
            return;
        }

        // The old folder must move aside before the staged one moves in, since a directory cannot
        // be moved onto an existing one; the GUID keeps repeated swaps from colliding.
        var backupDir = componentDir + ".backup." + Guid.NewGuid().ToString("N");
        Directory.Move(componentDir, backupDir);
        Directory.Move(pendingDir, componentDir);
        TryDeleteDirectoryQuietly(backupDir);
    }

    public static void CleanupStaging(string componentDir)
    {
        TryDeleteDirectoryQuietly(GetPendingDirectory(componentDir));
    }

    /// <summary>
    /// Renames a component folder out of place so uninstall does not depend on deleting DLLs that may still be loaded.
    /// </summary>
    public static void DeferComponentFolderRemoval(string componentDir)
    {
        if (!Directory.Exists(componentDir))
        {
            return;
        }

        var removedDir = componentDir + ".removed." + Guid.NewGuid().ToString("N");
        // Leftover ".removed." folders are deleted by ApplyPendingSwaps on a later start.
        Directory.Move(componentDir, removedDir);
    }

    /// <summary>
    /// The core directory is not listed, so core folders are never swapped or swept here.
    /// </summary>
    private static IEnumerable<string> GetComponentBaseDirectories()
    {
        yield return TalteRexPaths.GetPluginsPath();
        yield return TalteRexPaths.GetProvidersPath();
        yield return TalteRexPaths.GetAppsPath();
    }

    private static void TryDeleteDirectoryQuietly(string path)
    {
        // Up to three attempts one second apart for I/O or access errors; a directory that is
        // already gone counts as done.
        for (var attempt = 0; attempt < MaxRetries; attempt++)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }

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
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The last attempt failed; the folder is left for a later sweep.
            }
        }
    }
}
