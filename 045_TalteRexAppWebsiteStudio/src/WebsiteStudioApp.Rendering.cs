/*
 * Renders a site's public pages and cleans the markup they contain. RenderSitePage resolves the
 * site for a path and returns one of three pages, each wrapped by Html as a text/html
 * ContentResult: a not-found page, a sign-in redirect page, or the page RenderDocument produces.
 * Block content is parsed by ParseBlocks into JSON objects and rendered by RenderBlocks, which
 * hands looped blocks to RenderRepeat so each record gets its own filled copy. CleanHtml lifts
 * style attributes and style sheets out before sanitizing and restores them through CssGuard,
 * adding each removal to a shared list that CleanupReport can print. Document builds the full page
 * in a fixed order: base styles, then theme links and CSS, then the caller's head markup.
 */
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Ganss.Xss;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Website.Studio.Interfaces;
using TalteRex.App.Website.Studio.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalteRex.App.Website.Studio;

public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
{
    /// <summary>
    /// The theme-name series for a package: the bare name for a fresh package, `~2`, `~3`,
    /// … for further installs.
    /// </summary>
    private static string NextThemeCode(string package, IEnumerable<Dictionary<string, object>> themes)
    {
        // Codes are compared ignoring case, so an existing "Shop" also takes "shop". Rows whose
        // Code is missing or null are dropped by OfType<string>.
        HashSet<string> taken = new(themes.Select(t => t.GetValueOrDefault("Code")?.ToString()).OfType<string>(), StringComparer.OrdinalIgnoreCase);
        string baseCode = PackageOf(package);
        if (!taken.Contains(baseCode))
        {
            return baseCode;
        }

        // The loop has no upper bound but always ends, because the taken set is finite. Numbering
        // starts at 2 since the bare name counts as the first install; with {shop, shop~2} taken,
        // the result is shop~3.
        for (int i = 2; ; i++)
        {
            string candidate = $"{baseCode}~{i}";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Renames a linked header/footer row from one name to another when a row with the old
    /// name exists and the new name isn't taken yet.
    /// </summary>
    private async Task RenameChrome(string collection, string from, string to)
    {
        // An ordinal match means there is nothing to rename, so both queries are skipped.
        if (string.Equals(from, to, StringComparison.Ordinal))
        {
            return;
        }

        List<Dictionary<string, object>> rows = await Query(collection, NameEquals(from));
        Dictionary<string, object>? row = rows.FirstOrDefault();
        // Only the first row with the old name is renamed. If the new name already exists, nothing
        // changes rather than leaving two rows with the same name.
        if (row is not null && !(await Query(collection, NameEquals(to))).Any())
        {
            await Update(collection, row["Id"], new Dictionary<string, object> { ["Name"] = to }, true);
        }
    }

    private async Task<APIResult> Delete(string collection, Guid id)
    {
        // The delete runs through the component action pipeline, and that action's APIResult is
        // returned unchanged.
        return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordById,
            Data = new DeleteRecordByIdModel { Collection = collection, Id = id }
        });
    }

    /// <summary>
    /// Open sanitizer for block-editor rich HTML. Classes, IDs, <c>&lt;style&gt;</c> and plain
    /// <c>style=""</c> survive for themed/background content; the node hook narrows URL
    /// attributes afterwards.
    /// </summary>
    private static HtmlSanitizer CreateRichHtmlSanitizer()
    {
        HtmlSanitizer sanitizer = new()
        {
            // Allow any data-* attribute: they're inert, and UI kits use them freely
            // (data-aos-delay on every Atomic Blocks card, data-w-id animation handles all over)
            // — an allowlist would silently strip each one, a rule the page can't fix.
            AllowDataAttributes = true
        };
        // UI kits style with CSS custom properties (var(--accent)) — an allowlist
        // that drops them flattens every themed page to browser defaults.
        sanitizer.AllowCssCustomProperties = true;
        // mailto and tel are added so contact links in content keep their href.
        sanitizer.AllowedSchemes.Add("mailto");
        sanitizer.AllowedSchemes.Add("tel");
        sanitizer.AllowedAttributes.Add("class");
        sanitizer.AllowedAttributes.Add("id");
        // Style elements are allowed here, but CleanHtml still lifts sheets out before sanitizing
        // and emits them again only through CssGuard.
        sanitizer.AllowedTags.Add("style");
        // Keeps `defer` on the storefront runtime script that survives below.
        sanitizer.AllowedAttributes.Add("defer");
        // RemovingTag fires for each tag the sanitizer is about to drop, and setting Cancel keeps
        // that tag. All three checks must hold: an ordinal src match with StorefrontRuntimePath,
        // and no child nodes. So `<script src=path defer></script>` is kept, while the same tag
        // with any text inside is removed.
        sanitizer.RemovingTag += (_, e) =>
        {
            // `<script src="storefront.js">` is a component compatibility runtime, not user
            // code. Everything else script-shaped is still removed. Only an empty runtime tag is
            // exempt; inline script text remains unsafe.
            if (string.Equals(e.Tag.TagName, "SCRIPT", StringComparison.OrdinalIgnoreCase) &&
                e.Tag.GetAttribute("src") == StorefrontRuntimePath &&
                e.Tag.ChildNodes.Length == 0)
            {
                e.Cancel = true;
            }
        };
        // These at-rules let media queries, feature queries, animations and web fonts inside
        // sheets survive. Keyframe is listed next to Keyframes so the individual frame rules
        // inside an animation are kept too.
        sanitizer.AllowedAtRules.Add(AngleSharp.Css.Dom.CssRuleType.Media);
        sanitizer.AllowedAtRules.Add(AngleSharp.Css.Dom.CssRuleType.Supports);
        sanitizer.AllowedAtRules.Add(AngleSharp.Css.Dom.CssRuleType.Keyframes);
        sanitizer.AllowedAtRules.Add(AngleSharp.Css.Dom.CssRuleType.Keyframe);
        sanitizer.AllowedAtRules.Add(AngleSharp.Css.Dom.CssRuleType.FontFace);
        sanitizer.AllowedAtRules.Add(AngleSharp.Css.Dom.CssRuleType.Import);
        // data: URIs pass the scheme check; the node hook below keeps them only as images.
        sanitizer.AllowedSchemes.Add("data");
        // The hook runs on each node after the sanitizer's own filtering. Text and comment nodes
        // are not elements and are left alone.
        sanitizer.PostProcessNode += (_, e) =>
        {
            if (e.Node is not IElement element)
            {
                return;
            }

            // `<use href="http://evil">` fetches a remote sprite (SSRF/tracking); only a
            // same-document `#id` reference stays.
            if (element.LocalName == "use")
            {
                // SVG may reference through either href or xlink:href, so both are checked. A
                // value starting with # points inside the page and is kept.
                foreach (string attr in new[] { "href", "xlink:href" })
                {
                    string? value = element.GetAttribute(attr);
                    if (value is not null && !value.StartsWith('#'))
                    {
                        element.RemoveAttribute(attr);
                    }
                }
            }

            // Only img and source count as raster. A video poster with a data:image URI is
            // therefore removed, because video is not in this set.
            bool raster = element.LocalName is "img" or "source";
            foreach (string attr in new[] { "href", "xlink:href", "src", "srcset", "action", "formaction", "poster" })
            {
                string? value = element.GetAttribute(attr);
                if (value is null)
                {
                    continue;
                }

                // TrimStart keeps leading whitespace from hiding the scheme from StartsWith. For
                // example, " data:image/png,…" on img is kept, the same value on an anchor is
                // removed, and "data:text/html,…" on img is removed.
                string trimmed = value.TrimStart();
                // data: URIs survive only as images on img/source. `<a href=` stays
                // denied — that's the real phishing/XSS vector.
                if (trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                    && (!raster || !trimmed.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)))
                {
                    element.RemoveAttribute(attr);
                    continue;
                }
            }
        };

        // Layout, grid, font-face and effect properties used by block compositions.
        foreach (string prop in new[]
        {
            "aspect-ratio", "src", "font-display", "unicode-range", "gap", "row-gap", "column-gap",
            "inset", "object-fit", "object-position", "grid-template-columns",
            "grid-template-rows", "grid-template-areas", "grid-area", "grid-column",
            "grid-row", "grid-auto-flow", "grid-auto-columns", "grid-auto-rows",
            "place-items", "place-content", "place-self", "backdrop-filter", "mix-blend-mode",
            "scroll-snap-type", "scroll-snap-align", "scroll-behavior", "accent-color",
            "text-wrap", "text-underline-offset", "text-decoration-thickness",
            "white-space", "word-break", "overflow-wrap", "list-style", "clip-path",
            "filter", "transform-origin", "will-change", "pointer-events"
        })
        {
            // These names add to the sanitizer's property allowlist. "src", "font-display" and
            // "unicode-range" are @font-face descriptors, which the FontFace at-rule above needs
            // to be useful.
            sanitizer.AllowedCssProperties.Add(prop);
        }

        // Media and SVG markup. A video's `poster` still goes through the URL vetting above.
        foreach (string tag in new[]
        {
            "video", "audio", "source", "track", "picture", "svg", "g", "path", "circle", "ellipse",
            "rect", "line", "polyline", "polygon", "defs", "symbol", "use", "title",
            "lineargradient", "radialgradient", "stop", "clippath", "mask"
        })
        {
            // "use" is allowed as a tag, but the node hook strips any of its references that don't
            // start with #.
            sanitizer.AllowedTags.Add(tag);
        }

        // Common aria + media attributes and the set SVG artwork needs. `xlink:href` is
        // vetted by the node hook above.
        foreach (string attr in new[]
        {
            "viewbox", "xmlns", "d", "fill", "fill-rule", "fill-opacity", "clip-rule", "clip-path",
            "stroke", "stroke-width", "stroke-linecap", "stroke-linejoin", "stroke-opacity",
            "stroke-dasharray", "opacity", "transform", "cx", "cy", "r", "rx", "ry", "x", "y", "x1",
            "y1", "x2", "y2", "points", "offset", "stop-color", "stop-opacity", "gradientunits",
            "gradienttransform", "preserveaspectratio", "focusable",
            "role", "aria-label", "aria-hidden", "aria-labelledby", "aria-describedby",
            "aria-expanded", "aria-controls", "aria-current", "aria-live",
            "loading", "decoding", "mask",
            "hidden", "aria-selected", "aria-checked", "aria-disabled", "aria-haspopup",
            "aria-modal", "aria-pressed", "aria-required", "aria-invalid",
            "aria-valuenow", "aria-valuemin", "aria-valuemax", "aria-orientation", "aria-atomic",
            "aria-busy", "aria-owns", "aria-posinset", "aria-setsize", "aria-level",
            "aria-multiselectable", "aria-readonly", "aria-sort", "aria-description",
            "aria-roledescription",
            "controls", "muted", "autoplay", "loop", "playsinline", "poster", "preload",
            "srcset", "sizes", "media", "type", "kind", "srclang"
        })
        {
            // clip-path and mask appear both as presentation attributes here and as CSS properties
            // elsewhere; the two lists are separate.
            sanitizer.AllowedAttributes.Add(attr);
        }

        // Each call builds a new, fully configured instance.
        return sanitizer;
    }

    /// <summary>
    /// Sanitize arbitrary on-page HTML. Style attributes and style sheets are set aside under
    /// nonce marks before sanitizing, then restored through CssGuard so only its allowed
    /// declarations remain; what it removes is collected for the cleanup report.
    /// </summary>
    private static string CleanHtml(string html)
    {
        // Only a zero-length string returns early; whitespace-only input is still parsed and
        // sanitized.
        if (html.Length == 0)
        {
            return "";
        }

        // CSS removals from every CleanHtml call are appended to this one list, which
        // CleanupReport can later turn into a comment.
        List<string> removed = CleanupRemoved.Value!;
        // Parsing an empty document provides a body to assign into, so the input is parsed as body
        // content.
        IHtmlDocument doc = new HtmlParser().ParseDocument("");
        doc.Body!.InnerHtml = html;
        // A fresh 12-hex-character nonce is created per call. Marks in the input that carry a
        // different nonce fail the check on restore and are replaced with nothing.
        string nonce = Guid.NewGuid().ToString("N")[..12];

        List<string> styles = [];
        // ToList takes a snapshot before the elements change. Each element gets data-wsc-<nonce>
        // set to its index in styles and loses its style attribute, so the sanitizer never sees
        // inline CSS. For example, the second styled element gets "1".
        foreach (IElement element in doc.Body.QuerySelectorAll("[style]").ToList())
        {
            element.SetAttribute("data-wsc-" + nonce, styles.Count.ToString());
            styles.Add(element.GetAttribute("style") ?? "");
            element.RemoveAttribute("style");
        }

        List<string> sheets = [];
        // Each style element is swapped for an empty span carrying data-wss-<nonce> and an index
        // into sheets. TextContent holds the raw CSS text.
        foreach (IElement element in doc.Body.QuerySelectorAll("style").ToList())
        {
            IElement mark = doc.CreateElement("span");
            mark.SetAttribute("data-wss-" + nonce, sheets.Count.ToString());
            sheets.Add(element.TextContent);
            element.Replace(mark);
        }

        // Restoration depends on the mark attributes surviving the sanitizer; a mark that is
        // removed takes its style with it.
        string cleaned = RichHtml.Sanitize(doc.Body.InnerHtml);
        // Each attribute mark is replaced by a style attribute holding the declarations CssGuard
        // allows. A wrong nonce, a non-numeric index or an out-of-range index gives an empty
        // string, which drops the mark. If the cleaned declarations are empty, the attribute is
        // dropped entirely.
        cleaned = StyleAttrMark.Replace(cleaned, m =>
        {
            if (m.Groups[1].Value != nonce || !int.TryParse(m.Groups[2].Value, out int index) || index >= styles.Count)
            {
                return "";
            }

            string value = CssGuard.CleanDeclarations(styles[index], removed).Trim();
            // & and " are escaped because the value goes inside a double-quoted attribute. For
            // example, content:"a" becomes content:&quot;a&quot;.
            return value.Length == 0 ? "" : $" style=\"{value.Replace("&", "&amp;").Replace("\"", "&quot;")}\"";
        });
        // Sheet marks become <style> elements holding CssGuard's cleaned sheet, using the same
        // nonce and index checks as attribute marks.
        cleaned = StyleTagMark.Replace(cleaned, m =>
            m.Groups[1].Value != nonce || !int.TryParse(m.Groups[2].Value, out int index) || index >= sheets.Count
                ? ""
                : "<style>" + CssGuard.CleanSheet(sheets[index], removed) + "</style>");
        return cleaned;
    }

    /// <summary>
    /// Lists what the CSS cleanup removed as an invisible HTML comment. Absent when nothing
    /// was removed.
    /// </summary>
    private static string CleanupReport(List<string> removed)
    {
        // With no removals the result is empty, so nothing is added to the page.
        if (removed.Count == 0)
        {
            return "";
        }

        // Entries are de-duplicated, capped at 50, cut to 200 characters with an ellipsis, and
        // indented. "--" becomes "- -" because a double hyphen cannot appear inside an HTML
        // comment, and removed custom properties like --x would otherwise contain one.
        IEnumerable<string> lines = removed.Distinct().Take(50).Select(r => "  " + Regex.Replace(r.Length > 200 ? r[..200] + "…" : r, "-(?=-)", "- "));
        // The count in the header is the raw total including duplicates. Three identical entries
        // give "removed 3" followed by a single line.
        return $"<!-- ws-cleanup removed {removed.Count}:\n{string.Join("\n", lines)}\n-->";
    }

    /// <summary>Full HTML page (or error document) for a path.</summary>
    public async Task<APIResult> RenderSitePage(object obj)
    {
        try
        {
            // A payload that deserializes to null becomes a default model, and a missing Path
            // becomes "/".
            RenderSitePageRequestModel request = ActionHelper.DeserializeSingleValue<RenderSitePageRequestModel>(obj) ?? new RenderSitePageRequestModel();
            string requestedPath = request.Path ?? "/";
            // The site lookup uses the normalized path, while the route's query values are read
            // from the raw requested path.
            string path = NormalizePath(requestedPath);
            JObject routeQuery = QueryValues(requestedPath);

            SiteResolution? site = await ResolveSite(path);
            if (site is null)
            {
                // The not-found page passes a null theme, so it gets only the base styles, plus a
                // noindex tag so crawlers skip it.
                return Html(404, Document("Page not found", "", "<main style=\"padding:64px 24px;text-align:center\"><h1>Page not found</h1><p><a href=\"/\">Go to the home page</a></p></main>", null, "<meta name=\"robots\" content=\"noindex\"/>", ""));
            }

            if (!string.IsNullOrWhiteSpace(site.RedirectUrl))
            {
                // Both the <a href> and the meta refresh point at the sign-in URL.
                string loginUrl = site.RedirectUrl!;
                // The URL is escaped by E before going into both the refresh tag and the link. The
                // refresh delay of 0 sends the browser on at once.
                string head = $"<meta http-equiv=\"refresh\" content=\"0; url={E(loginUrl)}\"/><meta name=\"robots\" content=\"noindex\"/>";
                // The redirect page returns status 200 and marks the body with ws-auth-required.
                return Html(200, Document("Sign in", "", $"<main><p><a href=\"{E(loginUrl)}\">Continue to sign in</a></p></main>", null, head, "ws-auth-required"));
            }

            (int status, string document) = await RenderDocument(site, path, routeQuery);
            return Html(status, document);
        }
        catch (TalteRexException e)
        {
            // Platform exceptions keep their own result; any other failure maps to the generic
            // error with the exception message.
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// schema.org/Organization JSON-LD from the site header's own fields: the same
    /// fields the Header and Footer blocks render (name, logo, social links), so
    /// the structured data can't drift from what visitors see. Name plus one
    /// canonical URL is the whole requirement; everything else only adds.
    /// </summary>
    private static string OrganizationJsonLd(JObject site, string origin)
    {
        // Each field is read as a string, trimmed and passed through SocialValue. A missing field
        // becomes "".
        string Field(string name) => SocialValue(site.Value<string>(name)?.Trim() ?? "");
        // A placeholder link ("#") is no value; a root-relative path is made absolute on the origin.
        static string SocialValue(string value) => value == "#" ? "" : value;
        string Absolutize(string url) => url.StartsWith('/') && !url.StartsWith("//") ? origin + url : url;
        string name = Field("name");
        // Without a name no JSON-LD is produced at all, and the result is an empty string.
        if (name.Length == 0)
        {
            return "";
        }

        // url is the origin followed by "/". When SiteOrigin returned "", this is just "/".
        JObject ld = new()
        {
            ["@context"] = "https://schema.org",
            ["@type"] = "Organization",
            ["name"] = name,
            ["url"] = origin + "/"
        };
        string logo = Field("logo");
        // The logo is emitted only when SafeLink does not turn it into "#", and it is made
        // absolute first.
        if (logo.Length > 0 && SafeLink(logo) != "#")
        {
            ld["logo"] = Absolutize(logo);
        }

        string description = Field("description");
        string tagline = Field("tagline");
        if (description.Length > 0 || tagline.Length > 0)
        {
            // The description is preferred; the tagline is used only when the description is
            // empty.
            ld["description"] = description.Length > 0 ? description : tagline;
        }

        if (Field("email").Length > 0)
        {
            ld["email"] = Field("email");
        }

        if (Field("phone").Length > 0)
        {
            ld["telephone"] = Field("phone");
        }

        // sameAs is built from the social fields named by SocialBase's keys. Only https values are
        // kept, so http or bare handles are left out.
        JArray sameAs = new(SocialBase.Keys.Select(network => Field(network.ToLowerInvariant())).Where(u => u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)));
        if (sameAs.Count > 0)
        {
            ld["sameAs"] = sameAs;
        }

        // Escaping "</" as "<\/" keeps the JSON valid while stopping any text from closing the
        // script element early.
        return "<script type=\"application/ld+json\">" + ld.ToString(Formatting.None).Replace("</", "<\\/") + "</script>";
    }

    private static APIResult Html(int status, string html)
    {
        // Success is true even for the 404 page; the real HTTP status travels in the
        // ContentResult.
        return new APIResult
        {
            Success = true,
            Message = "DATA_LOADED",
            Data = new ContentResult
            {
                Content = html,
                ContentType = "text/html; charset=utf-8",
                StatusCode = status
            }
        };
    }

    /// <summary>
    /// Build a full document around rendered content. `head` is trusted markup
    /// the caller assembled (site assets/custom code); everything interpolated
    /// here is escaped.
    /// </summary>
    private static string Document(string? title, string? description, string body, Dictionary<string, object>? theme, string head, string bodyClass, JObject? variables = null)
    {
        // The output order is meta tags, title, description, font link, base style, theme links,
        // theme CSS, caller head, body, then the optional runtime script.
        StringBuilder doc = new();
        bool storefrontRuntimeIncluded = false;
        doc.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"/><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"/>");
        if (!string.IsNullOrWhiteSpace(title))
        {
            doc.Append($"<title>{E(title)}</title>");
        }

        if (!string.IsNullOrWhiteSpace(description))
        {
            doc.Append($"<meta name=\"description\" content=\"{E(description)}\"/>");
        }

        // Inter is the default body font; Poppins is loaded for themed builds.
        doc.Append("<link rel=\"stylesheet\" href=\"https://fonts.googleapis.com/css2?family=Inter:wght@400;500;600;700&family=Poppins:wght@500;600;700;800&display=swap\"/>");
        // Base page styles come before the theme's stylesheets so a theme can override them.
        string site = variables?.Value<string>("pageBg") ?? "";
        // pageBg is used only when it matches the short character pattern (at most 60 characters).
        // "#f5f5f5" passes, but "red;color:blue" is rejected for its ";" and ":". Padding is 24px
        // only when variables exist, layout is not "free", and fullWidth is not a true boolean. A
        // string "true" is not a boolean, so it still gets 24px, and null variables give padding
        // 0.
        doc.Append("<style>body{font-family:Inter,system-ui,sans-serif;margin:0;color:#111;line-height:1.6;")
            .Append(Regex.IsMatch(site, "^[#a-zA-Z0-9(),.% ]{1,60}$") ? "background:" + site + ";" : "")
            .Append(variables is not null && variables.Value<string>("layout") != "free"
                && (variables["fullWidth"] is not { Type: JTokenType.Boolean } || !variables.Value<bool>("fullWidth"))
                    ? "padding:24px;" : "padding:0;")
            .Append("}h1,h2,h3,h4,h5,h6{font-weight:700;line-height:1.25;margin:0 0 .5em}p{margin:0 0 1em}img{max-width:100%}a{color:#2563eb}")
            .Append(".ws-btn{display:inline-block;padding:10px 20px;border-radius:8px;text-decoration:none;font-weight:600;background:#111827;color:#fff}.ws-btn-secondary{background:#6b7280}.ws-btn-outline{background:transparent;color:#111827;border:1px solid #111827}")
            .Append("hr{border:0;border-top:1px solid #e5e7eb;margin:1em 0}blockquote{border-left:4px solid #d1d5db;margin:0 0 1em;padding-left:16px;color:#374151;font-style:italic}")
            .Append(BrandBaseCss)
            .Append("</style>");
        if (theme is not null)
        {
            // Fonts and Styles must already be string sequences; any other value type counts as
            // empty.
            IEnumerable<string> fonts = theme.GetValueOrDefault("Fonts") as IEnumerable<string> ?? [];
            IEnumerable<string> styles = theme.GetValueOrDefault("Styles") as IEnumerable<string> ?? [];
            // The storefront flag is set only when a style URL both contains the app segment and
            // ends with the storefront stylesheet path.
            storefrontRuntimeIncluded = styles.Any(url =>
                url.Contains("/OBROVIK_APP_ECOMMERCE/", StringComparison.OrdinalIgnoreCase)
                && url.EndsWith("/storefront/storefront.css", StringComparison.OrdinalIgnoreCase));
            foreach (string url in fonts.Concat(styles))
            {
                // Only root-relative or http(s) URLs become links, and they are escaped by E.
                // Other values are skipped without a trace.
                if (url.StartsWith('/') || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    doc.Append($"<link rel=\"stylesheet\" href=\"{E(url)}\"/>");
                }
            }

            if (theme.GetValueOrDefault("Css") is string css && css.Length > 0)
            {
                // "</style" is rewritten without regard to case, so theme CSS cannot end its own
                // style element.
                doc.Append("<style>").Append(css.Replace("</style", "<\\/style", StringComparison.OrdinalIgnoreCase)).Append("</style>");
            }
        }

        // The caller's head markup is added raw and comes after the theme, so it can override
        // theme rules.
        doc.Append(head);
        doc.Append($"</head><body class=\"{E(bodyClass)}\">").Append(body);
        // When the theme loads the storefront stylesheet, add its runtime script unless the
        // body already carries it.
        if (storefrontRuntimeIncluded && !body.Contains("storefront.js", StringComparison.OrdinalIgnoreCase))
        {
            doc.Append("<script src=\"/components/apps/OBROVIK_APP_ECOMMERCE/latest/dist/storefront/storefront.js\" defer></script>");
        }
        doc.Append("</body></html>");
        return doc.ToString();
    }

    private string SiteOrigin()
    {
        // Without an HTTP context there is no origin, and the empty string makes
        // OrganizationJsonLd fall back to "/".
        HttpRequest? request = _httpContextAccessor?.HttpContext?.Request;
        if (request is null)
        {
            return "";
        }

        string host = request.Headers["X-Forwarded-Host"].ToString() is { Length: > 0 } f ? f : request.Host.Value ?? "";
        string proto = request.Headers["X-Forwarded-Proto"].ToString() is { Length: > 0 } p ? p : request.Scheme;
        return host.Length > 0 ? proto + "://" + host : "";
    }

    private static List<JObject> ParseBlocks(object? content)
    {
        // Content of any type is converted to a string and trimmed; null becomes "".
        string raw = content?.ToString()?.Trim() ?? "";
        if (raw.Length == 0)
        {
            return [];
        }

        // Anything not starting with '[' is treated as legacy raw markup and wrapped in a single
        // Html block.
        if (!raw.StartsWith('['))
        {
            return [new JObject { ["id"] = "html", ["type"] = "Html", ["data"] = new JObject { ["Html"] = raw } }];
        }

        try
        {
            // Array elements that are not objects are dropped, so "[1,{…}]" yields one block.
            return JArray.Parse(raw).OfType<JObject>().ToList();
        }
        catch (JsonException)
        {
            // Malformed JSON falls back to the same single Html block, holding the raw text.
            return [new JObject { ["id"] = "html", ["type"] = "Html", ["data"] = new JObject { ["Html"] = raw } }];
        }
    }

    /// <summary>
    /// Render a block sequence: hidden blocks are skipped, blocks with a loop mode are
    /// repeated per record, every other block is rendered once.
    /// </summary>
    private async Task<string> RenderBlocks(IEnumerable<JObject> blocks, RenderScope scope)
    {
        StringBuilder sb = new();
        foreach (JObject block in blocks)
        {
            // A block without a data object renders with empty data rather than failing.
            JObject data = block["data"] as JObject ?? new JObject();

            // Only an explicit true hides a block; a missing or null Hidden value shows it.
            if (data.Value<bool?>("Hidden") == true)
            {
                continue;
            }

            // A Loop object without a non-blank Mode is ignored, and the block renders once.
            if (data["Loop"] is JObject loop && !string.IsNullOrWhiteSpace(loop.Value<string>("Mode")))
            {
                sb.Append(await RenderRepeat(block, loop, scope));
            }
            else
            {
                sb.Append(await RenderBlock(block, scope));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Render a block once per loop record, optionally laid out as a grid. With no records the
    /// loop's empty text is shown instead.
    /// </summary>
    private async Task<string> RenderRepeat(JObject block, JObject loop, RenderScope scope)
    {
        List<JToken> records = await RepeatRecords(loop, scope);
        if (records.Count == 0)
        {
            // EmptyText is trimmed and escaped. When it is blank, an empty loop renders nothing.
            string empty = (loop.Value<string>("EmptyText")?.Trim() ?? "");
            return empty.Length == 0 ? "" : $"<p style=\"opacity:.7;text-align:center\">{E(empty)}</p>";
        }

        List<string> copies = [];
        int index = 0;
        foreach (JToken record in records)
        {
            // Index is 1-based and written into the record itself, but only when the record has
            // none. It advances even for records that IsShown skips, so with three records and the
            // second hidden, the copies carry Index 1 and 3.
            index++;
            if (record is JObject recordObject && recordObject["Index"] is null)
            {
                recordObject["Index"] = index;
            }

            if (!IsShown(block["data"] as JObject, record))
            {
                continue;
            }

            // Each record gets a deep clone so filling one copy cannot change the block or the
            // other copies. Loop and ShowIf are removed so the copy neither loops again nor
            // re-tests its visibility.
            JObject copy = (JObject)block.DeepClone();
            JObject copyData = (JObject)copy["data"]!;
            copyData.Remove("Loop");
            copyData.Remove("ShowIf");
            PruneForRecord(copyData, record);
            // FillRecord fills the pruned data from the record with an empty prefix, and its
            // result replaces the copy's data.
            copy["data"] = FillRecord(copyData, record, "");
            copies.Add(await RenderBlock(copy, scope));
        }

        if (loop.Value<string>("Direction") == "grid")
        {
            // The defaults are a 220px minimum width, 0 columns (meaning auto-fill) and a 20px
            // gap. Columns 3 gives repeat(3,minmax(0,1fr)); with no Columns the template is
            // repeat(auto-fill,minmax(min(100%,220px),1fr)).
            int minWidth = loop.Value<int?>("MinWidth") ?? 220;
            int columns = loop.Value<int?>("Columns") ?? 0;
            int gap = loop.Value<int?>("Gap") ?? 20;
            string template = columns > 0 ? $"repeat({columns},minmax(0,1fr))" : $"repeat(auto-fill,minmax(min(100%,{minWidth}px),1fr))";
            // min-width:0 keeps a block that declares its own width (Column cells do) from
            // blowing the track open — without it one wide cell makes every track ~half page.
            string grid = $"<div class=\"ws-grid\" style=\"display:grid;grid-template-columns:{template};gap:{gap}px\">" + string.Concat(copies.Select(c => "<div style=\"min-width:0\">" + c + "</div>")) + "</div>";
            JObject? style = block["style"] is JObject s ? (JObject)s.DeepClone() : null;
            // The grid wrapper drops the class name; a grid Row keeps only its max width,
            // with zero vertical padding.
            style?.Remove("className");
            // For a Row, the cloned style is replaced entirely, so only maxWidth carries over from
            // the original.
            if (block.Value<string>("type") == "Row")
            {
                style = new JObject { ["padTop"] = 0, ["padBottom"] = 0 };
                JToken? maxWidth = block["style"]?["maxWidth"];
                if (maxWidth is not null)
                {
                    style["maxWidth"] = maxWidth;
                }
            }

            // The style is null when the block has no style object, and Wrap then receives null.
            return Wrap(grid, style);
        }

        // Outside grid mode, the copies are simply joined in record order with no wrapper.
        return string.Concat(copies);
    }

    /// <summary>
    /// True when a public action of that name exists whose bindings are empty or include at
    /// least one that is neither internal nor a webhook.
    /// </summary>
    private bool IsPublicAction(string action)
        => !string.IsNullOrWhiteSpace(action)
            && _componentContext.GetAllActions().Any(a => a is not null && a.IsPublic && string.Equals(a.Name, action, StringComparison.Ordinal)
                && (a.Bindings is null || a.Bindings.Count == 0 || a.Bindings.Any(b => !string.Equals(b?.Protocol, "Internal", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(b?.Protocol, "Webhook", StringComparison.OrdinalIgnoreCase))));

    // Any collection outside the platform's own shared table family (`OBROVIK_*`) may be rendered.
    private static bool IsPublicRenderCollection(string collection)
        => !string.IsNullOrWhiteSpace(collection) && !collection.StartsWith("OBROVIK_", StringComparison.OrdinalIgnoreCase);
}
