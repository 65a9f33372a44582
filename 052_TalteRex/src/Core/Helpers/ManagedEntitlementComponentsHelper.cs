using TalteRex.Abstractions.Core;
using TalteRex.Core.Models;

namespace TalteRex.Core.Helpers;

/// <summary>
/// Maps entitlements → component <c>IsRequired</c> flags and builds the matching
/// component download request.
/// </summary>
public static class ManagedEntitlementComponentsHelper
{
    // Baseline control-plane components that are always required when known.
    private static readonly string[] BaselineSeeds =
    [
        "OBROVIK_PROVIDER_DATABASE",
        "OBROVIK_PLUGIN_DATABASE_POSTGRESQL",
        "OBROVIK_PROVIDER_HASH",
        "OBROVIK_PLUGIN_HASH_SHA512",
        "OBROVIK_PROVIDER_AUTHENTICATION",
        "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY",
        "OBROVIK_PROVIDER_AUTHORIZATION",
        "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER",
        "OBROVIK_APP_WORKSPACE_MANAGER",
    ];

    public static void ApplyRequiredFlags(ComponentsResult registry, IEnumerable<OBROVIKEntitlementItem> entitlements)
    {
        if (registry == null) return;

        var required = ResolveRequiredCodes(registry, entitlements);
        // Each flag is overwritten, so a component marked required earlier but absent from the new
        // set becomes not required.
        foreach (var item in registry.Providers) item.IsRequired = required.Contains(item.Code);
        foreach (var item in registry.Plugins) item.IsRequired = required.Contains(item.Code);
        foreach (var item in registry.Applications) item.IsRequired = required.Contains(item.Code);
    }

    public static WorkspaceComponentDownloadRequest ToDownloadRequest(ComponentsResult registry)
    {
        if (registry == null) return new WorkspaceComponentDownloadRequest();

        // Codes are deduplicated ignoring case, so two entries differing only in case produce one
        // code.
        return new WorkspaceComponentDownloadRequest
        {
            Providers = registry.Providers
                .Where(p => p.IsRequired)
                .Select(p => p.Code)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            Plugins = registry.Plugins
                .Where(p => p.IsRequired)
                .Select(p => p.Code)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            Apps = registry.Applications
                .Where(a => a.IsRequired)
                .Select(a => a.Code)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
        };
    }

    public static HashSet<string> ResolveRequiredCodes(
        ComponentsResult registry,
        IEnumerable<OBROVIKEntitlementItem> entitlements)
    {
        var known = BuildKnownCodes(registry);
        var required = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var seed in BaselineSeeds)
        {
            // Baseline codes the registry doesn't list are skipped, so a registry without the hash
            // provider yields no request for it.
            if (known.Contains(seed)) required.Add(seed);
        }

        foreach (var seed in CollectEntitlementSeeds(entitlements))
        {
            if (known.Contains(seed)) required.Add(seed);
        }

        return required;
    }

    private static HashSet<string> BuildKnownCodes(ComponentsResult registry)
    {
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void AddRange(IEnumerable<ComponentInfo> items)
        {
            foreach (var item in items)
            {
                // Blank codes are left out, so they can never be marked required.
                if (!string.IsNullOrWhiteSpace(item.Code)) known.Add(item.Code);
            }
        }
        AddRange(registry.Providers);
        AddRange(registry.Plugins);
        AddRange(registry.Applications);
        return known;
    }

    private static IEnumerable<string> CollectEntitlementSeeds(IEnumerable<OBROVIKEntitlementItem> entitlements)
    {
        // Codes compare without case; if a code repeats, the later entry's value wins, and a null
        // value is stored as an empty string.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (entitlements != null)
        {
            foreach (var item in entitlements)
            {
                if (string.IsNullOrWhiteSpace(item.Code)) continue;
                values[item.Code] = item.Value ?? "";
            }
        }

        // The three checks read values differently: the secrets pair needs a truthy flag, the
        // object storage pair any tier other than an explicit off value, and the media pair a
        // positive integer limit.
        if (IsTruthy(GetValue(values, "OBROVIK_SANCTUM_ALLOWED")))
        {
            yield return "OBROVIK_PROVIDER_SECRETS";
            yield return "OBROVIK_PLUGIN_SECRETS_SANCTUM";
        }

        if (IsTierGranted(GetValue(values, "OBROVIK_HOS_TIER")))
        {
            yield return "OBROVIK_PROVIDER_OBJECT_STORAGE";
            yield return "OBROVIK_PLUGIN_OBJECT_STORAGE_DORRAVEL";
        }

        if (IsPositiveInt(GetValue(values, "OBROVIK_MEDIA_STORAGE_LIMIT")))
        {
            yield return "OBROVIK_PROVIDER_MEDIA";
            yield return "OBROVIK_PLUGIN_MEDIA_DORRAVEL";
        }
    }

    private static string GetValue(Dictionary<string, string> values, string code)
        => values.TryGetValue(code, out var v) ? v : "";

    private static bool IsTierGranted(string raw)
    {
        var normalized = Normalize(raw);
        // For example " basic " normalizes to BASIC and grants the tier, while a missing
        // entitlement reads as "" and does not.
        return normalized is not ("" or "NONE" or "0" or "FALSE" or "NO");
    }

    /// <summary>
    /// " 7 " trims to 7 and passes; "0", "-3" or "unlimited" fail.
    /// </summary>
    private static bool IsPositiveInt(string raw) => int.TryParse(raw?.Trim(), out var n) && n > 0;

    private static bool IsTruthy(string raw)
    {
        var normalized = Normalize(raw);
        // Anything else, including "ON" or "T", is false.
        return normalized == "TRUE" || normalized == "1" || normalized == "YES" || normalized == "Y";
    }

    private static string Normalize(string raw) => (raw ?? "").Trim().ToUpperInvariant();
}
