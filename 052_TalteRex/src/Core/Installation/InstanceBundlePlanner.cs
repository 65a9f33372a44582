/*
 * Holds the side-effect-free decisions for syncing installed components to the registry bundle:
 * which items to install, whether a failure is a cascade, and how the offered-code set round-trips
 * through storage. SelectToInstall takes the offered set and last revision, stored under the two
 * keys and parsed with ParseOfferedCodes, and uses IsInstalled as its predicate. DependsOnFailed
 * reports an item as blocked when some failed bundle item has Reason DEPENDENCY and a Via equal to
 * its code, matched case-insensitively. ManifestDependsOnFailed makes the same check from the
 * manifest's mandatory providers and plugins.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Core.Stores;
using System.Text.Json;

namespace TalteRex.Core.Installation;

/// <summary>
/// Pure decisions behind the desired-state sync, kept apart from the HTTP and
/// installer glue so they are unit-testable (the "installed, so skip" and "never
/// remove implicitly" behaviours are the parts most worth pinning down).
/// </summary>
internal static class InstanceBundlePlanner
{
    /// <summary>
    /// The offered-code set and the bundle revision are persisted under these
    /// InstalledComponentsStore component rows. The app snapshot's state_json is fully
    /// rewritten on every upgrade and would lose this state, so it lives here.
    /// </summary>
    public const string OfferedCodesKey = "OBROVIK_BUNDLE_OFFERED_CODES";
    public const string RevisionKey = "OBROVIK_BUNDLE_REVISION";

    /// <summary>
    /// Which bundle items to install NOW — everything required, plus (when the registry
    /// has rolled out a NEW revision) whatever the operator never offered. Anything else
    /// is left alone: an offered-and-moved-on item is never re-installed, so an operator
    /// decision to omit an item sticks.
    /// </summary>
    public static List<InstanceBundleItem> SelectToInstall(
        InstanceBundle bundle, IReadOnlySet<string> offeredCodes, string? lastRevision, Func<string, bool> isInstalled)
    {
        // Ordinal comparison, so a first run with no stored revision against bundle revision "7"
        // counts as changed, and "r1" versus "R1" does too.
        var revisionChanged = !string.Equals(lastRevision, bundle.Revision, StringComparison.Ordinal);

        // Worked case: required A, optional B never offered, optional C offered, none installed.
        // An unchanged revision selects only A; a new revision selects A and B, and C stays out.
        // Installed or blank-coded items are never selected, even when required.
        return bundle.Items
            .Where(item => !string.IsNullOrWhiteSpace(item.Code) && !isInstalled(item.Code))
            .Where(item => item.Required || (revisionChanged && !offeredCodes.Contains(item.Code)))
            .ToList();
    }

    /// <summary>
    /// True when a bundle item pulled in as a dependency via this item is among the
    /// codes whose install failed, so the cascade is surfaced as the blocking item
    /// itself rather than one line per dependent.
    /// </summary>
    public static bool DependsOnFailed(
        InstanceBundleItem item, InstanceBundle bundle, IReadOnlySet<string> failedCodes)
        => bundle.Items.Any(other =>
            failedCodes.Contains(other.Code)
            && string.Equals(other.Reason, "DEPENDENCY", StringComparison.OrdinalIgnoreCase)
            && string.Equals(other.Via, item.Code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when at least one of the manifest's mandatory dependencies is among the
    /// codes whose install just failed — so the failure is reported as a cascade
    /// instead of the dependency's own (real) error.
    /// </summary>
    public static bool ManifestDependsOnFailed(
        TalteRexComponentPackage package, IReadOnlySet<string> failedCodes)
    {
        // A null package, Dependencies or Mandatory all end in false through the null-conditional
        // chain.
        var mandatory = package?.Dependencies?.Mandatory;
        if (mandatory == null)
        {
            return false;
        }

        // Missing provider or plugin lists count as empty, so a manifest with only one kind still
        // works.
        var mandatoryCodes = (mandatory.Providers ?? []).Concat(mandatory.Plugins ?? []);
        return mandatoryCodes.Any(dependency => failedCodes.Contains(dependency.Code));
    }

    /// <summary>
    /// Membership across every place a component can be installed: the four registries
    /// (providers, plugins, apps and themes, by their Code) and the store rows the
    /// installer path writes for any other kind. Install can never re-run for a member.
    /// </summary>
    public static bool IsInstalled(IServiceProvider services, string code)
        => TalteRexComponentsHelper.GetProvidersList().Any(package => string.Equals(package?.Code, code, StringComparison.OrdinalIgnoreCase))
        || TalteRexComponentsHelper.GetPluginsList().Any(package => string.Equals(package?.Code, code, StringComparison.OrdinalIgnoreCase))
        || TalteRexComponentsHelper.GetAppsList().Any(package => string.Equals(package?.Code, code, StringComparison.OrdinalIgnoreCase))
        || TalteRexComponentsHelper.GetThemesList().Any(package => string.Equals(package?.Code, code, StringComparison.OrdinalIgnoreCase))
        || !string.IsNullOrWhiteSpace(InstalledComponentsStore.GetVersion(services, code));

    /// <summary>
    /// Parse a stored JSON array of codes into a case-insensitive set. A corrupt or
    /// empty value is a fresh state: log and treat as empty rather than failing boot.
    /// </summary>
    public static HashSet<string> ParseOfferedCodes(object? raw)
    {
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A JsonElement string gives its inner text, any other JsonElement such as a stored array
        // gives its raw JSON, and other values go through ToString; both stored forms of ["a","b"]
        // yield the same text.
        var text = raw is JsonElement element
            ? element.ValueKind == JsonValueKind.String ? element.GetString() ?? "" : element.GetRawText()
            : raw?.ToString() ?? "";

        // Null or blank stored values mean nothing has been offered yet.
        if (string.IsNullOrWhiteSpace(text))
        {
            return codes;
        }

        try
        {
            // A JSON null deserializes to null and becomes an empty list.
            foreach (var code in JsonSerializer.Deserialize<List<string>>(text) ?? [])
            {
                // The set's comparer merges "Notes" and "notes" into one entry.
                codes.Add(code);
            }
        }
        catch (JsonException)
        {
            // Text such as "a,b" or a JSON object lands here, and the set comes back empty, so
            // every optional item counts as not offered on the next revision change.
            Console.WriteLine($"[InstanceBundle] {InstanceBundlePlanner.OfferedCodesKey} is not a JSON array — treating as empty.");
        }

        return codes;
    }

    /// <summary>
    /// Duplicates are dropped case-insensitively, with the first spelling kept, and the rest sorted
    /// ordinally, so the same set always stores the same text: ["b","A","a"] becomes ["A","b"].
    /// </summary>
    public static string SerializeOfferedCodes(IEnumerable<string> codes)
        => JsonSerializer.Serialize(codes.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.Ordinal));
}
