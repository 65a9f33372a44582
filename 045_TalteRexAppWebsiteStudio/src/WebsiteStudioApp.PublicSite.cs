/*
 * Serves the public site and the theme admin list. GetSitePage normalizes the requested path and
 * resolves the site, route, navbar, footer and theme for it. It returns either a login redirect or
 * the page fields together with layout, site and tracking data. GetSiteTheme makes sure the theme
 * store exists and syncs drafts once. It then reads every theme row and every page row, counts how
 * many pages use each theme code, and returns the active theme, the design look and a sorted theme
 * list. Both actions turn workspace exceptions into their own result and every other exception
 * into a generic error carrying the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Website.Studio.Interfaces;
using TalteRex.App.Website.Studio.Extensions;
using TalteRex.App.Website.Studio.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalteRex.App.Website.Studio;

public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
{
    /// <summary>
    /// Replaces each PageToken match with the value found at the matched path in vars, and a
    /// missing or null value becomes empty. In json mode the value is escaped for use inside an
    /// existing JSON string literal, so He said "hi" becomes He said \"hi\". The escape flag
    /// applies only when json is false.
    /// </summary>
    private static string FillPageVars(string text, JObject vars, bool json, bool escape = false)
    {
        // Text with no token opener is returned unchanged, which skips the regex pass.
        if (!text.Contains("{{")) return text;
        return PageToken.Replace(text, m =>
        {
            JToken? token = ValueAt(vars, m.Groups[1].Value);
            string value = token == null || token.Type == JTokenType.Null ? "" : token.ToString();
            if (json)
            {
                string escaped = JsonConvert.ToString(value);
                // JsonConvert.ToString wraps its output in quotes, and this slice strips them so
                // only the escaped body is inserted.
                return escaped[1..^1];
            }
            return escape ? E(value) : value;
        });
    }

    /// <summary>
    /// Reads only the text after the first '?' and drops any '#' fragment. Each pair is split on
    /// its first '=' only, and '+' becomes a space before unescaping, so an encoded %2B stays a
    /// plus sign. For example, "/p?a=1&amp;b=x+y#top" yields {a:"1", b:"x y"}.
    /// </summary>
    private static JObject QueryValues(string raw)
    {
        var values = new JObject();
        int index = raw.IndexOf('?');
        if (index < 0) return values;
        string[] pairs = raw[(index + 1)..].Split('#')[0].Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (string pair in pairs)
        {
            string[] kv = pair.Split('=', 2);
            string key = Uri.UnescapeDataString(kv[0].Replace('+', ' '));
            // Pairs with an empty key, such as "=v", are ignored.
            if (key.Length == 0) continue;
            // A key without '=' maps to an empty string, and a repeated key keeps its last value
            // because the indexer overwrites.
            values[key] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
        }
        return values;
    }

    /// <summary>
    /// Null is encoded as an empty string rather than passed on.
    /// </summary>
    private static string E(string value)
        => WebUtility.HtmlEncode(value ?? "");

    public async Task<APIResult> GetSitePage(object obj)
    {
        try
        {
            // A body that deserializes to null falls back to a default request model, so the path
            // is still normalized.
            GetSitePageRequestModel request = ActionHelper.DeserializeSingleValue<GetSitePageRequestModel>(obj) ?? new();
            string path = NormalizePath(request.Path);

            SiteResolution? site = await ResolveSite(path, null);
            // A null resolution is reported as page-not-found.
            if (site == null)
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get())
                    .OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult();

            // Protected page + unauthenticated caller: hand back the login
            // path so a PUBLIC client can redirect.
            if (!string.IsNullOrWhiteSpace(site.RedirectUrl))
                return WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get())
                    .DATA_LOADED.GetAPIResult(new Dictionary<string, object?>
                    {
                        ["Redirect"] = site.RedirectUrl,
                        ["Reason"] = "AUTH_REQUIRED"
                    });

            // Fields absent from the page record come through as null via GetValueOrDefault.
            Dictionary<string, object?> doc = site.Page;
            Dictionary<string, string> routeParams = site.Params;
            string navbar = site.Navbar;
            string footer = site.Footer;

            // ShowInSearchEngine is coerced to a bool through IsTrue, and Site and Tracking are
            // converted with ToClr before being returned.
            var result = new Dictionary<string, object?>
            {
                ["Page"] = new Dictionary<string, object?>
                {
                    ["Id"] = doc.GetValueOrDefault("Id"),
                    ["Name"] = doc.GetValueOrDefault("Name"),
                    ["Slug"] = doc.GetValueOrDefault("Slug"),
                    ["Description"] = doc.GetValueOrDefault("Description"),
                    ["Content"] = doc.GetValueOrDefault("Content"),
                    ["Variables"] = doc.GetValueOrDefault("Variables"),
                    ["ShowInSearchEngine"] = IsTrue(doc.GetValueOrDefault("ShowInSearchEngine"))
                },
                ["Path"] = path,
                ["Params"] = routeParams,
                ["Navbar"] = navbar,
                ["Footer"] = footer,
                ["Theme"] = site.Theme,
                ["Site"] = ToClr(site.Site),
                ["Tracking"] = ToClr(await PublicTracking())
            };

            return WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get())
                .DATA_LOADED.GetAPIResult(result);
        }
        catch (TalteRexException ex)
        {
            // Workspace exceptions keep their own error code.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Any other failure becomes the generic error with only the exception message.
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> GetSiteTheme(object obj)
    {
        try
        {
            await EnsureThemesCollection();
            // Draft sync runs only while _draftsSynced is false.
            if (!_draftsSynced) await SyncThemeDrafts();

            List<Dictionary<string, object?>> all =
                await Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES", new List<DatabaseQuerySearchItem>());
            // The list shares the same rows as the active-theme lookup below.
            var themes = all;

            JObject brand = await Brand();

            // Theme usage: count pages per theme code from the pages
            // collection (themes JSON lives in each page's Variables).
            List<Dictionary<string, object?>> pagesAll =
                await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES", new List<DatabaseQuerySearchItem>());
            // Each page's Variables is parsed and its "theme" value is read. Blank values are
            // skipped and codes are grouped case-insensitively, with the key taken from the first
            // spelling seen. For example, pages with "Aurora", "aurora" and no theme give
            // {"Aurora": 2}, and a row with code "AURORA" still finds 2 because the lookup also
            // ignores case.
            Dictionary<string, int> pageCounts = pagesAll
                .Select(p => ParseObject(p.GetValueOrDefault("Variables")).Value<string>("theme"))
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c!)
                .GroupBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            // Themes are ordered active first, then by LastUpdatedOn falling back to CreatedOn,
            // newest first. Those dates are compared as their string forms.
            return WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get())
                .DATA_LOADED.GetAPIResult(new Dictionary<string, object?>
                {
                    // Which theme is in force, and through which route.
                    // Computed from the SAME rows as the list below, so
                    // the pill can never disagree with the table.
                    ["Active"] = await ActiveThemeInfo(all, brand),
                    ["Design"] = DesignOnlyLook(brand),
                    ["Themes"] = themes.OrderByDescending(row => IsTrue(row.GetValueOrDefault("IsActive")))
                        .ThenByDescending(row => row.GetValueOrDefault("LastUpdatedOn")?.ToString() ??
                                                 (row.GetValueOrDefault("CreatedOn")?.ToString() ?? ""))
                        .Select(row =>
                        {
                            // A missing code becomes "", which always gets a page count of 0
                            // because blank codes were never counted.
                            string code = row.GetValueOrDefault("Code")?.ToString() ?? "";
                            return new Dictionary<string, object?>
                            {
                                ["Id"] = row.GetValueOrDefault("Id"),
                                ["Code"] = code,
                                ["Package"] = PackageOf(code),
                                ["Name"] = row.GetValueOrDefault("Name"),
                                ["Version"] = row.GetValueOrDefault("Version"),
                                ["Target"] = row.GetValueOrDefault("Target"),
                                ["IsActive"] = IsTrue(row.GetValueOrDefault("IsActive")),
                                ["BaseUrl"] = row.GetValueOrDefault("BaseUrl"),
                                ["Settings"] = ToClr(ParseToken(row.GetValueOrDefault("Settings"))),
                                ["Values"] = ToClr(ParseObject(row.GetValueOrDefault("Values"))),
                                ["Pages"] = pageCounts.GetValueOrDefault(code, 0),
                                ["Look"] = ThemeLook(row, brand),
                                ["CreatedOn"] = row.GetValueOrDefault("CreatedOn"),
                                ["UpdatedOn"] = row.GetValueOrDefault("LastUpdatedOn") ?? row.GetValueOrDefault("CreatedOn")
                            };
                        }).ToList()
                });
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Unexpected errors are reduced to the generic code with the message.
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }
}
