using System.Text.RegularExpressions;
using NuGet.Versioning;
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Helpers;

/// <summary>
/// Checks component versions against dependency ranges, taking both NuGet interval syntax and
/// operator shorthand such as "&gt;=1.2".
/// </summary>
internal static class ComponentCompatibilityHelper
{
    /// <summary>
    /// Compound ranges authors write without NuGet interval syntax, e.g. ">0.2.0 <=1.0.0" or ">=0.2.0 <1.0.0".
    /// Normalized to NuGet format ([0.2.0, 1.0.0)) before parsing. Space-separated only.
    /// </summary>
    private static readonly Regex CompoundRangeRegex = new Regex(
        @"^(?<minOp>>=|>)\s*(?<minVer>[^\s,]+)\s+(?<maxOp><=|<)\s*(?<maxVer>[^\s,]+)$|^(?<maxOp><=|<)\s*(?<maxVer>[^\s,]+)\s+(?<minOp>>=|>)\s*(?<minVer>[^\s,]+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Provider codes from the package's own provider and from dependencies.providers (mandatory, then optional).
    /// </summary>
    public static IEnumerable<string> GetProvidersToValidate(TalteRexComponentPackage package)
    {
        // Case-insensitive set, so a provider named both as the package's own and as a dependency
        // is validated once.
        var providers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(package.Provider))
        {
            providers.Add(package.Provider);
        }

        foreach (var reference in package.Dependencies.EnumerateProviders())
        {
            if (!string.IsNullOrWhiteSpace(reference.Code))
            {
                providers.Add(reference.Code);
            }
        }
        return providers;
    }

    /// <summary>
    /// Gets the provider VersionRange from dependencies.providers or dependencies.optional.providers.
    /// </summary>
    public static string? GetProviderVersionRange(TalteRexComponentPackage package, string providerCode)
    {
        return package.Dependencies.FindProviderVersionRange(providerCode);
    }

    /// <summary>
    /// Gets the plugin VersionRange from dependencies.plugins or dependencies.optional.plugins.
    /// </summary>
    public static string? GetPluginVersionRange(TalteRexComponentPackage package, string pluginCode)
    {
        return package.Dependencies.FindPluginVersionRange(pluginCode);
    }

    /// <summary>
    /// Checks whether a component version satisfies the given version range.
    /// </summary>
    public static bool IsVersionCompatible(string version, string? versionRange)
    {
        if (string.IsNullOrWhiteSpace(versionRange))
        {
            // A missing range means any version is accepted.
            return true;
        }

        // A version or range that cannot be parsed counts as incompatible, not as satisfied.
        if (!NuGetVersion.TryParse(NormalizeVersion(version), out var parsedVersion))
        {
            return false;
        }

        if (!VersionRange.TryParse(NormalizeVersionRange(versionRange), out var range))
        {
            return false;
        }

        return range.Satisfies(parsedVersion);
    }

    /// <summary>
    /// Resolves the lowest available version from the marketplace response that satisfies the given range.
    /// </summary>
    /// <param name="availableVersions">Versions from the marketplace (e.g., ["3.6.0", "4.0.0", "4.0.2"])</param>
    /// <param name="versionRange">Version range (e.g., ">=4.0.0" or "[4.0.0, 5.0.0)")</param>
    /// <param name="installedVersion">Currently installed version to compare against (must resolve higher)</param>
    /// <returns>Lowest satisfying version, or null if none found</returns>
    public static string? ResolveCompatibleVersion(IEnumerable<string> availableVersions, string versionRange, string? installedVersion = null)
    {
        if (string.IsNullOrWhiteSpace(versionRange))
        {
            return null;
        }

        NuGetVersion? installed = null;
        // An installed version that cannot be parsed is ignored, so any version in the range
        // qualifies.
        if (!string.IsNullOrWhiteSpace(installedVersion) && NuGetVersion.TryParse(NormalizeVersion(installedVersion), out var parsedInstalled))
        {
            installed = parsedInstalled;
        }

        if (!VersionRange.TryParse(NormalizeVersionRange(versionRange), out var range))
        {
            return null;
        }

        // Unparseable marketplace entries are dropped; with available ["3.6.0","4.0.0","4.0.2"],
        // range ">=4.0.0" and installed "4.0.0", this yields "4.0.2".
        var matchingVersions = availableVersions
            .Select(v => NormalizeVersion(v))
            .Where(v => NuGetVersion.TryParse(v, out _))
            .Select(v => NuGetVersion.Parse(v))
            .Where(v => range.Satisfies(v))
            .Where(v => installed == null || v > installed)
            .OrderBy(v => v)
            .ToList();

        return matchingVersions.FirstOrDefault()?.ToNormalizedString();
    }

