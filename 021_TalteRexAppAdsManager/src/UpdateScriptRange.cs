/*
 * Runs version update scripts in ascending version order. It calls the supplied delegate for each
 * script newer than the current version and not past the target. It stops at and returns the first
 * failed result. When every script passes, or none applies, it returns the core VERSION_UPDATED
 * result.
 */
namespace TalteRex.App.AdsManager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using TalteRex.Abstractions.Core;

    /// <summary>
    /// Runs the update scripts whose version lies in the half-open range
    /// (current, target].
    /// </summary>
    internal static class UpdateScriptRange
    {
        public static async Task<APIResult> RunAsync(
            string currentVersion,
            string targetVersion,
            IEnumerable<string> scriptVersions,
            Func<string, Task<APIResult>> run)
        {
            // A null or unparseable version leaves its bound null, which drops that side of the
            // range, so a blank current version runs every script up to the target.
            _ = Version.TryParse(currentVersion, out var current);
            _ = Version.TryParse(targetVersion, out var target);

            foreach (var scriptVersion in scriptVersions.OrderBy(v => Version.Parse(v)))
            {
                var parsed = Version.Parse(scriptVersion);
                // For example, with current 1.2, target 1.4 and scripts 1.1, 1.3, 1.4 and 1.5,
                // only 1.3 and then 1.4 run.
                if (current != null && parsed <= current) continue;
                if (target != null && parsed > target) continue;

                var result = await run(scriptVersion);
                if (!result.Success) return result;
            }

            return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
        }
    }
}
