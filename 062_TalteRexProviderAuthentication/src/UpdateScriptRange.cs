/*
 * Runs versioned update scripts in ascending version order, limited to the range above the current
 * version and up to the target version, and stops at the first failure.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Authentication
{
	internal static class UpdateScriptRange
	{
		public static async Task<APIResult> RunAsync(
			string? currentVersion,
			string targetVersion,
			IEnumerable<string> scriptVersions,
			Func<string, Task<APIResult>> run)
		{
			Version.TryParse(currentVersion, out var current);
			Version.TryParse(targetVersion, out var target);

			// For current 1.0, target 1.2 and scripts 1.3, 1.0, 1.1 and 1.2, only 1.1 and then 1.2
			// run. An unparsable current or target removes that bound, and an unparsable script
			// version throws here.
			foreach (string v in scriptVersions.OrderBy(v => Version.Parse(v)))
			{
				var ver = Version.Parse(v);
				if (current is not null && ver <= current) continue;
				if (target is not null && ver > target) continue;

				APIResult result = await run(v);
				if (!result.Success) return result;
			}

			return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).VERSION_UPDATED.GetAPIResult();
		}
	}
}
