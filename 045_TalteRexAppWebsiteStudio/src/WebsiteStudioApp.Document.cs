/*
 * Renders one published page to a status code and a full HTML document. The page's Variables are
 * filled from one context holding the route parameters, the query and a copy of the site object
 * with the path added. That context fills the SEO action's data, the title, the share image, the
 * theme header and footer, and finally the whole document. An optional public SEO action can turn
 * the result into a 404, a refresh redirect, or a replacement for the head tags, title and
 * description. The render notes and the removed-markup list are published before any rendering, so
 * later steps record into them, and the removed list becomes a report placed before the closing
 * body tag. WebsiteStudioSchema supplies the default page modes, settings and home page records.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using TalteRex.Abstractions.Core;
using TalteRex.App.Website.Studio.Interfaces;

namespace TalteRex.App.Website.Studio
{
    public partial class WebsiteStudioApp: TalteRexAppBase, IWebsiteStudioApp
    {
        /// <summary>
        /// Returns the status with the HTML. The status is 200 unless the SEO action fails, which
        /// gives 404 while the page is still rendered, marked noindex.
        /// </summary>
        private async Task<(int, string)> RenderDocument(SiteResolution site, string path, JObject query)
        {
            // Both values are set before any block, chrome or fill step runs, so those steps write
            // into this notes object and this list. The local references read them back at the
            // end.
            RenderNotes notes = new();
            CurrentRender.Value = notes;
            List<string> removed = notes.Removed;
            CleanupRemoved.Value = removed;

            JObject pageVars = ParseObject(site.Page.GetValueOrDefault("Variables"));
            // A deep clone, so adding path leaves site.Site unchanged. This copy is what the
            // context exposes as site and what the brand, organization and body-class steps read.
            JObject smallUrl = (JObject)site.Site.DeepClone();
            smallUrl["path"] = path;
            JObject pageVarsContext = new()
            {
                ["route"] = JObject.FromObject(site.Params),
                ["query"] = query,
                ["site"] = smallUrl
            };

            int code = 200;
            string? htmlOverride = null;
            string? titleOverride = null;
            string? descriptionOverride = null;
            // Server-side render action, if the page logic defines one
            JObject? seo = pageVars["seo"] as JObject;
            // Runs only when seo.Action is a string that IsPublicAction accepts. The Data template
            // is filled from the context before parsing, and a result that does not parse becomes
            // an empty object.
            if (seo?.Value<string>("Action") is string seoAction && IsPublicAction(seoAction))
            {
                JToken seoData = ParseToken(FillPageVars(seo.Value<string>("Data") ?? "{}", pageVarsContext, true, false)) ?? new JObject();
                APIResult seoResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = seoAction,
                    Data = seoData
                }, null);
                // A null Data from the action leaves every override unset, so the page renders
                // with its own tags.
                JToken? seoData2 = seoResult.Data == null ? null : JToken.FromObject(seoResult.Data);
                if (!seoResult.Success)
                {
                    // A failed action still renders the page, but the 404 also makes it noindex
                    // and not standalone.
                    code = 404;
                }
                else if (seoData2?["RedirectTo"]?["Url"]?.ToString() is string wantsUrl)
                {
                    // RedirectTo.Url replaces all the generated head tags with an immediate
                    // refresh and a canonical link, both escaped with E. The title and description
                    // still come from the page.
                    htmlOverride = $"<meta http-equiv=\"refresh\" content=\"0; url={E(wantsUrl)}\"/><link rel=\"canonical\" href=\"{E(wantsUrl)}\"/>";
                }
                else
                {
                    // Html, Title and Description may each be missing, and a missing one keeps the
                    // page's own value.
                    htmlOverride = seoData2?["Html"]?.ToString();
                    titleOverride = seoData2?["Title"]?.ToString();
                    descriptionOverride = seoData2?["Description"]?.ToString();
                }
            }

            List<JObject> content = ParseBlocks(site.Page.GetValueOrDefault("Content"));
            string main = await RenderBlocks(content, new RenderScope(pageVarsContext, 0));
            // Title order is action Title, then the variables' title, then the page Name, then
            // empty. Only the non-override value goes through FillPageVars.
            string title = titleOverride ?? FillPageVars(pageVars.Value<string>("title") ?? site.Page.GetValueOrDefault("Name")?.ToString() ?? "", pageVarsContext, false, false);
            // Description is the action's, else FirstNonEmpty of the page Description and the site
            // description. It is not filled with page variables.
            string description = descriptionOverride ?? FirstNonEmpty(site.Page.GetValueOrDefault("Description")?.ToString() ?? "", smallUrl.Value<string>("description") ?? "");
            // A page is searchable only when the page itself is set to appear and rendered fine
            bool shouldIndex = IsTrue(site.Page.GetValueOrDefault("ShowInSearchEngine")) && code == 200;
            string origin = SiteOrigin();
            StringBuilder head = new();
            // An override takes the place of the description, canonical and Open Graph tags. The
            // robots, brand and JSON-LD steps below still apply their own conditions.
            if (htmlOverride != null)
            {
                head.Append(htmlOverride);
            }
            else
            {
                head.Append($"<meta name=\"description\" content=\"{E(description)}\"/>");
                head.Append($"<link rel=\"canonical\" href=\"{E(origin + path)}\"/>");
                head.Append($"<meta property=\"og:type\" content=\"website\"/><meta property=\"og:title\" content=\"{E(title)}\"/>");
                head.Append($"<meta property=\"og:description\" content=\"{E(description)}\"/><meta property=\"og:url\" content=\"{E(origin + path)}\"/>");
            }

            if (!shouldIndex)
            {
                head.Append("<meta name=\"robots\" content=\"noindex\"/>");
            }

            string shareImage = SafeLink(FillPageVars(pageVars.Value<string>("shareImage") ?? "", pageVarsContext, false, false));
            // The image needs no override and a link longer than one character. For example, a
            // SafeLink result of "/" has length 1 and adds nothing.
            bool hasImage = htmlOverride == null && shareImage.Length > 1;
            if (hasImage)
            {
                // A root-relative link such as /img/a.png is prefixed with the site origin to make
                // it absolute.
                string image = shareImage.StartsWith('/') ? origin + shareImage : shareImage;
                head.Append($"<meta property=\"og:image\" content=\"{E(image)}\"/><meta name=\"twitter:card\" content=\"summary_large_image\"/>");
            }

            // BrandHead is told whether an og:image already exists, either from the share image or
            // from override HTML containing og:image in any letter case.
            head.Append(BrandHead(smallUrl, hasImage || (htmlOverride?.Contains("og:image", StringComparison.OrdinalIgnoreCase) ?? false)));
            // The organization JSON-LD is added only on the root path and only without an
            // override.
            if (path == "/" && htmlOverride == null)
            {
                head.Append(OrganizationJsonLd(smallUrl, origin));
            }

            string pageName = site.Page.GetValueOrDefault("Slug")?.ToString() ?? "page";
            string themeCode = site.Theme?.GetValueOrDefault("Code")?.ToString() ?? "";
            // Example: slug about, theme Code Dark, authEnabled "true", authenticated "false",
            // signupEnabled absent gives "ws-site ws-page-about ws-theme-dark ws-auth-enabled
            // ws-auth-guest ws-signup-disabled". A flag counts only when it reads exactly as
            // lowercase true.
            string bodyClass = $"ws-site ws-page-{pageName}{(themeCode.Length > 0 ? " ws-theme-" + themeCode.ToLowerInvariant() : "")}{(smallUrl.Value<string>("authEnabled") == "true" ? " ws-auth-enabled" : " ws-auth-disabled")}{(smallUrl.Value<string>("authenticated") == "true" ? " ws-authenticated" : " ws-auth-guest")}{(smallUrl.Value<string>("signupEnabled") == "true" ? " ws-signup-enabled" : " ws-signup-disabled")}";
            string header = await ChromeHtml(site.Navbar, pageVarsContext);
            string footer = await ChromeHtml(site.Footer, pageVarsContext);
            string body = (header == null ? "" : $"<header>{header}</header>") + $"<main>{main}</main>" + (footer == null ? "" : $"<footer>{footer}</footer>");
            // An override that brings its own title tag replaces the page's title.
            string? titleForDocument = htmlOverride != null && htmlOverride.Contains("<title", StringComparison.OrdinalIgnoreCase) ? null : title;
            string html = Document(titleForDocument, "", body, site.Theme, head.ToString(), bodyClass, pageVars);
            // The assembled document is filled again, so placeholders from the theme document,
            // head and chrome output are replaced too. This happens before the standalone check,
            // which therefore sees the final text.
            html = FillPageVars(html, pageVarsContext, false, true);
            // Standalone needs a 200, no note that work was left to the browser, and no NeedsApp
            // match. Public tracking, which must be awaited, is checked only if the others pass.
            bool standalone = code == 200 && !notes.LeftToBrowser && !NeedsApp.IsMatch(html);
            if (standalone)
            {
                standalone = await PublicTracking() == null;
            }

            if (standalone)
            {
                // StandaloneMeta goes just before the first </head>. With end > 0, a document that
                // lacks the tag or starts with it is left unchanged.
                int end = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
                if (end > 0)
                {
                    html = html.Insert(end, StandaloneMeta);
                }
            }

            string report = CleanupReport(removed);
            if (report.Length > 0)
            {
                int index = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
                // The report goes before the last </body>, or is appended when there is none. It
                // is added after the standalone check, so its text cannot affect the NeedsApp
                // match.
                html = index < 0 ? html + report : html.Insert(index, report);
            }

            return (code, html);
        }
    }

    /// <summary>
    /// Seed records as plain dictionaries. Each property builds new instances on every read, so a
    /// caller may change what it gets without affecting later reads.
    /// </summary>
    internal static class WebsiteStudioSchema
    {
        public static List<Dictionary<string, object?>> DefaultPageModes =>
        [
            new() { ["Id"] = Guid.Parse("25015c8d-7bd8-4c26-a3d6-a9ba0f7d9058"), ["Name"] = "Default", ["Description"] = "Default" },
            new() { ["Id"] = Guid.Parse("74272f47-3ef7-4260-aad0-3def57547734"), ["Name"] = "No Toolbar", ["Description"] = "No Toolbar" },
            new() { ["Id"] = Guid.Parse("f07d40de-1b81-49cf-9218-917a2e7624d9"), ["Name"] = "No Navbar", ["Description"] = "No Navbar" },
            new() { ["Id"] = Guid.Parse("e26ed572-8f1e-4315-9245-0d1ecb2dddc6"), ["Name"] = "No Navbar,No Toolbar", ["Description"] = "No Navbar,No Toolbar" }
        ];

        public static List<Dictionary<string, object?>> DefaultSettings =>
        [
            new() { ["Name"] = "home", ["Label"] = "Home page" },
            new() { ["Name"] = "blog", ["Label"] = "Blog page" },
            new() { ["Name"] = "policy", ["Label"] = "Privacy policy page" },
            new() { ["Name"] = "terms", ["Label"] = "Terms page" }
        ];

        /// <summary>
        /// The home page points to the Default page mode by the same Id as the first
        /// DefaultPageModes entry. It is visible to search engines and is not a draft.
        /// </summary>
        public static Dictionary<string, object?> DefaultHomePage => new()
        {
            ["Name"] = "Home",
            ["Slug"] = "home",
            ["ShowInSearchEngine"] = true,
            ["PageMode"] = Guid.Parse("25015c8d-7bd8-4c26-a3d6-a9ba0f7d9058"),
            ["Description"] = "Home page",
            ["Content"] = "<PageBlock></PageBlock>",
            ["IsDraft"] = false
        };
    }
}
