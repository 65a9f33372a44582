/*
 * Checks and lists installed themes, working only from each theme's package.obrovik manifest. Validate
 * runs its checks in a fixed order and returns the first failure: assembly, Theme section,
 * license, target app, then every referenced file. ReferencedFiles supplies the file list for that
 * last check. Describe reads each manifest through the same ReadManifest, filters the themes by
 * target app and turns the JSON sections into plain objects with ToClr.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalteRex.Abstractions.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalteRex.Core;

/// <summary>
/// Reads, validates and describes installed themes, based on the <c>package.obrovik</c> manifest at the
/// root of each theme's package.
/// </summary>
internal static class ThemePackageHelper
{
    internal const string TypeName = "THEME";

    /// <summary>
    /// The raw <c>package.obrovik</c> next to an installed theme, or null when there's no parseable one.
    /// </summary>
    internal static JObject ReadManifest(string componentDir)
    {
        // The manifest is looked for directly in the component folder, not under dist.
        string file = Path.Combine(componentDir, "package.obrovik");
        if (!File.Exists(file))
        {
            return null;
        }

        // Any parse failure is caught, so callers treat a corrupt manifest exactly like a missing
        // one. That includes a root that is not a JSON object.
        try
        {
            return JObject.Parse(File.ReadAllText(file));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// What's wrong with the package just read, or null when it'll do: a theme must not contain an
    /// assembly, must have a <c>Theme</c> section, must not be paid, must name an installed app in
    /// <c>Theme.Target</c>, and every file it references must exist under <c>dist</c>.
    /// </summary>
    internal static APIResult Validate(TalteRexComponentPackage package, string componentDir)
    {
        // This check needs only the package, so it runs before any file is read.
        if (!string.IsNullOrWhiteSpace(package.AssemblyName))
        {
            return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(
                $"Theme '{package.Code}' must not contain an assembly.");
        }

        JObject manifest = ReadManifest(componentDir);
        // The "as JObject" cast makes a Theme value that is a string or array count as missing.
        JObject theme = manifest?["Theme"] as JObject;
        if (theme is null)
        {
            return ErrorCodes.Get().Core().ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult(
                $"Theme '{package.Code}' has no Theme section in package.obrovik.");
        }

        // Only free themes can be installed.
        if (string.Equals(manifest["License"]?.Value<string>("Type"), "Paid", StringComparison.OrdinalIgnoreCase))
        {
            return ErrorCodes.Get().Core().COMPONENT_NOT_ALLOWED_FOR_DEPLOYMENT.GetAPIResult(
                $"Theme '{package.Code}' is a paid theme. Paid themes aren't available yet; only free themes can be installed.");
        }

        // A theme must say which app it is for, and that app must be installed.
        string target = theme.Value<string>("Target") ?? "";
        // The "?? """ above guarantees a non-null string, so an absent Target and a
        // whitespace-only Target both land here.
        if (string.IsNullOrWhiteSpace(target))
        {
            return ErrorCodes.Get().Core().ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult(
                $"Theme '{package.Code}' does not say which app it is for (Theme.Target).");
        }
        // The app codes are compared case-insensitively, so a Target of "crm" matches an installed
        // app with code "CRM".
        if (!TalteRexComponentsHelper.GetAppsList().Any(app => string.Equals(app.Code, target, StringComparison.OrdinalIgnoreCase)))
        {
            return ErrorCodes.Get().Core().COMPONENT_DEPENDENCY_NOT_INSTALLED.GetAPIResult(
                $"Theme '{package.Code}' is for '{target}', which is not installed.");
        }

        // The full path of dist is the fixed prefix that every resolved reference must keep.
        string distDir = Path.GetFullPath(Path.Combine(componentDir, "dist"));
        foreach (string reference in ReferencedFiles(theme))
        {
            // GetFullPath collapses "..", so a reference such as "../other/x.css" resolves outside
            // dist.
            string full = Path.GetFullPath(Path.Combine(distDir, reference));
            // A reference that resolves outside dist is reported with the same "missing" message
            // as a file that doesn't exist.
            if (!full.StartsWith(distDir, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            {
                return ErrorCodes.Get().Core().ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult(
                    $"Theme '{package.Code}' is missing dist/{reference}.");
            }
        }
        // Null means the package passed every check.
        return null;
    }

    /// <summary>
    /// Every installed THEME package (restricted to one <paramref name="target"/> app when it's given),
    /// each carrying the manifest's <c>Theme</c> and <c>License</c> sections and the base URL of its
    /// <c>dist</c> folder.
    /// </summary>
    internal static List<object> Describe(string target)
    {
        List<object> themes = new List<object>();
        foreach (TalteRexComponentPackage theme in TalteRexComponentsHelper.GetThemesList())
        {
            // The folder is found from the theme code alone, while the version appears only in
            // BaseUrl.
            string dir = Path.Combine(TalteRexPaths.GetThemesPath(), theme.Code);
            JObject manifest = ReadManifest(dir);
            JObject section = manifest?["Theme"] as JObject;
            // Themes whose manifest or Theme section can't be read are skipped without an error.
            // An empty or blank target lists every theme.
            if (section is not null && (string.IsNullOrWhiteSpace(target) ||
                string.Equals(section.Value<string>("Target"), target, StringComparison.OrdinalIgnoreCase)))
            {
                // The same fallback feeds both Version and BaseUrl, so they always agree. For
                // example, a null version gives "/components/themes/{code}/0.0.1/dist/".
                string version = theme.Version ?? "0.0.1";
                // The manifest is known to be non-null here because section came from it. A
                // missing License section still becomes null through ToClr.
                themes.Add(new
                {
                    Code = theme.Code,
                    Name = theme.Name,
                    Version = version,
                    Info = theme.Info,
                    Theme = ToClr(section),
                    License = ToClr(manifest["License"]),
                    BaseUrl = $"/components/themes/{theme.Code}/{version}/dist/"
                });
            }
        }
        // The list is empty, never null, when no theme qualifies.
        return themes;
    }

    /// <summary>
    /// Plain CLR objects for a JSON token: dictionaries for objects, lists for arrays, raw values for
    /// values, and null for a missing token.
    /// </summary>
    internal static object ToClr(JToken token) => token switch
    {
        null        => null,
        JObject obj => obj.Properties().ToDictionary(p => p.Name, p => ToClr(p.Value)),
        JArray arr  => (object)arr.Select(ToClr).ToList(),
        JValue val  => val.Value,
        _           => token.ToString()
    };

    /// <summary>
    /// The dist-relative files a theme's section points at - <c>Preview</c>, <c>Navbar</c>,
    /// <c>Footer</c>, the <c>Styles</c> entries that aren't absolute URLs, and each page's <c>File</c>.
    /// </summary>
    private static IEnumerable<string> ReferencedFiles(JObject theme)
    {
        // Blank single-file keys are skipped, so these three entries are optional.
        foreach (string key in new[] { "Preview", "Navbar", "Footer" })
        {
            string value = theme.Value<string>(key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                yield return value;
            }
        }

        if (theme["Styles"] is JArray styles)
        {
            foreach (JToken style in styles)
            {
                string file = style.Type == JTokenType.String ? style.Value<string>() : null;
                if (!string.IsNullOrWhiteSpace(file) && !file.Contains("://"))
                {
                    yield return file;
                }
            }
        }

        if (theme["Pages"] is JArray pages)
        {
            foreach (JToken page in pages)
            {
                // A page's File must be a JSON string. A numeric File, or a page without File,
                // adds nothing.
                if (page["File"] is JToken pageFile && pageFile.Type == JTokenType.String)
                {
                    string file = page.Value<string>("File");
                    if (!string.IsNullOrWhiteSpace(file))
                    {
                        yield return file;
                    }
                }
            }
        }
    }
}
