/*
 * Helpers that copy header values, read lists of ids, and apply version update scripts. Id text
 * goes through AddFromText or AddFromJsonElement into AddGuid, which adds each valid, non-empty,
 * new Guid to a list the caller owns. That list keeps first-seen order and holds no duplicates.
 * UpdateScriptRange runs script versions in ascending order and stops at the first failed result.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.App.Hourglass.Constants;
using TalteRex.App.Hourglass.Extensions;
using TalteRex.App.Hourglass.Models;
using Microsoft.AspNetCore.Http;
using System.Text.Json;

namespace TalteRex.App.Hourglass;

public partial class HourglassApp : TalteRexAppBase, IHourglassApp
{
    /// <summary>
    /// Null and empty values are skipped, so they never add or overwrite an entry; a non-empty
    /// value replaces any entry already under the same name.
    /// </summary>
    private static void Header(string name, string? value, ref Dictionary<string, string> headers)
    {
        if (!string.IsNullOrEmpty(value))
            headers[name] = value;
    }

    private static void AddGuid(string? text, ref List<Guid> ids)
    {
        // Trims before parsing and drops Guid.Empty and ids already in the list; Contains scans
        // the list linearly.
        if (Guid.TryParse(text?.Trim(), out Guid guid) && guid != Guid.Empty && !ids.Contains(guid))
            ids.Add(guid);
    }

    private static void AddFromText(string text, ref List<Guid> ids)
    {
        text = text.Trim();

        // Text that opens with '[' is read only as JSON. Malformed JSON throws before anything is
        // added, and the text is not split as a fallback.
        if (text.StartsWith('['))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(text);
                AddFromJsonElement(doc.RootElement, ref ids);
            }
            catch (JsonException)
            {
            }

            return;
        }

        // Example: " id1 , ; id2" splits into " id1 ", " ", "" and " id2"; the blank parts fail to
        // parse, so only two ids are added.
        foreach (string part in text.Split([',', ';']))
            AddGuid(part, ref ids);
    }

    private static void AddFromJsonElement(JsonElement element, ref List<Guid> ids)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
                AddGuid(item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString(), ref ids);
        }
        else if (element.ValueKind == JsonValueKind.String)
        {
            // A string root goes back into AddFromText, so a string holding a JSON array or a
            // comma list is expanded. The recursion stops there, because array items only reach
            // AddGuid.
            AddFromText(element.GetString() ?? "", ref ids);
        }
    }

    private sealed class PushOutcome
    {
        public bool Linked { get; set; }
        public int Commits { get; set; }
        public int Referencing { get; set; }
        public int Added { get; set; }
    }
}

internal static class UpdateScriptRange
{
    /// <summary>
    /// Runs every script whose version is above current and at most target, in ascending Version
    /// order. A null or unparseable current or target removes that bound. Example: current 1.0,
    /// target 1.2 and scripts 1.2, 1.0, 1.3, 1.1 run 1.1 and then 1.2; duplicate entries each run.
    /// </summary>
    public static async Task<APIResult> RunAsync(
        string? currentVersion,
        string targetVersion,
        IEnumerable<string> scriptVersions,
        Func<string, Task<APIResult>> run)
    {
        Version.TryParse(currentVersion, out Version? current);
        Version.TryParse(targetVersion, out Version? target);

        // Every script version must parse. Sorting parses all of them on the first step, so a bad
        // entry throws before any script runs.
        foreach (string version in scriptVersions.OrderBy(v => Version.Parse(v)))
        {
            Version scriptVersion = Version.Parse(version);

            // Version compares component by component, and a missing component ranks lower, so
            // target 1.2 excludes script 1.2.0.
            if (current is not null && scriptVersion <= current) continue;
            if (target is not null && scriptVersion > target) continue;

            APIResult result = await run(version);
            // The failed result is returned unchanged and later scripts are skipped. Scripts that
            // already ran are not undone here.
            if (!result.Success) return result;
        }

        // Also returned when no script falls in the range.
        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).VERSION_UPDATED.GetAPIResult();
    }
}