    /// <summary>
    /// Compares two versions: positive when left is newer, negative when older, 0 when equal, and
    /// null when either cannot be parsed.
    /// </summary>
    public static int? CompareVersions(string left, string right)
    {
        if (!NuGetVersion.TryParse(NormalizeVersion(left), out var leftVersion)
            || !NuGetVersion.TryParse(NormalizeVersion(right), out var rightVersion))
        {
            return null;
        }

        return leftVersion.CompareTo(rightVersion);
    }

    /// <summary>
    /// Checks whether the installed version satisfies the dependency's VersionRange.
    /// </summary>
    public static bool IsUpgradeNeeded(string? installedVersion, string? versionRange)
    {
        if (string.IsNullOrWhiteSpace(versionRange))
        {
            return false;
        }

        // A missing installed version becomes "" and fails to parse, so an upgrade is reported as
        // needed.
        return !IsVersionCompatible(installedVersion ?? string.Empty, versionRange);
    }

    private static string NormalizeVersion(string version)
    {
        // Pads short versions: "4" becomes "4.0.0" and "4.6" becomes "4.6.0"; three or more parts
        // pass unchanged.
        version = version.Trim();
        var parts = version.Split('.');
        return parts.Length switch
        {
            1 => $"{parts[0]}.0.0",
            2 => $"{parts[0]}.{parts[1]}.0",
            _ => version
        };
    }

    /// <summary>
    /// Normalizes a version range string from the common ">= 0.2.0" format
    /// into NuGet range syntax ([0.2.0, )).
    /// Also accepts "> 0.2.6 <1.2.4 " (NuGet interval with spaces after operators) by parsing with regex first.
    /// Passes through already-valid NuGet ranges unchanged.
    /// </summary>
    private static string NormalizeVersionRange(string versionRange)
    {
        versionRange = versionRange.Trim();
        if (versionRange.Length == 0)
        {
            return versionRange;
        }

        // Already NuGet interval syntax
        if (versionRange[0] == '(' || versionRange[0] == '[')
        {
            // Starts with a bracket, so it is already a NuGet interval and passes through
            // unnormalized.
            return versionRange;
        }

        var compoundMatch = CompoundRangeRegex.Match(versionRange);
        if (compoundMatch.Success)
        {
            var minOp = compoundMatch.Groups["minOp"].Value;
            var maxOp = compoundMatch.Groups["maxOp"].Value;
            var minVer = NormalizeVersion(compoundMatch.Groups["minVer"].Value);
            var maxVer = NormalizeVersion(compoundMatch.Groups["maxVer"].Value);

            // ">=X" is inclusive ([), ">X" is exclusive ((). Same for "<=" (]) and "<" ()).
            var openChar = minOp == ">=" ? '[' : '(';
            // Example: ">0.2.0 <=1.0.0" becomes "(0.2.0,1.0.0]".
            var closeChar = maxOp == "<=" ? ']' : ')';
            return $"{openChar}{minVer},{maxVer}{closeChar}";
        }

        // Two-character operators are tested before one-character ones, so ">=" is never read as
        // ">".
        if (versionRange.StartsWith(">=", StringComparison.Ordinal))
        {
            return "[" + NormalizeVersion(versionRange.Substring(2).Trim()) + ",)";
        }
        if (versionRange.StartsWith(">", StringComparison.Ordinal) && !versionRange.StartsWith(">=", StringComparison.Ordinal))
        {
            return "(" + NormalizeVersion(versionRange.Substring(1).Trim()) + ",)";
        }
        if (versionRange.StartsWith("<=", StringComparison.Ordinal))
        {
            return "(," + NormalizeVersion(versionRange.Substring(2).Trim()) + "]";
        }
        if (versionRange.StartsWith("<", StringComparison.Ordinal) && !versionRange.StartsWith("<=", StringComparison.Ordinal))
        {
            return "(," + NormalizeVersion(versionRange.Substring(1).Trim()) + ")";
        }
        if (versionRange.StartsWith("=", StringComparison.Ordinal))
        {
            var exact = NormalizeVersion(versionRange.Substring(1).Trim());
            return $"[{exact},{exact}]";
        }

        // Bare version without an operator (e.g. "4.6.0-beta"): normalized to an exact-match range ([v,v]).
        if (NuGetVersion.TryParse(NormalizeVersion(versionRange), out _))
        {
            // A bare "4.6" becomes "[4.6.0,4.6.0]", an exact match, not a minimum.
            var exact = NormalizeVersion(versionRange);
            return $"[{exact},{exact}]";
        }

        // Anything else is passed on as it is, and a failed TryParse then treats it as
        // incompatible.
        return versionRange;
    }
}
