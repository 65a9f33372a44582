/*
 * Filters update scripts to a version window and runs them in ascending version order through the
 * caller's delegate before reporting completion.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Email;

/// <summary>
/// Applies every migration script whose version sits strictly after
/// <paramref name="currentVersion"/> and at or before
/// <paramref name="targetVersion"/>. Scripts already applied are skipped;
/// a per-script failure short-circuits with that result; on full success a
/// single VERSION_UPDATED envelope is returned.
/// </summary>
internal static class UpdateScriptRange
{
    public static async Task<APIResult> RunAsync(
        string currentVersion,
        string targetVersion,
        IEnumerable<string> scriptVersions,
        Func<string, Task<APIResult>> run
    )
    {
        // An unparsable or null version leaves that bound null, so that side of the range is not
        // enforced.
        Version.TryParse(currentVersion, out Version? current);
        Version.TryParse(targetVersion, out Version? target);

        foreach (
            string raw in scriptVersions.OrderBy(v => Version.Parse(v))
        )
        {
            Version version = Version.Parse(raw);
            // With current 1.2 and target 1.4, scripts 1.1 and 1.2 are skipped, 1.3 and 1.4 run,
            // and 1.5 is skipped.
            if (current != null && version <= current)
                continue;
            if (target != null && version > target)
                continue;

            APIResult step = await run(raw);
            if (!step.Success)
                return step;
        }

        // This is also returned when no script falls in the range.
        return SuccessCodes
            .Get()
            .Core()
            .VERSION_UPDATED.GetAPIResult();
    }
}
