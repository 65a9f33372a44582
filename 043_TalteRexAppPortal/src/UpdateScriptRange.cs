/*
 * Runs, in ascending version order, each script whose version is above the current version and at
 * or below the target, and stops at the first failed result. If every script succeeds, or none
 * falls in the range, it returns the version-updated success code.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Portal;

/// <summary>
/// Runs the app's update scripts whose versions fall inside (current, target] — the
/// block that a single update moves through.
/// </summary>
internal static class UpdateScriptRange
{
    public static async Task<APIResult> RunAsync(
        string?                         currentVersion,
        string?                         targetVersion,
        IEnumerable<string>             scriptVersions,
        Func<string, Task<APIResult>>   run)
    {
        // A null or unparsable version leaves its bound null, which removes that side of the
        // range.
        Version.TryParse(currentVersion, out var current);
        Version.TryParse(targetVersion,  out var target);

        // Every script string must parse as a version, or Version.Parse throws. For example, with
        // current 1.2, target 1.4 and scripts 1.5, 1.1, 1.3, 1.4, only 1.3 and then 1.4 run.
        foreach (var script in scriptVersions.OrderBy(static v => Version.Parse(v)))
        {
            var v = Version.Parse(script);

            // Already applied by an earlier update — not needed again.
            if (current is not null && v <= current) continue;

            // Lands after the target being applied — a future migration, deferred.
            if (target is not null && v > target) continue;

            var r = await run(script);
            // Scripts that already ran are not undone, and the failing result is returned
            // unchanged.
            if (!r.Success) return r;
        }

        return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
    }
}
