/*
 * Resolves the page to serve for a requested path and builds the look it renders with. ResolveSite
 * loads themes, live pages, the home-role page and brand settings in parallel. It then drops
 * drafts and pages bound to a library theme that is not live, and picks the page by preview, home
 * role or route match. It also applies the site switch and the sign-in rules, fills the site
 * values templates read, and adds account links to the live theme's navbar. ThemeLook turns a
 * theme row into a look whose CSS joins a :root block from the settings schema and brand
 * variables, the theme's capped custom CSS and the site design CSS. EnsureThemesCollection runs
 * before any theme query and remembers success in _themesReady.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Css.Dom;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Website.Studio.Interfaces;
using Ganss.Xss;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Security.Claims;

namespace TalteRex.App.Website.Studio
{
    public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
    {
        private async Task<SiteResolution?> ResolveSite(
            string path,
            Dictionary<string, object?>? preview = null)
        {
            // The themes collection must exist before the query below reads it. The home-role
            // lookup only starts for "/", since no other path uses it.
            await EnsureThemesCollection();
            var themesTask = Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES", new List<DatabaseQuerySearchItem>());
            var pagesTask = LivePages();
            var homeIdTask = path == "/" ? RolePageId("home") : Task.FromResult<string?>(null);
            var brandTask = Brand();
            // All four loads run together; every later .Result read returns at once because
            // WhenAll has already completed them.
            await Task.WhenAll(themesTask, pagesTask, homeIdTask, brandTask);
            // The site switch gates the PUBLIC site, so one switch delivers Coming Soon to
            // every visitor. Enforced at resolution, which is the single path that every
            // public request and navigation segment passes through. A preview bypasses it.
            if (preview is null && string.Equals(brandTask.Result.Value<string>("SiteEnabled"), "false", StringComparison.OrdinalIgnoreCase))
                return null;
            var themes = themesTask.Result;
            // The first row whose IsActive is true is the live theme; when no row is active,
            // liveCode is null.
            var liveRow = themes.FirstOrDefault(t => IsTrue(t.GetValueOrDefault("IsActive")));
            string? liveCode = liveRow?.GetValueOrDefault("Code")?.ToString();
            // Rows without a Code are dropped by OfType<string>. Codes are compared
            // case-insensitively, so a page bound to "aurora" matches a library code "AURORA".
            var libraryCodes = new HashSet<string>(themes
                .Select(t => t.GetValueOrDefault("Code")?.ToString()).OfType<string>(),
                StringComparer.OrdinalIgnoreCase);
            // A page explicitly bound to a library theme other than the active one is that
            // theme's own content - it surfaces only while that theme is the website's theme.
            // Switching themes is enough on its own: no per-page flag needs flipping on every
            // page. Pages with no theme stay global, and companion themes (no library entry)
            // never drop out.
            var pages = pagesTask.Result.Where(p => !IsTrue(p.GetValueOrDefault("IsDraft"))).Where(p =>
            {
                // Example: with library codes {A, B} and B live, a page with theme "A" is hidden,
                // while pages with theme "B", "X" (not in the library) or no theme are kept.
                var theme = ParseObject(p.GetValueOrDefault("Variables")).Value<string>("theme");
                return string.IsNullOrWhiteSpace(theme) || !libraryCodes.Contains(theme)
                    || SameText(theme, liveCode);
            }).ToList();
            var page = preview;
            // A preview supplies the page itself; its route values come from matching its own
            // route against the path, or stay empty when that match fails.
            Dictionary<string, string> routeValues = preview is null ? new(StringComparer.OrdinalIgnoreCase) : MatchRoute(RouteOf(preview), path) ?? new(StringComparer.OrdinalIgnoreCase);

            if (page is null && path == "/")
            {
                // The page holding the Home role, else the live theme's home page.
                var homeId = homeIdTask.Result;
                // The page whose Id equals the Home role id wins; otherwise the first live-theme
                // page whose role or themePage is "home".
                page = pages.FirstOrDefault(p => SameId(p.GetValueOrDefault("Id"), homeId))
                    ?? pages.FirstOrDefault(p =>
                    {
                        var v = ParseObject(p.GetValueOrDefault("Variables"));
                        return SameText(v.Value<string>("theme"), liveCode) &&
                            (SameText(v.Value<string>("role"), "home") || SameText(v.Value<string>("themePage"), "home"));
                    });
            }

            if (page is null)
            {
                // Pages are tried in order of how few route parameters their pattern holds,
                // so exact routes win over catch-all pages like Not Found.
                foreach (var p in pages.Select(p => (p, route: RouteOf(p))).OrderBy(x => x.route.Count(c => c == '{')))
                {
                    var values = MatchRoute(p.route, path);
                    if (values is not null)
                    {
                        page = p.p;
                        routeValues = values;
                        break;
                    }
                }
            }

            // No preview, no home page and no route match: nothing is served for this path.
            if (page is null)
                return null;

            var variables = ParseObject(page.GetValueOrDefault("Variables"));
            var brand = brandTask.Result;
            // The themes and brand already loaded are passed in, so ActiveThemeInfo runs neither
            // its own query nor a second Brand call.
            var themeInfo = await ActiveThemeInfo(themes, brand);
            // The design editor's customisations are the site's look: with a theme
            // active they render on every page as the theme's override layer, so a theme
            // update never overwrites them. With no active theme the design look applies
            // on its own.
            var activeTheme = themeInfo ?? DesignOnlyLook(brand);
            // Membership gate: pages marked SignInRequired need an account. Anonymous
            // visitors are redirected to the configured sign-in page; with authentication
            // off such pages resolve to Not Found.
            var authEnabled = string.Equals(brand.Value<string>("AuthenticationEnabled"), "true", StringComparison.OrdinalIgnoreCase);
            // Sign-up is reported as enabled only while authentication is on, whatever
            // SignupEnabled holds.
            var signupEnabled = authEnabled
                && string.Equals(brand.Value<string>("SignupEnabled"), "true", StringComparison.OrdinalIgnoreCase);
            // Guest-first is the default: anonymous visitors browse freely.
            // GuestHomeEnabled=false restores account-gated access.
            var guestFirst = !authEnabled || !string.Equals(brand.Value<string>("GuestHomeEnabled"), "false", StringComparison.OrdinalIgnoreCase);
            // With no HTTP context or no identity the visitor counts as anonymous.
            var authenticated = _httpContextAccessor?.HttpContext?.User?.Identity?.IsAuthenticated ?? false;
            var loginPage = pages.FirstOrDefault(p => SameId(p.GetValueOrDefault("Id"), brand.Value<string>("LoginPageId")));
            var loginUrl = loginPage is null ? "/auth/sign-in" : RouteOf(loginPage);
            // A sign-in page whose route holds a parameter cannot be linked as a plain URL, so the
            // fixed sign-in path replaces it.
            if (loginUrl.Contains('{'))
                loginUrl = "/auth/sign-in";
            string? redirectUrl = null;
            // Ids are compared through SameId so the brand's string id and the row's stored id
            // type can match.
            var isLoginPage = loginPage is not null && SameId(page.GetValueOrDefault("Id"), loginPage.GetValueOrDefault("Id")?.ToString());
            // The sign-in page itself is never gated.
            var gated = !isLoginPage && SignInOnly(variables);
            if (!authEnabled && gated)
                return null; // No provider: never bounce a visitor at a login route that is not mapped.
            if (authEnabled && !authenticated && !isLoginPage)
            {
                // Anonymous + unmarked page: guest-first sites browse freely (the marked CTAs
                // carry the way in); account-gated sites send the visitor to sign-in.
                if (gated || !guestFirst)
                    redirectUrl = (loginPage is null ? "/auth/sign-in" : loginUrl) + "?redirectUrl=" + Uri.EscapeDataString(path);
            }

            // Flags are stored as the strings "true"/"false" because the navbar markup reads site
            // values as placeholders such as {{site.loginUrl}}.
            var siteValues = BrandSite(brand, activeTheme?.GetValueOrDefault("Css") as string);
            siteValues["authEnabled"] = authEnabled ? "true" : "false";
            siteValues["signupEnabled"] = signupEnabled ? "true" : "false";
            siteValues["authenticated"] = authenticated ? "true" : "false";
            siteValues["loginUrl"] = loginUrl;
            siteValues["signupUrl"] = "/auth/sign-up";
            siteValues["logoutUrl"] = "/auth/sign-out";
            // Header and footer content come from the rows the page's variables name.
            var navbarTask = ContentById("OBROVIK_APP_WEBSITE_STUDIO_NAVBARS",
                variables.Value<string>("navbar"));
            var footerTask = ContentById("OBROVIK_APP_WEBSITE_STUDIO_FOOTERS",
                variables.Value<string>("footer"));
            // Header and footer rows are fetched together; a missing navbar or footer name is
            // passed to ContentById as null.
            await Task.WhenAll(navbarTask, footerTask);
            // Header account affordances are added to the live theme's navbar, chosen by
            // the theme code and found by the theme's own block ids.
            var navbar = EnsureThemeAccountLinks(navbarTask.Result, liveCode);
            // The navbar is post-processed only after its content is loaded, so the injected links
            // use the same loginUrl placeholder values set above.
            return new SiteResolution(page, routeValues, navbar, footerTask.Result, activeTheme, siteValues, redirectUrl);
        }

        /// <summary>
        /// True when the page is marked sign-in-only via its content variables
        /// ("signInRequired": true in the page editor's variables JSON). Tolerates real
        /// booleans and boolean strings. Without a marker, the legacy companion page set
        /// (by "themePage") is still honoured; anything else means public.
        /// </summary>
        private static bool SignInOnly(JObject variables)
        {
            // A real boolean marker wins. A string marker counts only if bool.TryParse accepts it,
            // which ignores case, so "True" works but "yes" falls through to the themePage check.
            var marker = variables["signInRequired"];
            if (marker is { Type: JTokenType.Boolean })
                return marker.Value<bool>();
            if (marker is { Type: JTokenType.String } && bool.TryParse(marker.Value<string>(), out var parsed))
                return parsed;
            var themePage = variables.Value<string>("themePage");
            return themePage is not null && CustomerPageKeys.Contains(themePage, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ensures the TinkerPop theme's navbar carries a Sign in affordance next to its
        /// icons - guest-first is the default, so the entry button has to be one click
        /// away on every themed page. Applied only while TinkerPop is the live theme,
        /// so other themes keep the navbar untouched.
        /// </summary>
        private static string EnsureTinkerPopSignIn(string navbar)
        {
            // The class check keeps the insertion idempotent: a navbar already holding the link is
            // returned as is. Content that is not a JSON array of blocks is never parsed.
            if (navbar.Contains("pc-auth-signin", StringComparison.OrdinalIgnoreCase) || !navbar.TrimStart().StartsWith('['))
                return navbar;
            try
            {
                var blocks = JArray.Parse(navbar);
                // Descendants searches every nested object, so the icons block is found at any
                // depth; only the first object with that id is changed.
                var icons = blocks.Descendants().OfType<JObject>()
                    .FirstOrDefault(o => string.Equals(o.Value<string>("id"), "pc-header-icons", StringComparison.OrdinalIgnoreCase))?["data"] as JObject;
                if (icons is null)
                    return navbar;
                // The link is placed before the existing icon HTML; when Html is missing, string
                // concatenation with null leaves just the link.
                icons["Html"] = "<a class=\"pc-auth-signin\" href=\"{{site.loginUrl}}\">Sign in</a>" + icons.Value<string>("Html");
                return blocks.ToString(Formatting.None);
            }
            catch (JsonException)
            {
                // Malformed block JSON leaves the stored navbar unchanged rather than failing the
                // page.
                return navbar;
            }
        }

        private static string? EnsureThemeAccountLinks(string? navbar, string? liveCode)
        {
            // Without a live theme no account links are added, so every navbar passes through
            // untouched.
            if (string.IsNullOrWhiteSpace(liveCode))
                return navbar;
            if (!string.IsNullOrWhiteSpace(navbar) && liveCode.StartsWith("OBROVIK_THEME_TINKERPOP", StringComparison.OrdinalIgnoreCase))
                return EnsureTinkerPopSignIn(navbar);
            // The second branch applies only to OBROVIK_THEME_AURORA codes with a non-empty JSON-array
            // navbar not yet holding the au-header-account block; anything else is returned
            // unchanged.
            if (string.IsNullOrWhiteSpace(navbar) || !liveCode.StartsWith("OBROVIK_THEME_AURORA", StringComparison.OrdinalIgnoreCase) || navbar.Contains("au-header-account", StringComparison.OrdinalIgnoreCase) || !navbar.TrimStart().StartsWith('['))
                return navbar;
            try
            {
                var blocks = JArray.Parse(navbar);
                // The account block goes into the child "blocks" array of the block with id
                // "au-header-bar-c3"; if that block or its array is absent, nothing changes.
                var bar = blocks.Descendants().OfType<JObject>().FirstOrDefault(o => string.Equals(o.Value<string>("id"), "au-header-bar-c3", StringComparison.OrdinalIgnoreCase))?["blocks"] as JArray;
                if (bar is null)
                    return navbar;
                // Inserting at index 0 puts the account links first in that bar. All three links
                // are always written; their hrefs are placeholders filled from the siteValues set
                // in ResolveSite.
                bar.Insert(0, new JObject { ["id"] = "au-header-account", ["type"] = "Paragraph", ["data"] = new JObject { ["Html"] = "<nav class=\"au-account\"><a class=\"au-auth-signin\" href=\"{{site.loginUrl}}\">Sign in</a><a class=\"au-auth-signup\" href=\"{{site.signupUrl}}\">Create account</a><a class=\"au-auth-signout\" href=\"{{site.logoutUrl}}\">Sign out</a></nav>" }, ["style"] = new JObject() });
                return blocks.ToString(Formatting.None);
            }
            catch (JsonException)
            {
                return navbar;
            }
        }

        private async Task EnsureThemesCollection()
        {
            if (_themesReady)
                return;
            // The collection definition is read from the installation's own definition file.
            CollectionDefinition definition = _componentContext.Storage.ReadFileFromInstallation("OBROVIK_APP_WEBSITE_STUDIO_THEMES.json");
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = definition }
            }, null);
            // On fresh creation the collection's information is also registered. "Already exists"
            // counts as ready. Any other error is logged and _themesReady stays false, so the next
            // call tries again.
            if (result.Success)
            {
                await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                    Data = new InsertCollectionInformationModel { CollectionDefinition = definition }
                }, null);
            }
            else if (result.ErrorCode != ErrorCodes.Get().Database().COLLECTION_ALREADY_EXISTS.Code)
            {
                _logger.LogWarning("Website Studio could not create the Themes collection: {Error}", result.ErrorCode);
                return;
            }
            _themesReady = true;
        }

        private async Task<Dictionary<string, object?>?> ActiveThemeInfo(
            List<Dictionary<string, object?>>? rows = null,
            JObject? brand = null)
        {
            if (rows is null)
            {
                await EnsureThemesCollection();
                // Called without rows, the method ensures the collection and queries the themes
                // itself.
                rows = await Query("OBROVIK_APP_WEBSITE_STUDIO_THEMES", new List<DatabaseQuerySearchItem>());
            }
            var active = rows.FirstOrDefault(r => IsTrue(r.GetValueOrDefault("IsActive")));
            if (active is null)
                return null;
            // A brand passed in is reused; otherwise Brand() is awaited here.
            return ThemeLook(active, brand ?? await Brand());
        }

        private static Dictionary<string, object?> ThemeLook(Dictionary<string, object?> row, JObject? brand = null)
        {
            var baseUrl = row.GetValueOrDefault("BaseUrl")?.ToString() ?? "";
            var styles = ParseStrings(row.GetValueOrDefault("Styles"))
                .Select(s => s.Contains("://") || s.StartsWith('/') ? s : baseUrl + s)
                .ToList();
            var settings = ParseToken(row.GetValueOrDefault("Settings")) as JObject;
            var values = ParseObject(row.GetValueOrDefault("Values"));
            // Listed fonts, fonts chosen in the settings and site design fonts are merged;
            // Distinct drops exact duplicates and keeps first-seen order.
            var fonts = ParseStrings(row.GetValueOrDefault("Fonts"))
                .Concat(ThemeFontUrls(settings, values))
                .Concat(SiteDesignFonts(brand))
                .Distinct()
                .ToList();
            // Empty parts are skipped so the joined CSS has no blank lines; the site design CSS
            // follows the theme CSS, so it overrides the theme's equal-specificity rules.
            var css = string.Join("\n", new[] { ThemeCss(settings, values, brand), SiteDesignCss(brand, false) }
                .Where(s => s.Length > 0));
            return new Dictionary<string, object?>
            {
                ["Code"] = row.GetValueOrDefault("Code"),
                ["Name"] = row.GetValueOrDefault("Name"),
                ["Version"] = row.GetValueOrDefault("Version"),
                ["BaseUrl"] = baseUrl,
                ["Styles"] = styles,
                ["Fonts"] = fonts,
                ["Css"] = css,
                ["Values"] = ToClr(values),
            };
        }

        /// <summary>
        /// Builds the theme's CSS: a :root block of declarations from the settings schema
        /// (palettes and "x-css" properties) plus the brand variables, followed by the
        /// theme's custom CSS.
        /// </summary>
        internal static string ThemeCss(JObject? schema, JObject values, JObject? brand = null)
        {
            var declarations = new List<string>();
            // Only schema properties whose value is a JSON object are fields; a schema without
            // "properties" yields no declarations.
            foreach (var property in (schema?["properties"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                if (property.Value is not JObject field)
                    continue;
                // The stored value is preferred over the field's default; a missing or JSON-null
                // value skips the field entirely.
                var value = values[property.Name] ?? field["default"];
                if (value is null || value.Type == JTokenType.Null)
                    continue;
                // Example: value "dark" with x-palettes {"dark":{"--bg":"#000"}} adds "--bg:#000"
                // if CssDeclaration returns one. Palette entries are added even when the field has
                // no x-css name.
                if (field["x-palettes"] is JObject palettes && palettes[value.ToString()] is JObject palette)
                {
                    foreach (var entry in palette.Properties())
                    {
                        var paletteDeclaration = CssDeclaration(entry.Name, entry.Value.ToString());
                        if (paletteDeclaration is not null)
                            declarations.Add(paletteDeclaration);
                    }
                }
                var cssName = field.Value<string>("x-css");
                if (string.IsNullOrWhiteSpace(cssName))
                    continue;
                // Booleans become "1" or "0". Numbers on fields with x-css-scale true get "px", so
                // 12 becomes "12px".
                var text = value.Type == JTokenType.Boolean ? (value.Value<bool>() ? "1" : "0") : value.ToString();
                if ((value.Type is JTokenType.Integer or JTokenType.Float) && field.Value<bool?>("x-css-scale").GetValueOrDefault())
                    text += "px";
                // Font fields, marked by either x-widget or format "font", are passed through
                // FontStack before being declared.
                if (field.Value<string>("x-widget") == "font" || field.Value<string>("format") == "font")
                    text = FontStack(text);
                var declaration = CssDeclaration(cssName, text);
                if (declaration is not null)
                    declarations.Add(declaration);
            }
            // Brand variables come after the schema declarations, so where a name repeats the
            // brand value wins under the CSS cascade.
            declarations.AddRange(BrandVars(brand));
            // Example: declarations ["--a:1", "--b:2px"] give ":root{--a:1;--b:2px}"; with none,
            // the root block is empty and only custom CSS is returned.
            var root = declarations.Count == 0 ? "" : ":root{" + string.Join(";", declarations) + "}";
            var custom = CustomCss(values);
            if (custom.Length == 0)
                return root;
            return root.Length == 0 ? custom : root + "\n" + custom;
        }

        /// <summary>
        /// The theme's custom CSS, trimmed, capped at 100,000 characters, with "&lt;"
        /// escaped so it cannot close the style element.
        /// </summary>
        private static string CustomCss(JObject values)
        {
            // A custom CSS value that is missing or not a JSON string is treated as empty.
            var css = values[CustomCssKey] is { Type: JTokenType.String }
                ? values.Value<string>(CustomCssKey)!.Trim()
                : "";
            if (css.Length > 100000)
                css = css.Substring(0, 100000);
            // The replacement is the CSS hex escape for "<", so the character still reaches the
            // style sheet, but as an escape sequence.
            return css.Replace("<", "\\3c ");
        }
    }
}
