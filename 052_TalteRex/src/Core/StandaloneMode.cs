/*
 * Decides once per process whether the instance runs standalone, and gives the directories and
 * files that mode uses, derived from OBROVIK_ variables and the root path. IsActive is cached on first
 * read, while the path properties read the environment again on every access. A separate volatile
 * flag records that the boot reconcile finished. IsBootReconciled reports true outside standalone
 * mode no matter what that flag holds.
 */
namespace TalteRex.Core;

/// <summary>
/// Process-level standalone flag, resolved once from the environment at first
/// access and then frozen for the process lifetime — an environment edit
/// needs a restart.
/// </summary>
public static class StandaloneMode
{
    /// <summary>
    /// Lazy's default thread-safe mode runs Resolve only once, even under concurrent first reads,
    /// so its console message is printed at most once.
    /// </summary>
    private static readonly Lazy<bool> _isActive = new(Resolve);

    // Volatile, flipped once when the boot reconcile completes.
    private static volatile bool _bootReconciled;

    /// <summary>True when OBROVIK_STANDALONE=true and this instance is not managed.</summary>
    public static bool IsActive => _isActive.Value;

    /// <summary>Install directory: OBROVIK_INSTALL_DIR, or "install" under the root path.</summary>
    public static string InstallDirectory
    {
        get
        {
            var value = Environment.GetEnvironmentVariable("OBROVIK_INSTALL_DIR");
            // A set value is trimmed and used as given; a relative path is not combined with the
            // root path.
            return !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : Path.Combine(TalteRexPaths.GetRootPath(), "install");
        }
    }

    /// <summary>
    /// Explicit entitlements file, when set; otherwise entitlements.json in the
    /// seed directory, or null when neither is set.
    /// </summary>
    public static string? EntitlementsFile
    {
        get
        {
            var value = Environment.GetEnvironmentVariable("OBROVIK_ENTITLEMENTS_FILE");
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            // entitlements.json lives in OBROVIK_SEED_DIR.
            var seedDir = Environment.GetEnvironmentVariable("OBROVIK_SEED_DIR");
            return !string.IsNullOrWhiteSpace(seedDir)
                ? Path.Combine(seedDir.Trim(), "entitlements.json")
                : null;
        }
    }

    /// <summary>Data Protection key store under the root path.</summary>
    public static string DataProtectionKeysDirectory =>
        Path.Combine(TalteRexPaths.GetRootPath(), "dataprotection-keys");

    /// <summary>
    /// True once the boot reconcile has been marked complete.
    /// Always true outside standalone mode.
    /// </summary>
    public static bool IsBootReconciled => !IsActive || _bootReconciled;

    /// <summary>Marks the boot reconcile as complete.</summary>
    public static void MarkBootReconciled() => _bootReconciled = true;

    private static bool Resolve()
    {
        var standalone = IsTrue(Environment.GetEnvironmentVariable("OBROVIK_STANDALONE"));
        var managed = IsTrue(Environment.GetEnvironmentVariable("OBROVIK_MANAGED"));

        // Managed wins: when both flags are true the result is false and a warning is printed.
        if (standalone && managed)
        {
            Console.WriteLine("[Standalone] WARNING: OBROVIK_STANDALONE=true is ignored on a managed instance (OBROVIK_MANAGED=true).");
            return false;
        }

        if (standalone)
        {
            Console.WriteLine("[Standalone] Standalone mode is on: registry calls are disabled.");
        }

        return standalone;
    }

    /// <summary>
    /// The value is trimmed and compared without regard to case, so ' TRUE ' counts as true but '1'
    /// does not.
    /// </summary>
    private static bool IsTrue(string? value) =>
        string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
}
