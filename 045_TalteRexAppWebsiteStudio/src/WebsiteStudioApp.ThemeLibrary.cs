/*
 * Manages design themes kept in the themes, pages, navbars and footers collections. It can delete
 * a theme with its pages and unshared chrome, return a theme shaped for preview, and save edited
 * page bodies, chrome and pack values. Each public action runs inside LibraryAction, which waits
 * on ThemesGate, checks the request's ThemeId, loads the theme row and turns exceptions into API
 * results. A page belongs to a theme when the "theme" value in its Variables JSON matches the
 * theme's Code. The navbar and footer ids live in page Variables too. PublishRow makes one theme
 * live, assigns roles for its pages and then calls SyncThemeDrafts, which recomputes every themed
 * page's IsDraft flag.
 */
using System.Threading.Tasks;
using TalteRex.App.Website.Studio.Extensions;
using TalteRex.App.Website.Studio.Interfaces;
using TalteRex.App.Website.Studio.Models;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Linq;

namespace TalteRex.App.Website.Studio
{
    public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
    {
        /// <summary>
        /// Deletes the theme's own navbars and footers first, then its pages, then the theme row. A
        /// navbar or footer that a page outside the theme still references is kept.
        /// </summary>
        public async Task<APIResult> DeleteTheme(object obj)
        {
            return await LibraryAction<ThemeRequestModel>(obj, async (request, row, themes) =>
            {
                // A live theme is refused before anything is deleted.
                if (IsTrue(row.GetValueOrDefault("IsActive")))
                {
                    return ErrorCodes.Get().WebsiteStudioApp().OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_LIVE.GetAPIResult();
                }

                string code = row["Code"].ToString();

                // Every page is loaded so that pages outside the theme can be checked for shared
                // navbars and footers.
                var pages = await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES", new List<DatabaseQuerySearchItem>());
                var owned = OwnedPages(pages, code).ToList();
                // Except uses the dictionaries' default reference equality. This works because
                // owned holds the same instances taken from pages.
                var others = pages.Except(owned).ToList();

                // Runs the same sharing check once for the "navbar" key against the navbars
                // collection and once for the "footer" key against the footers collection.
                foreach ((string key, string collection) in new[] { ("navbar", "OBROVIK_APP_WEBSITE_STUDIO_NAVBARS"), ("footer", "OBROVIK_APP_WEBSITE_STUDIO_FOOTERS") })
                {
                    // Pages without the key give null, and OfType<string> drops those. Distinct
                    // ignores case, so "ABC" and "abc" count as one id.
                    var chromeIds = owned
                        .Select(p => ParseObject(p.GetValueOrDefault("Variables")).Value<string>(key))
                        .OfType<string>()
                        .Distinct(StringComparer.OrdinalIgnoreCase);

                    foreach (var chromeId in chromeIds)
                    {
                        // One matching page outside the theme is enough to keep the record.
                        bool shared = others.Any(p =>
                            SameText(ParseObject(p.GetValueOrDefault("Variables")).Value<string>(key), chromeId));

                        // An id that is not a GUID is skipped and nothing is deleted for it.
                        if (!shared && Guid.TryParse(chromeId, out var chromeGuid))
                        {
                            await Delete(collection, chromeGuid);
                        }
                    }
                }

                foreach (var page in owned)
                {
                    // A page whose Id does not parse as a GUID stays in the collection.
                    if (Guid.TryParse(page.GetValueOrDefault("Id")?.ToString(), out var pageId))
                    {
                        await Delete("OBROVIK_APP_WEBSITE_STUDIO_PAGES", pageId);
                    }
                }

                // Guid.Parse throws on a malformed Id. LibraryAction catches that and reports it
                // as a generic error, and anything already deleted above stays deleted.
                await Delete("OBROVIK_APP_WEBSITE_STUDIO_THEMES", Guid.Parse(row["Id"].ToString()));

                // Pages reports how many pages were found for the theme.
                return WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).THEME_REMOVED
                    .GetAPIResult(new Dictionary<string, object> { ["Pages"] = owned.Count });
            });
        }
        // Hands the themer one theme with its pages already joined.
        public async Task<APIResult> GetThemeForPreview(object obj)
        {
            return await LibraryAction<ThemeRequestModel>(obj, async (request, row, themes) =>
            {
                // Every page is loaded and then filtered in memory down to the pages of this
                // theme.
                string code = row["Code"].ToString();
                var pages = OwnedPages(await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES", new List<DatabaseQuerySearchItem>()), code).ToList();
                // A missing BaseUrl becomes empty, so style paths are returned exactly as stored.
                string baseUrl = row.GetValueOrDefault("BaseUrl")?.ToString() ?? "";

                var shaped = new List<Dictionary<string, object>>();
                // The navbar and footer ids come from the page Variables, and the home page's
                // values take precedence.
                var (navbarId, footerId) = ThemeChrome(pages);

                foreach (var p in pages)
                {
                    var vars = ParseObject(p.GetValueOrDefault("Variables"));
                    // Key falls back from the themePage variable to Slug and then to an empty
                    // string.
                    string slug = vars.Value<string>("themePage") ?? (p.GetValueOrDefault("Slug")?.ToString() ?? "");
                    // With no explicit role, a page counts as home only when its key is exactly
                    // "home".
                    string role = vars.Value<string>("role") ?? (slug == "home" ? "home" : null);

                    shaped.Add(new Dictionary<string, object>
                    {
                        ["Id"]       = p.GetValueOrDefault("Id"),
                        ["Key"]      = slug,
                        ["Name"]     = p.GetValueOrDefault("Name"),
                        ["Slug"]     = p.GetValueOrDefault("Slug"),
                        ["Route"]    = vars.Value<string>("route"),
                        ["Role"]     = role,
                        ["Layout"]   = vars.Value<string>("layout"),
                        ["LeftOut"]  = IsLeftOut(vars),
                        ["Content"]  = p.GetValueOrDefault("Content"),
                        ["Variables"] = ToClr(vars)
                    });
                }

                // Sorting on the bool descending puts home pages first. LINQ ordering is stable,
                // so the other pages keep their query order.
                shaped = shaped
                    .OrderByDescending(p => p["Role"] as string == "home")
                    .ToList();

                var outcome = WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).DATA_LOADED;
                // In Styles, entries that contain "://" or start with "/" stay as they are and the
                // rest get baseUrl in front. For example, baseUrl "/packs/a/" with "css/site.css"
                // gives "/packs/a/css/site.css".
                return outcome.GetAPIResult(new Dictionary<string, object>
                {
                    ["Id"]       = row.GetValueOrDefault("Id"),
                    ["Code"]     = code,
                    ["Package"]  = PackageOf(code),
                    ["Name"]     = row.GetValueOrDefault("Name"),
                    ["IsActive"] = IsTrue(row.GetValueOrDefault("IsActive")),
                    ["Styles"]   = ParseStrings(row.GetValueOrDefault("Styles"))
                        .Select(s => s.Contains("://") || s.StartsWith('/') ? s : baseUrl + s).ToList(),
                    ["Fonts"]    = ParseStrings(row.GetValueOrDefault("Fonts")),
                    ["Settings"] = ToClr(ParseToken(row.GetValueOrDefault("Settings"))),
                    ["Values"]   = ToClr(ParseObject(row.GetValueOrDefault("Values"))),
                    ["Pages"]    = shaped,
                    ["Navbar"]   = await ContentById("OBROVIK_APP_WEBSITE_STUDIO_NAVBARS", navbarId),
                    ["Footer"]   = await ContentById("OBROVIK_APP_WEBSITE_STUDIO_FOOTERS", footerId),
                    ["NavbarId"] = navbarId,
                    ["FooterId"] = footerId
                });
            });
        }
        // Save the themer's pass — page bodies, chrome and the pack's own
        // controls — in one go.
        public async Task<APIResult> SaveThemeContent(object obj)
        {
            return await LibraryAction<SaveThemeContentRequestModel>(obj, async (request, row, themes) =>
            {
                string code = row["Code"].ToString();
                var owned = OwnedPages(await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES", new List<DatabaseQuerySearchItem>()), code).ToList();

                // Stage the page bodies first so a bad id fails before anything is written.
                var updates = new List<(object Id, string Content)>();
                // A null Pages list is treated as empty, and then only the theme row is written.
                foreach (var page in request.Pages ?? new List<ThemePageContentModel>())
                {
                    // Only pages of this theme are searched, so an id that belongs to another
                    // theme gets PAGE_NOT_FOUND.
                    var existing = owned.FirstOrDefault(p => SameId(p.GetValueOrDefault("Id"), page.Id.ToString()));
                    if (existing == null)
                    {
                        return ErrorCodes.Get().WebsiteStudioApp().OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND.GetAPIResult();
                    }
                    // A JSON array is stored compact and a JSON string is stored as its raw text.
                    // Anything else, such as an object, number or null, is stored as "[]".
                    updates.Add((existing["Id"], page.Content is JArray jArr ? jArr.ToString(Formatting.None) : page.Content is JValue jValue && jValue.Type == JTokenType.String ? jValue.ToString() : "[]"));
                }

                // Pages are written in request order. The first failed update is returned, and
                // pages written before it keep their new content.
                foreach (var (pageId, body) in updates)
                {
                    var pageSaved = await Update("OBROVIK_APP_WEBSITE_STUDIO_PAGES", pageId, new Dictionary<string, object> { ["Content"] = body });
                    if (!pageSaved.Success)
                    {
                        return pageSaved;
                    }
                }

                // The navbar and footer ids come from the pages' Variables, which this save leaves
                // unchanged.
                var (navbarId, footerId) = ThemeChrome(owned);
                // The request's navbar is dropped when no page of the theme names a navbar. The
                // same holds for the footer below. The results of these two updates are not
                // checked.
                if (request.Navbar != null && navbarId != null)
                {
                    await Update("OBROVIK_APP_WEBSITE_STUDIO_NAVBARS", navbarId, new Dictionary<string, object> { ["Content"] = request.Navbar });
                }
                if (request.Footer != null && footerId != null)
                {
                    await Update("OBROVIK_APP_WEBSITE_STUDIO_FOOTERS", footerId, new Dictionary<string, object> { ["Content"] = request.Footer });
                }

                // Only the pack's own keys travel. A Newtonsoft token straight in
                // would be read by the .NET client as a JSON string and stored double-encoded.
                var packUpdates = new Dictionary<string, object>();
                // Values is saved only when it is a JSON object, and any other token type is
                // ignored.
                if (request.Values is JObject values)
                {
                    packUpdates["Values"] = values.ToString(Formatting.None);
                }
                if (request.Settings != null)
                {
                    packUpdates["Settings"] = request.Settings.ToString(Formatting.None);
                }

                // With no Values or Settings to save, the theme row is still updated. Name is
                // written back with its current value, or with the code when Name is missing.
                if (packUpdates.Count > 0)
                {
                    var packSaved = await Update("OBROVIK_APP_WEBSITE_STUDIO_THEMES", row["Id"], packUpdates);
                    if (!packSaved.Success)
                    {
                        return packSaved;
                    }
                }
                else
                {
                    await Update("OBROVIK_APP_WEBSITE_STUDIO_THEMES", row["Id"], new Dictionary<string, object>
                    {
                        ["Name"] = row.GetValueOrDefault("Name") ?? code
                    });
                }

                // IsLive reflects the row as it was read before the save.
                return WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).THEME_SAVED
                    .GetAPIResult(new Dictionary<string, object>
                    {
                        ["Pages"] = updates.Count,
                        ["IsLive"] = IsTrue(row.GetValueOrDefault("IsActive"))
                    });
            });
        }
        /// <summary>
        /// Shared wrapper for theme actions. It parses the request, finds the theme row by ThemeId
        /// and then runs body with the request, the row and the full theme list.
        /// </summary>
        private async Task<APIResult> LibraryAction<TRequest>(
            object obj,
            Func<TRequest, Dictionary<string, object>, List<Dictionary<string, object>>, Task<APIResult>> body)
            where TRequest : ThemeRequestModel
        {
            // Every action that goes through here waits on the same ThemesGate. The finally block
            // releases it on every path, including early returns and exceptions.
            await ThemesGate.WaitAsync();
            try
            {
                var request = ReadRequest<TRequest>(obj);
                // A missing request body and an empty Guid both count as no theme given.
                if (request == null || request.ThemeId == Guid.Empty)
                {
                    return ErrorCodes.Get().WebsiteStudioApp().OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_REQUIRED.GetAPIResult();
                }

                // The themes collection is made sure of before it is queried.
                await EnsureThemesCollection();
                var themes = await Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES", new List<DatabaseQuerySearchItem>());
                var theme = themes.FirstOrDefault(t => SameId(t.GetValueOrDefault("Id"), request.ThemeId.ToString()));

                // A row without Code counts as not found, because the action bodies read
                // row["Code"] directly.
                if (theme == null || theme.GetValueOrDefault("Code") == null)
                {
                    return ErrorCodes.Get().WebsiteStudioApp().OBROVIK_APP_WEBSITE_STUDIO_THEME_NOT_FOUND.GetAPIResult();
                }

                return await body(request, theme, themes);
            }
            catch (TalteRexException ex)
            {
                // Workspace exceptions keep their own API result. Any other exception becomes
                // GENERIC carrying its message.
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
            finally
            {
                ThemesGate.Release();
            }
        }
        // Sets the live row and makes the pages it owns agree with it.
        // A page that has left the theme is not changed.
        private async Task PublishRow(object rowId, string code, Guid userId)
        {
            // A theme row is written only when its IsActive differs from the wanted value.
            // Afterwards only the row whose Id matches rowId is live.
            foreach (var other in await Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES", new List<DatabaseQuerySearchItem>()))
            {
                bool wantLive = SameId(other.GetValueOrDefault("Id"), rowId.ToString());
                if (wantLive != IsTrue(other.GetValueOrDefault("IsActive")))
                {
                    await Update("OBROVIK_APP_WEBSITE_STUDIO_THEMES", other["Id"], new Dictionary<string, object> { ["IsActive"] = wantLive });
                }
            }

            var pages = await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES", new List<DatabaseQuerySearchItem>());
            foreach (var page in OwnedPages(pages, code))
            {
                var variables = ParseObject(page.GetValueOrDefault("Variables"));
                // Left-out pages get no role assignment.
                if (IsLeftOut(variables))
                {
                    continue;
                }

                // Unlike the preview, this fallback reads only themePage and never looks at Slug.
                string role = variables.Value<string>("role")
                    ?? (SameText(variables.Value<string>("themePage"), "home") ? "home" : null);

                if (!string.IsNullOrWhiteSpace(role))
                {
                    var pageId = page.GetValueOrDefault("Id");
                    if (pageId != null)
                    {
                        await AssignRole(role, pageId, userId);
                    }
                }
            }

            // Drafts are synced last so that they see the IsActive values just written.
            await SyncThemeDrafts();
        }
        // A page of a known theme is a draft unless its theme is live and it
        // has not been left out.
        private async Task SyncThemeDrafts()
        {
            var themes = await Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES", new List<DatabaseQuerySearchItem>());
            // The first active theme found sets liveCode, and it is null when no theme is live.
            string liveCode = themes.FirstOrDefault(t => IsTrue(t.GetValueOrDefault("IsActive")))?.GetValueOrDefault("Code")?.ToString();
            // Theme rows without a Code are dropped, and lookups in the set ignore case.
            var codes = new HashSet<string>(themes.Select(t => t.GetValueOrDefault("Code")?.ToString()).OfType<string>(), StringComparer.OrdinalIgnoreCase);

            var pages = await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES", new List<DatabaseQuerySearchItem>());
            foreach (var page in pages)
            {
                var variables = ParseObject(page.GetValueOrDefault("Variables"));
                string pagesTheme = variables.Value<string>("theme");
                // Pages with no theme, or with a theme that has no row, keep their IsDraft as it
                // is.
                if (string.IsNullOrWhiteSpace(pagesTheme) || !codes.Contains(pagesTheme))
                {
                    continue;
                }

                var id = page.GetValueOrDefault("Id");
                if (id != null)
                {
                    // For example, with "aurora" live, an "aurora" page that is not left out is
                    // published, while any "ember" page stays a draft.
                    bool draft = !SameText(pagesTheme, liveCode) || IsLeftOut(variables);
                    // The page is written only when its flag actually changes.
                    if (IsTrue(page.GetValueOrDefault("IsDraft")) != draft)
                    {
                        await Update("OBROVIK_APP_WEBSITE_STUDIO_PAGES", id, new Dictionary<string, object> { ["IsDraft"] = draft });
                    }
                }
            }

            // The flag is set only after a full pass. If an update throws, it stays as it was.
            _draftsSynced = true;
        }
        // The chrome the pages carry; home's wins over the others'.
        private static (string Navbar, string Footer) ThemeChrome(IEnumerable<Dictionary<string, object>> owned)
        {
            // The first navbar or footer found is used until a home page is reached, and a home
            // page then overrides it. With pages A (n1), home (n2) and C (n3), the navbar is n2. A
            // home page that lacks the key keeps the earlier value.
            string navbar = null;
            string footer = null;
            foreach (var p in owned)
            {
                var vars = ParseObject(p.GetValueOrDefault("Variables"));
                string slug = vars.Value<string>("themePage") ?? (p.GetValueOrDefault("Slug")?.ToString() ?? "");
                bool isHome = (vars.Value<string>("role") ?? (slug == "home" ? "home" : null)) == "home";
                if (navbar == null || isHome) navbar = vars.Value<string>("navbar") ?? navbar;
                if (footer == null || isHome) footer = vars.Value<string>("footer") ?? footer;
            }
            return (navbar, footer);
        }
        /// <summary>
        /// Only a literal true counts as left out, and a missing, false or null value does not.
        /// </summary>
        private static bool IsLeftOut(JObject variables) =>
            variables.Value<bool?>(LeftOutKey) == true;
        private static IEnumerable<Dictionary<string, object>> OwnedPages(
            IEnumerable<Dictionary<string, object>> pages, string code)
        {
            // Filtering is lazy and parses Variables again each time the result is enumerated,
            // which is why callers call ToList.
            return pages.Where(p => SameText(
                ParseObject(p.GetValueOrDefault("Variables")).Value<string>("theme"), code));
        }
        // A page's theme is "<pack>~<appId>"; anything without the seam is a
        // pack of its own.
        internal static string PackageOf(string code)
        {
            // "aurora~42" gives "aurora", and a code without "~" is returned whole.
            int tail = code.IndexOf('~');
            return tail < 0 ? code : code.Substring(0, tail);
        }
    }
}
