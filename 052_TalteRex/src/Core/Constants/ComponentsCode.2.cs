/*
 * Holds the fixed component codes the core refers to, the sets of required providers and
 * applications, and the rule for which components are fatal when they fail to load.
 * IsFatalOnLoadFailure checks the explicit set first, then falls back to prefix matching, so a
 * code such as OBROVIK_PLUGIN_DATABASE_MYSQL counts as fatal without being listed.
 */
namespace TalteRex.Core.Constants;

public static class ComponentsCode
{
    public const string Core = "OBROVIK_CORE";
    public const string BackgroundJobsProvider = "OBROVIK_PROVIDER_BACKGROUND_JOBS";

    public static HashSet<string> RequiredProviders = new()
    {
        "OBROVIK_PROVIDER_DATABASE",
        "OBROVIK_PROVIDER_AUTHENTICATION",
        "OBROVIK_PROVIDER_AUTHORIZATION"
    };

    public static HashSet<string> RequiredApplications = new()
    {
        "OBROVIK_APP_WORKSPACE_MANAGER"
    };

    /// <summary>
    /// Unlike the two sets above, which use the default case-sensitive comparer, lookups in this
    /// set ignore case.
    /// </summary>
    public static HashSet<string> FatalOnLoadFailure = new(StringComparer.OrdinalIgnoreCase)
    {
        "OBROVIK_PROVIDER_DATABASE",
        "OBROVIK_PROVIDER_AUTHENTICATION",
        "OBROVIK_PROVIDER_AUTHORIZATION",
        "OBROVIK_PLUGIN_DATABASE_POSTGRESQL",
        "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY",
        "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER",
    };

    public static bool IsFatalOnLoadFailure(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return false;
        if (FatalOnLoadFailure.Contains(code)) return true;

        // Only plugins starting with OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_ are fatal, not every
        // authorization plugin.
        return code.StartsWith("OBROVIK_PLUGIN_DATABASE_", StringComparison.OrdinalIgnoreCase)
            || code.StartsWith("OBROVIK_PLUGIN_AUTHENTICATION_", StringComparison.OrdinalIgnoreCase)
            || code.StartsWith("OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_", StringComparison.OrdinalIgnoreCase);
    }
}
