/*
 * Builds a site's design stylesheet and web-font URLs from a brand JSON object, checks single
 * design fields, and runs the theme library actions. SiteDesignCss and SiteDesignFonts use the
 * same FontName check, so every font that gets a CSS variable also gets a stylesheet URL;
 * DesignOnlyLook bundles both into a package look. The publish, unpublish, rename and duplicate
 * actions run through LibraryAction, which passes each callback the request, the theme's row and
 * every theme row. They then read and write the themes, pages, navbars and footers collections
 * through Query, Update and Insert, and GetUserId supplies the acting user for inserts and
 * publishing.
 */
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Website.Studio.Extensions;
using TalteRex.App.Website.Studio.Interfaces;
using TalteRex.App.Website.Studio.Models;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalteRex.App.Website.Studio
{
    public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
    {
        public async Task<APIResult> DeleteRecordsByConditions(object obj)
        {
            ConditionsRequestModel? request = ActionHelper.DeserializeSingleValue<ConditionsRequestModel>(obj);

            // A null request also lands here, because the null-conditional makes the collection
            // null. IsStudioCollection limits the delete to the studio's own collections.
            if (string.IsNullOrWhiteSpace(request?.Collection) || !IsStudioCollection(request.Collection))
            {
                return ErrorCodes.Get().WebsiteStudioApp().OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED.GetAPIResult();
            }

            // Null parameters are sent as an empty list, never as null; the database provider's
            // result is returned unchanged.
            TalteRexComponentActionRequest conditionalDelete = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = request.Collection,
                    Parameters = request.Parameters ?? new List<DatabaseQuerySearchItem>()
                }
            };

            return await _componentContext.Actions.RunAction(conditionalDelete);
        }

        private async Task<Guid> GetUserId()
        {
            // Guid.Empty is returned when the provider call fails or its data is not a Guid.
            Guid userId = Guid.Empty;

            // With no HTTP context, an empty ClaimsPrincipal is sent rather than null.
            TalteRexComponentActionRequest userIdAction = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel
                {
                    User = _httpContextAccessor?.HttpContext?.User
                            ?? new System.Security.Claims.ClaimsPrincipal()
                }
            };

            APIResult userIdResult = await _componentContext.Actions.RunAction(userIdAction);

            if (userIdResult.Success && userIdResult.Data is Guid id)
            {
                userId = id;
            }

            return userId;
        }

        // A site's design as CSS: font, radius and heading declarations,
        // followed by the brand's cleaned custom CSS.
        internal static string SiteDesignCss(JObject brand, bool includeBrandVars)
        {
            if (brand == null) return "";

            // A missing key reads as an empty string and values are trimmed, so every later check
            // sees non-null text.
            string S(string key) => brand.Value<string>(key)?.Trim() ?? "";
            // Only "true" in any letter case turns a toggle on; "1", "yes" or an empty value leave
            // it off.
            bool On(string key) => string.Equals(S(key), "true", StringComparison.OrdinalIgnoreCase);

            // The tokens are the contract every section is built on; a
            // standalone package supplies them itself.
            List<string> decls = includeBrandVars ? BrandVars(brand) : new List<string>();
            // Declarations become custom properties inside one :root block; rules are plain
            // selectors that use those properties.
            List<string> rules = new List<string>();

            // A font that fails FontName adds neither its variable nor its rule; SiteDesignFonts
            // applies the same check, so no stylesheet is linked for it either.
            if (FontName.IsMatch(S("BodyFont")))
            {
                decls.Add("--site-font-body:" + FontStack(S("BodyFont")));
                rules.Add("body{font-family:var(--site-font-body)}");
            }
            if (FontName.IsMatch(S("HeadingFont")))
            {
                decls.Add("--site-font-heading:" + FontStack(S("HeadingFont")));
                rules.Add("h1,h2,h3,h4,h5,h6{font-family:var(--site-font-heading)}");
            }
            // Radius must be a plain invariant integer: "12px" or "12.5" add nothing. "-5" gives
            // 0px, "100" gives 40px, and "8" gives --site-radius:8px plus the .ws-btn rule.
            if (int.TryParse(S("Radius"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int radius))
            {
                decls.Add($"--site-radius:{Math.Clamp(radius, 0, 40)}px");
                rules.Add(".ws-btn{border-radius:var(--site-radius)}");
            }

            // Each toggle appends fixed rules. Fluid and tight headings set different properties
            // on h1 to h3, so both can be on without overriding each other.
            if (On("FluidHeadings"))
                rules.Add("h1{font-size:clamp(2.25rem,1.4rem + 3.6vw,4.5rem)}" +
                          "h2{font-size:clamp(1.75rem,1.2rem + 2.2vw,3rem)}" +
                          "h3{font-size:clamp(1.3rem,1.05rem + 1vw,1.875rem)}");
            if (On("TightHeadings"))
                rules.Add("h1{letter-spacing:-0.035em;line-height:1.05}" +
                          "h2{letter-spacing:-0.025em;line-height:1.12}" +
                          "h3{letter-spacing:-0.015em}");
            if (On("BalancedHeadings"))
                rules.Add("h1,h2,h3{text-wrap:balance}p{text-wrap:pretty}");
            if (On("StickyHeader"))
                rules.Add("body>header{position:sticky;top:0;z-index:50}");

            // With a body font and a radius of 8, this gives
            // ":root{--site-font-body:...;--site-radius:8px}"; with no declarations the block is
            // left out entirely.
            string tokens = decls.Count == 0 ? "" : ":root{" + string.Join(";", decls) + "}";
            // Custom CSS goes through CssGuard.CleanSheet and comes last, so its rules follow the
            // generated ones in the cascade.
            string customCss = CssGuard.CleanSheet(S("CustomCss"));

            // Rules are concatenated with no separator, the three parts are joined by newlines,
            // and empty parts are dropped, so a brand that asks for nothing yields "".
            return string.Join("\n", new[] { tokens, string.Concat(rules), customCss }
                .Where(s => s.Length > 0));
        }

        // Every web font the look names, as one stylesheet URL each.
        internal static List<string> SiteDesignFonts(JObject brand)
        {
            // Heading font comes before body font, and a null brand gives an empty list.
            List<string> urls = new List<string>();
            if (brand == null) return urls;

            foreach (string key in new[] { "HeadingFont", "BodyFont" })
            {
                string family = brand.Value<string>(key)?.Trim() ?? "";
                if (!FontName.IsMatch(family)) continue;

                // A family listed in FontshareFonts gets a Fontshare URL carrying that entry's
                // weights; any other family gets a Google Fonts css2 URL with each run of spaces
                // turned into "+", e.g. "Open Sans" becomes "Open+Sans" with weights 300 to 800.
                string url = FontshareFonts.TryGetValue(family, out string weights)
                    ? "https://api.fontshare.com/v2/css?f[]=" + weights + "&display=swap"
                    : "https://fonts.googleapis.com/css2?family=" +
                      Regex.Replace(family, " +", "+") + ":wght@300;400;500;600;700;800&display=swap";
                // When heading and body use the same family, the URL appears only once.
                if (!urls.Contains(url)) urls.Add(url);
            }
            return urls;
        }

        // The look a package carries, by design and nothing else. Nil where
        // the brand asks for nothing.
        private static Dictionary<string, object>? DesignOnlyLook(JObject brand)
        {
            // Brand variables are included here, so the package carries its own tokens.
            string css = SiteDesignCss(brand, true);
            List<string> fonts = SiteDesignFonts(brand);
            // Null is returned only when neither CSS nor fonts came out.
            if (css.Length == 0 && fonts.Count == 0) return null;

            // The identity fields, Styles and Values stay empty; only Fonts and Css carry content.
            return new Dictionary<string, object>
            {
                ["Code"] = "", ["Name"] = "", ["Version"] = "", ["BaseUrl"] = "",
                ["Styles"] = new List<string>(), ["Fonts"] = fonts,
                ["Css"] = css,
                ["Values"] = new Dictionary<string, object>()
            };
        }

        // Checks a design field's text against the field's type; a field
        // that is not a design field passes through unchanged.
        private static string? CleanDesignField(string key, string text)
        {
            // A null result rejects the text; any other result is the value to store.
            switch (key)
            {
                case "HeadingFont":
                case "BodyFont":
                    return FontName.IsMatch(text) ? text : null;
                case "FluidHeadings":
                case "TightHeadings":
                case "BalancedHeadings":
                case "StickyHeader":
                    // Accepted booleans are normalized to lowercase "true" or "false", the form
                    // the On check in SiteDesignCss reads.
                    return bool.TryParse(text, out bool b) ? (b ? "true" : "false") : null;
                case "Radius":
                    // Radius is clamped and written back in invariant form, so "55" is stored as
                    // "40" and "abc" is rejected.
                    return int.TryParse(text, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int r)
                        ? Math.Clamp(r, 0, 40).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
                // Custom CSS is kept as typed here; it is cleaned only when SiteDesignCss renders
                // it.
                case "CustomCss":
                    return text;
            }
            return text;
        }

        public async Task<APIResult> PublishTheme(object obj) =>
            await LibraryAction(obj, async (PublishThemeRequestModel request,
                Dictionary<string, object> row, List<Dictionary<string, object>> themes) =>
            {
                // The theme's code is what its pages are matched against in OwnedPages.
                string code = row["Code"].ToString()!;

                // The publish doubles as the pages tab's save: the ticked pages
                // become the theme's pages.
                if (request.Pages != null)
                {
                    // Page ids are compared as case-insensitive strings. A null Pages list leaves
                    // every page's flag untouched, while an empty list marks every owned page as
                    // left out.
                    HashSet<string> chosen = new HashSet<string>(
                        request.Pages.Select(id => id.ToString()), StringComparer.OrdinalIgnoreCase);

                    // All pages are fetched with no conditions, and OwnedPages narrows them to
                    // this theme's code.
                    foreach (Dictionary<string, object> page in OwnedPages(
                            await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES", new List<DatabaseQuerySearchItem>()), code))
                    {
                        object? id = page.GetValueOrDefault("Id");
                        if (id == null) continue;

                        JObject variables = ParseObject(page.GetValueOrDefault("Variables"));
                        bool wantLeftOut = !chosen.Contains(id.ToString() ?? "");
                        // Only pages whose left-out state actually changes are written.
                        if (IsLeftOut(variables) == wantLeftOut) continue;

                        // Inclusion removes the key rather than storing false.
                        if (wantLeftOut) variables[LeftOutKey] = true;
                        else variables.Remove(LeftOutKey);

                        await Update("OBROVIK_APP_WEBSITE_STUDIO_PAGES", id, new Dictionary<string, object>
                        {
                            ["Variables"] = variables.ToString(Formatting.None)
                        });
                    }
                }

                // The page flags are written before the theme is published.
                await PublishRow(row["Id"], code, await GetUserId());

                // The reply carries ActiveThemeInfo as it stands after publishing.
                return SuccessCodes.Get().WebsiteStudioApp().THEME_PUBLISHED.GetAPIResult(await ActiveThemeInfo());
            });

        public async Task<APIResult> UnpublishTheme(object obj) =>
            await LibraryAction(obj, async (ThemeRequestModel request,
                Dictionary<string, object> row, List<Dictionary<string, object>> themes) =>
            {
                // The row is written only if it is currently active.
                if (IsTrue(row.GetValueOrDefault("IsActive")))
                {
                    await Update("OBROVIK_APP_WEBSITE_STUDIO_THEMES", row["Id"],
                        new Dictionary<string, object> { ["IsActive"] = false });
                }

                // SyncThemeDrafts runs even when the theme was already inactive.
                await SyncThemeDrafts();
                return SuccessCodes.Get().WebsiteStudioApp().THEME_UNPUBLISHED.GetAPIResult();
            });

        public async Task<APIResult> RenameTheme(object obj) =>
            await LibraryAction(obj, async (RenameThemeRequestModel request,
                Dictionary<string, object> row, List<Dictionary<string, object>> themes) =>
            {
                string value = (request.Name ?? "").Trim();
                // A blank or whitespace-only name is rejected before anything is written.
                if (value.Length == 0)
                {
                    return ErrorCodes.Get().WebsiteStudioApp().OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_REQUIRED.GetAPIResult();
                }

                string oldName = row.GetValueOrDefault("Name")?.ToString() ?? "";
                // Names are made unique against every other theme, excluding this row by
                // reference, so keeping the current name does not change it.
                string name = Unique(value, themes.Where(t => !ReferenceEquals(t, row)).Select(t => t.GetValueOrDefault("Name")?.ToString()), " ");
                await Update("OBROVIK_APP_WEBSITE_STUDIO_THEMES", row["Id"], new Dictionary<string, object> { ["Name"] = name });

                // Keep the navbar's and footer's names tracking the theme
                // they serve.
                await RenameChrome("OBROVIK_APP_WEBSITE_STUDIO_NAVBARS", oldName + " navbar", name + " navbar");
                await RenameChrome("OBROVIK_APP_WEBSITE_STUDIO_FOOTERS", oldName + " footer", name + " footer");

                return SuccessCodes.Get().WebsiteStudioApp().THEME_SAVED.GetAPIResult(new Dictionary<string, object> { ["Name"] = name });
            });

        public async Task<APIResult> DuplicateTheme(object obj) =>
            await LibraryAction(obj, async (DuplicateThemeRequestModel request,
                Dictionary<string, object> row, List<Dictionary<string, object>> themes) =>
            {
                Guid userId = await GetUserId();
                string sourceCode = row["Code"].ToString()!;
                string sourceName = row.GetValueOrDefault("Name")?.ToString() ?? sourceCode;
                // The new code is picked within the source theme's package.
                string code = NextThemeCode(PackageOf(sourceCode), themes);
                // The default name is "<source> copy"; it is made unique against all themes, the
                // source included.
                string name = Unique(
                    string.IsNullOrWhiteSpace(request.Name) ? sourceName + " copy" : request.Name.Trim(),
                    themes.Select(t => t.GetValueOrDefault("Name")?.ToString()), " ");

                Dictionary<string, object> body = new Dictionary<string, object>();
                // Only these fields are copied, and null ones are skipped; Id, Code, Name and
                // IsActive are set fresh below.
                foreach (string key in new[] { "Version", "Target", "BaseUrl", "Styles", "Fonts", "Settings", "Values" })
                {
                    object? v = row.GetValueOrDefault(key);
                    if (v != null) body[key] = v;
                }
                body["Code"] = code;
                body["Name"] = name;
                // A copy always starts unpublished.
                body["IsActive"] = false;

                APIResult created = await Insert("OBROVIK_APP_WEBSITE_STUDIO_THEMES", body, userId);
                // If the theme insert fails, that result is returned and no pages or chrome are
                // copied.
                if (!created.Success) return created;

                // A copy is the author's to edit, so its own chrome and pages.
                // The navbar and footer are copied with it so that an edit
                // does not bleed across themes.
                object? newId = InsertedId(created) ?? (await Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES", CodeEquals(code))).FirstOrDefault()?.GetValueOrDefault("Id");

                // The list is fetched once and grows as copies are made, so later name and slug
                // checks also see the copies.
                List<Dictionary<string, object>> allPages =
                    await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES", new List<DatabaseQuerySearchItem>());
                // This maps source chrome id to copy id, so pages that share a navbar or footer
                // also share one copy of it.
                Dictionary<string, string> chromeCopies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (Dictionary<string, object> page in OwnedPages(allPages, sourceCode).ToList())
                {
                    JObject variables = ParseObject(page.GetValueOrDefault("Variables"));
                    // The copied page is assigned to the new theme's code.
                    variables["theme"] = code;

                    foreach ((string key, string collection, string suffix) in new[]
                        { ("navbar", "OBROVIK_APP_WEBSITE_STUDIO_NAVBARS", "navbar"), ("footer", "OBROVIK_APP_WEBSITE_STUDIO_FOOTERS", "footer") })
                    {
                        string? chromeId = variables.Value<string>(key);
                        if (string.IsNullOrWhiteSpace(chromeId)) continue;

                        // Lookups are cached even when the content is missing; in that case null
                        // is stored and the page keeps the original chrome id.
                        if (!chromeCopies.TryGetValue(chromeId, out string? copyId))
                        {
                            string? content = await ContentById(collection, chromeId);
                            copyId = content == null ? null
                                : await UpsertChrome(collection, name + " " + suffix, content, true, userId);
                            chromeCopies[chromeId] = copyId!;
                        }

                        if (copyId != null) variables[key] = copyId;
                    }

                    // Names are made unique with a space separator and slugs with a hyphen; a
                    // missing name starts from "Page" and a missing slug from "page".
                    string pageName = Unique(page.GetValueOrDefault("Name")?.ToString() ?? "Page",
                        allPages.Select(p => p.GetValueOrDefault("Name")?.ToString()), " ");
                    string pageSlug = Unique(page.GetValueOrDefault("Slug")?.ToString() ?? "page",
                        allPages.Select(p => p.GetValueOrDefault("Slug")?.ToString()), "-");

                    // Copies are always drafts, and missing fields default to an empty
                    // description, "[]" content and search-engine visibility on.
                    Dictionary<string, object> copy = new Dictionary<string, object>
                    {
                        ["Name"] = pageName,
                        ["Slug"] = pageSlug,
                        ["Description"] = page.GetValueOrDefault("Description") ?? "",
                        ["Content"] = page.GetValueOrDefault("Content") ?? "[]",
                        ["IsDraft"] = true,
                        ["ShowInSearchEngine"] = page.GetValueOrDefault("ShowInSearchEngine") ?? true,
                        ["Variables"] = variables.ToString(Formatting.None)
                    };
                    object? pageMode = page.GetValueOrDefault("PageMode");
                    // PageMode is copied only when the source page has one.
                    if (pageMode != null) copy["PageMode"] = pageMode;

                    APIResult madePage = await Insert("OBROVIK_APP_WEBSITE_STUDIO_PAGES", copy, userId);
                    // A failed page insert ends the copy and returns that failure; rows already
                    // inserted are left as they are.
                    if (!madePage.Success) return madePage;

                    // The copy is recorded with its id, or "" if none came back, so the next
                    // page's uniqueness checks count it.
                    allPages.Add(new Dictionary<string, object>(copy) { ["Id"] = InsertedId(madePage) ?? "" });
                }

                // The reply gives the new theme's id, code and final name.
                return SuccessCodes.Get().WebsiteStudioApp().THEME_SAVED.GetAPIResult(
                    new Dictionary<string, object> { ["ThemeId"] = newId!, ["Code"] = code, ["Name"] = name });
            });
    }
}
