/*
 * Holds the core's data-scope authority and decides which components may use system-wide data
 * access. ClaimAuthority must run once at startup, before anything else claims the DataAccessScope
 * authority; every scope entry then passes that same Authority object. IsOnSystemListAsync reads
 * the approved list from OBROVIK_CORE config. EnterSystemForCore lets OBROVIK_CORE itself enter a system
 * scope after logging the entry.
 */
using System.Text.Json;

using TalteRex.Abstractions.Core;
using TalteRex.Core.Stores;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Core.Internal;

internal static class CoreDataScope
{
    // Process-wide system list, one array of codes. Missing means the defaults
    // below; corrupt means OBROVIK_CORE holds it alone.
    internal const string SystemDataAccessKey = "OBROVIK_CORE_SYSTEM_DATA_ACCESS";

    // The authority that grants visibility to code system data; held only by OBROVIK_CORE.
    internal static readonly object Authority = new();

    internal static readonly string[] DefaultSystemDataAccess =
    [
        "OBROVIK_CORE",
        "OBROVIK_APP_DIGITAL_WALLET",
        "OBROVIK_APP_ORGANIZATION_MANAGER",
        "OBROVIK_APP_CLOUD_CONSOLE",
        "OBROVIK_PLUGIN_BACKGROUND_JOBS_HANGFIRE",
        "OBROVIK_PLUGIN_PAYMENT_GATEWAY_STRIPE",
        "OBROVIK_APP_RECORDS",
        "OBROVIK_APP_COLLECTIONS_STUDIO",
        "OBROVIK_APP_IMPORT_EXPORT",
        "OBROVIK_APP_WORKSPACE_MANAGER",
        "OBROVIK_APP_NEXUS",
        "OBROVIK_APP_HOURGLASS",
        "OBROVIK_PLUGIN_SOURCE_CONTROL_GITHUB",
        "OBROVIK_PROVIDER_MEDIA"
    ];

    internal static void ClaimAuthority()
    {
        // A false result means another caller claimed first, and startup stops rather than share
        // the authority.
        if (!DataAccessScope.ClaimAuthority(Authority))
        {
            throw new InvalidOperationException("The data access scope authority was already claimed before core started.");
        }
    }

    internal static async Task<bool> IsOnSystemListAsync(IServiceProvider services, string componentCode)
    {
        var raw = "";

        try
        {
            var configStore = services.GetService<ComponentConfigStore>();
            // A missing config store leaves the value null, which falls back to the default list.
            var value = configStore == null ? null : (object?)await configStore.GetConfig("OBROVIK_CORE", SystemDataAccessKey);
            raw = value?.ToString()?.Trim() ?? "";
        }
        catch (Exception exception)
        {
            // Read failures are only logged; raw stays empty and the defaults apply.
            Console.WriteLine("[DataScope] Reading OBROVIK_CORE_SYSTEM_DATA_ACCESS: " + exception.Message);
        }


        var codes = DefaultSystemDataAccess;
        if (raw.Length > 0)
        {
            try
            {
                // A valid array replaces the defaults entirely, so OBROVIK_CORE is included only if
                // the array names it. A JSON null yields an empty list that admits no one.
                codes = JsonSerializer.Deserialize<string[]>(raw) ?? [];
            }
            catch (JsonException)
            {
                // Malformed means OBROVIK_CORE holds the list alone.
                Console.WriteLine("[DataScope] OBROVIK_CORE_SYSTEM_DATA_ACCESS is not a JSON array of codes; only OBROVIK_CORE may use RunAsSystem");

                codes = ["OBROVIK_CORE"];
            }
        }

        // Entries are trimmed and compared ignoring case, so " obrovik_app_records " admits
        // OBROVIK_APP_RECORDS; null entries never match.
        return codes.Any(c => string.Equals(c?.Trim(), componentCode, StringComparison.OrdinalIgnoreCase));
    }

    internal static IDisposable EnterSystemForCore(IServiceProvider services, string reason)
    {
        // OBROVIK_CORE entering the system scope directly; logged like any system entry.
        SystemAccessLogStore.Record(services, "OBROVIK_CORE", reason, null, null);

        // Passes no organization. The caller must dispose the returned scope to leave system mode.
        return DataAccessScope.Enter(Authority, null, isSystem: true, componentCode: "OBROVIK_CORE", reason: reason);
    }
}
