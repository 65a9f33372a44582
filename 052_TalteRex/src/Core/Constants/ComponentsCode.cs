/*
 * Holds the component codes the core treats as required or as fatal when they fail to load, and
 * answers membership questions about them. Managed hosts require only RequiredProviders; unmanaged
 * hosts also require UnmanagedRequiredProviders. The sets are public mutable statics shared by
 * every check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalteRex.Core.Constants;
public static class ComponentsCode
{
    // Components
    public static HashSet<string> RequiredProviders = new()
    {
        "OBROVIK_PROVIDER_DATABASE",
        "OBROVIK_PROVIDER_AUTHENTICATION",
        "OBROVIK_PROVIDER_AUTHORIZATION",
    };

    public static HashSet<string> UnmanagedRequiredProviders = new()
    {
        "OBROVIK_PROVIDER_ENCRYPTION",
        "OBROVIK_PROVIDER_SECRETS",
        "OBROVIK_PROVIDER_KEY_STORE",
    };

    public static HashSet<string> RequiredApplications = new()
    {
        "OBROVIK_APP_WORKSPACE_MANAGER"
    };

    public static HashSet<string> FatalOnLoadFailure = new(StringComparer.OrdinalIgnoreCase)
    {
        // Providers
        "OBROVIK_PROVIDER_DATABASE",
        "OBROVIK_PROVIDER_AUTHENTICATION",
        "OBROVIK_PROVIDER_AUTHORIZATION",
        // Baseline plugins
        "OBROVIK_PLUGIN_DATABASE_POSTGRESQL",
        "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY",
        "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER"
    };

    /// <summary>
    /// A blank code is never required. Matching here is case-sensitive, unlike FatalOnLoadFailure.
    /// </summary>
    public static bool IsRequiredProvider(string code, bool isManaged)
        => !string.IsNullOrWhiteSpace(code)
            && (RequiredProviders.Contains(code)
                || (!isManaged && UnmanagedRequiredProviders.Contains(code)));

    public static HashSet<string> GetRequiredProviders(bool isManaged)
    {
        // Managed hosts get the shared set itself, so changes to it alter RequiredProviders;
        // unmanaged hosts get a new union of both sets.
        if (isManaged) return RequiredProviders;
        return new HashSet<string>(RequiredProviders.Concat(UnmanagedRequiredProviders));
    }

    public static bool IsFatalOnLoadFailure(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return false;
        // Listed codes match in any case, and whole families also match by prefix, so
        // OBROVIK_PLUGIN_DATABASE_X returns true although it is not listed.
        if (FatalOnLoadFailure.Contains(code)) return true;
        // Any plugin of the baseline plugin families.
        if (code.StartsWith("OBROVIK_PLUGIN_DATABASE_", StringComparison.OrdinalIgnoreCase)) return true;
        if (code.StartsWith("OBROVIK_PLUGIN_AUTHENTICATION_", StringComparison.OrdinalIgnoreCase)
            || code.StartsWith("OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // Core
    public const string Core = "OBROVIK_CORE";


    // Providers
    public const string BackgroundJobsProvider = "OBROVIK_PROVIDER_BACKGROUND_JOBS";
}
