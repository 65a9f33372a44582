/*
 * Applies versioned migration scripts that lie between an installed version and a target version,
 * calling a runner supplied by the caller in ascending numeric version order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Authentication.Identity;

internal static class UpdateScriptRange
{
    /// <summary>
    /// Runs, in ascending version order, <paramref name="run"/> for every version
    /// <paramref name="scriptVersions"/> with <c>current &lt; version &lt;= target</c>.
    /// Stops at the first non-success result. Returns the first failure, or the
    /// final success. With no <paramref name="currentVersion"/> it runs every
    /// version <c>&lt;= target</c> (fresh/install apply).
    /// </summary>
    public static async Task<APIResult> RunAsync(
        string? currentVersion,
        string targetVersion,
        IEnumerable<string> scriptVersions,
        Func<string, Task<APIResult>> run)
    {
        // TryParse leaves current or target null when the text is null or cannot be parsed, which
        // switches off that bound. An unparsable target therefore runs every newer script.
        Version.TryParse(currentVersion, out Version? current);
        Version.TryParse(targetVersion, out Version? target);

        // Sorting by parsed Version rather than by string puts 1.10.0 after 1.9.0. Any entry that
        // is not a valid version string makes Version.Parse throw out of this method.
        foreach (string scriptVersion in scriptVersions.OrderBy(v => Version.Parse(v)))
        {
            Version v = Version.Parse(scriptVersion);
            if (current is not null && v <= current) continue;   // already applied
            if (target is not null && v > target) continue;      // beyond requested

            APIResult result = await run(scriptVersion);
            if (!result.Success) return result;                  // stop on failure
        }

        return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
    }
}
