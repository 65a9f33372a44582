/*
 * Renders one page's block tree into server-side HTML and records when the page still needs the
 * browser renderer. RenderBlock calls RenderBlockContent, which builds per-type markup through
 * Wrap, ButtonLook and SafeLink, then sets the anchor, hidden and sticky attributes and flags
 * blocks the server cannot fully reproduce in the shared CurrentRender notes. Row blocks call
 * RenderBlocks recursively with a deeper RenderScope. For repeats, RepeatRecords produces the
 * records: PruneForRecord drops the child blocks each record hides, and FillRecord copies block
 * data with that record's fields filled in, using ValueAt to walk dotted paths.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.App.Website.Studio.Interfaces;
using TalteRex.Abstractions.Providers.Database;

using Newtonsoft.Json.Linq;

namespace TalteRex.App.Website.Studio;

public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
{
    /// <summary>
    /// Returns the list of records a repeat block iterates over, chosen by its Mode; an unknown or
    /// missing Mode gives an empty list.
    /// </summary>
    private async Task<List<JToken>> RepeatRecords(JObject loop, RenderScope scope)
    {
        // Limit defaults to 12 and is clamped to 1..MaxRenderRepeats. It caps only the collection
        // and action modes, because count mode clamps its own Count.
        int limit = Math.Clamp(loop.Value<int?>("Limit") ?? 12, 1, MaxRenderRepeats);
        switch (loop.Value<string?>("Mode"))
        {
            // Count mode makes synthetic records: Count 3 yields {Index:1}, {Index:2}, {Index:3}.
            case "count":
                int start = 1;
                int count = Math.Clamp(loop.Value<int?>("Count") ?? 1, 1, MaxRenderRepeats);
                return Enumerable.Range(start, count)
                    .Select(i => (JToken)new JObject { ["Index"] = i }).ToList();
            // Collection mode reads the rows only when IsPublicRenderCollection accepts the name;
            // otherwise the repeat renders nothing.
            case "collection":
                string collection = loop.Value<string?>("Collection") ?? "";
                if (!IsPublicRenderCollection(collection))
                {
                    return new List<JToken>();
                }
                // The query has no search items, and only the first `limit` rows are kept; each
                // row dictionary becomes a JToken so field paths resolve the same way as for
                // action results.
                List<Dictionary<string, object?>> rows = (await Query(collection, new List<DatabaseQuerySearchItem>()))!;
                return rows.Take(limit).Select(r => JToken.FromObject(r)).ToList();
            // Action mode runs a component action whose name IsPublicAction accepts and takes its
            // items from the returned data.
            case "action":
                string action = loop.Value<string?>("Action") ?? "";
                if (!IsPublicAction(action))
                {
                    return new List<JToken>();
                }
                // Page variables are filled into the ActionData template first, so the text is
                // parsed only after substitution.
                string dataText = FillPageVars(loop.Value<string?>("ActionData") ?? "{}", scope.Vars, json: true)!;
                // Text that cannot be parsed falls back to an empty object, so the action still
                // runs without data.
                JToken actionData = ParseToken(dataText) ?? new JObject();
                APIResult result;
                try
                {
                    result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = action,
                        Data = actionData
                    });
                }
                catch (Exception)
                {
                    return new List<JToken>();
                }
                // A thrown exception and an unsuccessful result are treated alike: both give zero
                // repeats rather than a failed page.
                if (!result.Success)
                {
                    return new List<JToken>();
                }
                // Wrapping the result as {Data: ...} makes ItemsPath relative to that object, e.g.
                // "Data.products".
                JToken reply = JToken.FromObject(new
                {
                    Data = result.Data
                });
                // With no ItemsPath the target is Data itself. A path that resolves to nothing
                // gives null, which falls to the default case below.
                string path = loop.Value<string?>("ItemsPath")?.Trim() ?? "";
                JToken target = path.Length > 0 ? ValueAt(reply, path)! : reply["Data"]!;
                List<JToken> found;
                // An array is used as is. An object holding an Items array uses that array,
                // whether or not a path was given. Example: Data {Items:[a,b]} with no path yields
                // [a,b].
                switch (target)
                {
                    case JArray items:
                        found = items.ToList();
                        break;
                    case JObject wrapped when wrapped["Items"] is JArray wrappedItems:
                        found = wrappedItems.ToList();
                        break;
                    // A lone object counts as one record only when a path explicitly pointed at
                    // it; an unmatched Data object with no path gives no records.
                    case JObject single when path.Length > 0:
                        found = new List<JToken> { single };
                        break;
                    default:
                        found = new List<JToken>();
                        break;
                }
                return found.Take(limit).ToList();
        }
        return new List<JToken>();
    }

    /// <summary>
    /// Renders a block's content and then adds its anchor id, start-hidden flag and sticky
    /// positioning. It flags the render for the browser even when the content comes back empty.
    /// </summary>
    private async Task<string> RenderBlock(JObject block, RenderScope scope)
    {
        string html = await RenderBlockContent(block, scope);
        JObject data = block["data"] as JObject ?? new JObject();
        RenderNotes? notes = CurrentRender.Value;
        // The flag only ever turns on here; once a block has set it, later blocks skip the
        // NeedsBrowser check.
        if (notes is not null && !notes.LeftToBrowser && NeedsBrowser(block, data))
        {
            notes.LeftToBrowser = true;
        }
        // Empty content gets no wrapper, so an image without a source or an unknown block type
        // leaves no trace in the markup.
        if (html.Length == 0)
        {
            return html;
        }
        // Any character other than a word character or hyphen becomes "-", and the ends are
        // trimmed: "My anchor!" becomes "My-anchor-" and then "My-anchor".
        string id = Regex.Replace(data.Value<string?>("AnchorId") ?? "", @"[^\w-]", "-").Trim('-');
        bool hideFirst = data.Value<bool?>("StartHidden") == true;
        // StickTop is clamped to 0..400 px. Navbar blocks never receive the sticky style from this
        // method.
        string sticky = data.Value<bool?>("Stick") == true && block.Value<string?>("type") != "Navbar"
            ? $"position:sticky;top:{Math.Clamp(data.Value<int?>("StickTop") ?? 0, 0, 400)}px;z-index:30"
            : "";
        // When an id or the hidden flag is present, a wrapper div carries them, and it also
        // carries the sticky style.
        if (id.Length > 0 || hideFirst)
        {
            string attrs = (id.Length > 0 ? $" id=\"{E(id)}\"" : "")
                + (hideFirst ? " hidden" : "")
                + (sticky.Length > 0 ? $" style=\"{sticky}\"" : "");
            return $"<div class=\"ws-click-wrap\"{attrs}>{html}</div>";
        }
        if (sticky.Length == 0)
        {
            return html;
        }
        // Sticky only: style the block's own root element (header inside body, container,
        // nav) rather than adding a wrapper div.
        Match head = FirstElement.Match(html);
        // If no leading element is found, the sticky style falls back to a wrapper div.
        if (!head.Success)
        {
            return $"<div style=\"{sticky}\">{html}</div>";
        }
        // Rebuilds the opening tag from the match's groups 1–3 and appends the rest of the HTML
        // after the matched text.
        string attributes = head.Groups[3].Value;
        // An existing style attribute gets the sticky declarations put in front, e.g.
        // style="color:red" becomes style="position:sticky;top:0px;z-index:30;color:red".
        attributes = Regex.IsMatch(attributes, @"\sstyle=""")
            ? Regex.Replace(attributes, @"\sstyle=""", $" style=\"{sticky};", RegexOptions.None, TimeSpan.FromSeconds(1))
            : $"{attributes} style=\"{sticky}\"";
        return head.Groups[1].Value + "<" + head.Groups[2].Value + attributes + ">"
             + html.Substring(head.Length);
    }

    /// <summary>
    /// Decides whether the server markup leaves part of a block unrendered: a click action, a Row
    /// layout, or a style key outside ServerStyleKeys that has a real value.
    /// </summary>
    private static bool NeedsBrowser(JObject block, JObject data)
    {
        string click = data["Click"]?["Type"]?.ToString() ?? "";
        if (!string.IsNullOrEmpty(click) && click != "none")
        {
            return true;
        }
        if (block.Value<string?>("type") == "Row" && !string.IsNullOrWhiteSpace(data.Value<string?>("Layout")))
        {
            return true; // desktop/mobile layout is responsive CSS only the browser applies
        }
        // A block without a style object can only need the browser through the two checks above.
        if (block["style"] is not JObject style)
        {
            return false;
        }
        foreach (JProperty p in style.Properties())
        {
            if (p.Value.Type is JTokenType.Null or JTokenType.Undefined)
            {
                continue; // unset values are harmless
            }
            if (p.Value.Type == JTokenType.String && string.IsNullOrEmpty((string?)p.Value))
            {
                continue; // cleared fields are harmless (block renderers skip empties)
            }
            // Numbers and booleans count as set values here, so any such key missing from
            // ServerStyleKeys sends the page to the browser.
            if (!ServerStyleKeys.Contains(p.Name))
            {
                return true; // plugin-owned keys (class name, multiline) need the browser
            }
        }
        return false;
    }

    /// <summary>
    /// Builds the markup for a single block from its type and data object, applying block styling
    /// through Wrap.
    /// </summary>
    private async Task<string> RenderBlockContent(JObject block, RenderScope scope)
    {
        JObject d = block["data"] as JObject ?? new JObject();
        JObject? style = block["style"] as JObject;

        switch (block.Value<string?>("type"))
        {
            case "Html":
                return CleanHtml(Field("Html"));
            case "Heading":
                // Only levels listed in HeadingLevels are emitted as tag names; anything else
                // renders as h2.
                string level = Array.Exists(HeadingLevels, l => l == Field("Level")) ? Field("Level") : "h2";
                return Wrap($"<{level}>{CleanHtml(Field("Html"))}</{level}>", style);
            case "Paragraph":
                return Wrap("<div>" + CleanHtml(Field("Html")) + "</div>", style);
            case "List":
                // Styled from the theme CSS (.ws-list); ignores the global text color.
                return Wrap("<div class=\"ws-list\">" + CleanHtml(Field("Html")) + "</div>", style);
            case "Quote":
                return Wrap("<blockquote>" + CleanHtml(Field("Html"))
                    + (Field("Cite").Length > 0 ? "<cite>— " + E(Field("Cite")) + "</cite>" : "")
                    + "</blockquote>", style);
            case "Image":
                // Source preference is MediaUrl, then a Media GUID turned into a /media/ path,
                // then Url; whitespace-only values are skipped.
                string src = FirstNonEmpty(Field("MediaUrl"), MediaPath(Field("Media")), Field("Url"));
                if (src.Length == 0)
                {
                    return "";
                }
                string caption = Field("Caption").Length > 0
                    ? "<figcaption>" + E(Field("Caption")) + "</figcaption>"
                    : "";
                return Wrap($"<figure style=\"margin:0\"><img src=\"{E(src)}\" alt=\"{E(Field("Alt"))}\" loading=\"lazy\" style=\"max-width:100%;display:block\"/>{caption}</figure>", style);
            case "Button":
                string buttonLook = ButtonLook(Field("Variant"), Field("Accent"), Field("TextColor"), Field("Radius"));
                return Wrap($"<a href=\"{E(SafeLink(Field("Url")))}\" class=\"ws-btn ws-btn-{E(Field("Variant").Length > 0 ? Field("Variant") : "primary")}\"{(buttonLook.Length > 0 ? $" style=\"{buttonLook}\"" : "")}>{E(Field("Label"))}</a>", style);
            case "Hero":
                string heroImage = FirstNonEmpty(Field("MediaUrl"), MediaPath(Field("Media")), Field("Image"));
                // An image gives a darkened cover background. Without one, the dark default
                // applies only if the style has no bg of its own. heroStyle is passed as Wrap's
                // extra, so it comes after Wrap's background.
                string heroStyle = heroImage.Length > 0
                    ? $"background:linear-gradient(rgba(0,0,0,.45),rgba(0,0,0,.45)),url('{E(heroImage)}') center/cover;color:#fff"
                    : (style?["bg"] != null ? "" : "background:#111827;color:#fff");
                string heroCta = Field("ButtonLabel").Length > 0
                    ? $"<p><a href=\"{E(SafeLink(Field("ButtonUrl")))}\" class=\"ws-btn ws-btn-primary\">{E(Field("ButtonLabel"))}</a></p>"
                    : "";
                return Wrap($"<div style=\"text-align:center;padding:64px 24px\"><h1 style=\"margin:0 0 12px\">{CleanHtml(Field("Heading"))}</h1><p style=\"opacity:.85;font-size:1.1rem\">{CleanHtml(Field("Subtext"))}</p>{heroCta}</div>", style, heroStyle);
            case "Divider":
                return Wrap("<hr/>", style);
            case "Spacer":
                // Spacer is not wrapped, so block styles do not apply; a Height that is not an
                // integer gives 24px.
                return $"<div style=\"height:{(int.TryParse(Field("Height"), out int h) ? h : 24)}px\"></div>";
            case "Columns":
                return Wrap($"<div style=\"display:flex;gap:24px;flex-wrap:wrap\"><div style=\"flex:1;min-width:220px\">{CleanHtml(Field("Left"))}</div><div style=\"flex:1;min-width:220px\">{CleanHtml(Field("Right"))}</div></div>", style);
            // Each column renders its own blocks one level deeper; depth 9 and beyond renders as
            // empty.
            case "Row":
                // Nested rows are bounded (render would loop forever on a pathological block).
                if (scope.Depth > 8)
                {
                    return "";
                }
                JArray rowColumns = d["Columns"] as JArray ?? new JArray();
                int gap = int.TryParse(Field("Gap"), out int g) ? g : 24;
                StringBuilder inner = new StringBuilder();
                foreach (JObject col in rowColumns.OfType<JObject>())
                {
                    // A column width becomes its flex-grow factor, so widths 2 and 1 split the row
                    // roughly 2:1; a missing or non-positive width counts as 1.
                    double width = col.Value<double?>("width") ?? 1;
                    string cell = await RenderBlocks(
                        (((col["blocks"] as JArray) ?? new JArray()).OfType<JObject>()),
                        scope with { Depth = scope.Depth + 1 });
                    inner.Append($"<div style=\"flex:{(width > 0 ? width : 1).ToString(System.Globalization.CultureInfo.InvariantCulture)} 1 0;min-width:220px\">{cell}</div>");
                }
                return Wrap($"<div style=\"display:flex;flex-wrap:wrap;gap:{gap}px\">{inner}</div>", style);
            case "Box":
                // Box has no content; its min-height goes after Wrap's style parts, so it follows
                // any minHeight from the style.
                return Wrap("", style, $"min-height:{(int.TryParse(Field("Height"), out int v) ? v : 240)}px");

            case "ShopCardImage":
                string cardImage = Field("Image");
                return Wrap($"<a class=\"hz-store-card-image\" href=\"{E(SafeLink(Field("Url")))}\">{(cardImage.Length > 0 ? $"<img src=\"{E(cardImage)}\" alt=\"{E(Field("Alt"))}\" loading=\"lazy\"/>" : "")}</a>", style);
            case "ShopProductImage":
                string productImage = Field("Image");
                return productImage.Length == 0
                    ? ""
                    : Wrap($"<div class=\"hz-store-gallery\"><img src=\"{E(productImage)}\" alt=\"{E(Field("Alt"))}\"/></div>", style);

            // Types with no server renderer produce nothing and mark the page for the browser.
            default:
                if (CurrentRender.Value is not null)
                {
                    CurrentRender.Value.LeftToBrowser = true;
                }
                return "";
        }

        // Missing or null data fields read as an empty string, so every length check above treats
        // them as absent.
        string Field(string key) => d.Value<string?>(key) ?? "";
    }

    /// <summary>
    /// Builds inline CSS for a button from its variant, accent, text colour and radius; colour
    /// values that ButtonColourValue rejects are ignored.
    /// </summary>
    private static string ButtonLook(string variant, string accentValue, string textValue, string radiusValue)
    {
        // Colours are trimmed before the check, so " #fff " is accepted as "#fff".
        string accent = ButtonColourValue.IsMatch(accentValue.Trim()) ? accentValue.Trim() : "";
        string text = ButtonColourValue.IsMatch(textValue.Trim()) ? textValue.Trim() : "";
        var parts = new List<string>();
        // Outline buttons colour only the border and text, and the text falls back to the accent
        // colour.
        if (variant == "outline")
        {
            if (accent.Length > 0)
            {
                parts.Add("border-color:" + accent);
                parts.Add("color:" + (text.Length > 0 ? text : accent));
            }
            else if (text.Length > 0)
            {
                parts.Add("color:" + text);
            }
        }
        else if (accent.Length > 0)
        {
            // Filled buttons pick text colour in this order: the explicit text colour, TextOn for
            // a hex accent, then a theme variable chosen by which accent variable is used.
            string onAccent = text.Length > 0
                ? text
                : HexColour.IsMatch(accent)
                    ? TextOn(accent)
                    : accent.StartsWith("var(--site-accent", StringComparison.Ordinal)
                        || accent.StartsWith("var(--shop-accent", StringComparison.Ordinal)
                        ? "var(--shop-accent-text,#fff)"
                        : "var(--shop-primary-text,#fff)";
            parts.Add("background:" + accent);
            parts.Add("border-color:" + accent);
            parts.Add("color:" + onAccent);
        }
        else if (text.Length > 0)
        {
            parts.Add("color:" + text);
        }
        // Radius is parsed invariantly, must be non-negative, is rounded (midpoints to even, so
        // 12.5 gives 12) and capped at 999: "12.6" gives 13px and "2000" gives 999px.
        if (double.TryParse(radiusValue, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double radius) && radius >= 0)
        {
            parts.Add("border-radius:" + Math.Min(999, Math.Round(radius))
                .ToString(System.Globalization.CultureInfo.InvariantCulture) + "px");
        }
        return string.Join(";", parts);
    }

    /// <summary>
    /// Turns a block's style object into one wrapping div with inline CSS and a class. The extra
    /// declarations come last, so they follow any earlier declaration of the same property.
    /// </summary>
    private static string Wrap(string inner, JObject? style, string extra = "")
    {
        var parts = new List<string>();
        if (style is not null)
        {
            if (GetStyle("bg") is { } bg) parts.Add("background:" + E(bg));
            if (GetStyle("color") is { } c) parts.Add("color:" + E(c));
            // Padding is always written when a style exists, so an empty style {} still gives
            // "padding:12px 0px 12px".
            parts.Add($"padding:{GetStyleNumber("padTop") ?? 12}px {GetStyleNumber("padX") ?? 0}px {GetStyleNumber("padBottom") ?? 12}px");
            // Alignment values other than left, center and right are dropped.
            if (((string?)style.Value<string?>("align")) is "left" or "center" or "right")
            {
                parts.Add("text-align:" + style.Value<string?>("align"));
            }
            if (GetStyleNumber("radius") is { } r) parts.Add($"border-radius:{r}px");
            if (GetStyleNumber("fontSize") is { } fs) parts.Add($"font-size:{fs}px");
            if (GetStyleNumber("minHeight") is { } mh) parts.Add($"min-height:{mh}px");
            // maxWidth also centres the block through auto side margins.
            if (GetStyleNumber("maxWidth") is { } mw) parts.Add($"max-width:{mw}px;margin-left:auto;margin-right:auto");
        }
        if (extra.Length > 0)
        {
            parts.Add(extra);
        }
        // The block's class name is the designer's own (safe characters only).
        string cls = Regex.Replace(style?.Value<string?>("className") ?? "", @"[^\w\s-]", "").Trim();
        // A class name containing only disallowed characters becomes empty, and then no class
        // attribute is written.
        string attr = cls.Length > 0 ? $" class=\"{cls}\"" : "";
        return parts.Count == 0 ? $"<div{attr}>{inner}</div>" : $"<div{attr} style=\"{string.Join(';', parts)}\">{inner}</div>";

        // Reads a style value as invariant text, so 16 becomes "16"; null, missing or blank values
        // give null.
        string? GetStyle(string key)
        {
            string? value = style?[key] is JValue { Value: not null } token
                ? Convert.ToString(token.Value, System.Globalization.CultureInfo.InvariantCulture)
                : null;
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        // Only whole integers count: "12.5" or "12px" give null, so that property is skipped or
        // takes its default.
        int? GetStyleNumber(string key) =>
            int.TryParse(GetStyle(key), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int number) ? number : null;
    }

    /// <summary>
    /// Whitespace-only values are skipped, but the chosen value is returned untrimmed.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    /// <summary>
    /// Only a value that parses as a GUID becomes a media path, and the value is used exactly as
    /// given.
    /// </summary>
    private static string MediaPath(string value) =>
        System.Guid.TryParse(value, out _) ? "/media/" + value : "";

    /// <summary>
    /// Keeps a link only when it starts with http(s), mailto, tel, /, #, ? or a {{ site.
    /// placeholder that is resolved later; anything else, including empty input, becomes "#".
    /// </summary>
    private static string SafeLink(string url)
    {
        string trimmed = url.Trim();
        return trimmed.Length > 0 && Regex.IsMatch(trimmed, @"^(https?:|mailto:|tel:|/|#|\?|\{\{\s*site\.)", RegexOptions.IgnoreCase)
            ? trimmed
            : "#";
    }

    /// <summary>
    /// Renders header or footer content, which may be either a block array or raw HTML.
    /// </summary>
    private async Task<string> ChromeHtml(string content, JObject vars)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return content;
        }
        // Content whose first non-whitespace character is '[' is treated as a block list and
        // rendered at depth 0 with the page variables.
        return content.TrimStart().StartsWith('[')
            ? await RenderBlocks(ParseBlocks(content), new RenderScope(vars, 0))
            : CleanHtml(content);
    }

    /// <summary>
    /// Checks a block's ShowIf rules against a record; a block with no rules, or no rule naming a
    /// field, is always shown.
    /// </summary>
    private static bool IsShown(JObject? data, JToken record)
    {
        JObject? show = data?["ShowIf"] as JObject;
        if (show is null)
        {
            return true;
        }
        // Rules with a blank Field are dropped before matching.
        List<JObject> rules = ((show["Rules"] as JArray) ?? new JArray())
            .OfType<JObject>().Where(r => !string.IsNullOrWhiteSpace(r.Value<string?>("Field"))).ToList();
        if (rules.Count == 0)
        {
            return true;
        }
        // Any Match value other than "any", including none, requires every rule to match.
        bool all = (show.Value<string?>("Match")) != "any";
        bool matches = all
            ? rules.All(r => ValueAt(record, r.Value<string?>("Field") ?? "")?.ToString() == (r.Value<string?>("Value") ?? ""))
            : rules.Any(r => ValueAt(record, r.Value<string?>("Field") ?? "")?.ToString() == (r.Value<string?>("Value") ?? ""));
        // Example: the rule Status = "open" matches a record with Status "open", and Else true
        // then hides the block. A missing field resolves to null and never equals a rule value,
        // even "".
        return show.Value<bool?>("Else") == true ? !matches : matches;
    }

    /// <summary>
    /// Removes, in place, the child blocks of each column that are hidden or fail ShowIf for this
    /// record, recursing into the data of each child that stays.
    /// </summary>
    private static void PruneForRecord(JObject data, JToken record)
    {
        foreach (JObject column in ((data["Columns"] as JArray) ?? new JArray()).OfType<JObject>())
        {
            if (column["blocks"] is not JArray columnBlocks)
            {
                continue;
            }
            // The children are copied to a list first because child.Remove() alters the array
            // being looped over.
            foreach (JObject child in columnBlocks.OfType<JObject>().ToList())
            {
                JObject? childData = child["data"] as JObject;
                // && binds before ||, so this reads (data present and Hidden) or not shown;
                // IsShown treats a child with no data as shown.
                if (childData is not null && childData.Value<bool?>("Hidden") == true
                    || !IsShown(childData, record))
                {
                    child.Remove();
                    continue;
                }
                if (childData is not null)
                {
                    childData.Remove("ShowIf");
                    PruneForRecord(childData, record);
                }
            }
        }
    }

    /// <summary>
    /// Returns a copy of a block value with record fields filled into its {{ }} placeholders,
    /// passing down the name of the property each string sits under.
    /// </summary>
    private static JToken FillRecord(JToken value, JToken record, string key)
    {
        switch (value)
        {
            case JObject o:
                JObject clone = new JObject();
                foreach (JProperty p in o.Properties())
                {
                    clone[p.Name] = FillRecord(p.Value, record, p.Name);
                }
                return clone;
            case JArray a:
                return new JArray(a.Select(v => FillRecord(v, record, key)));
            // Strings without "{{" come back as the same instance, while objects and arrays are
            // always rebuilt.
            case JValue { Type: JTokenType.String } v:
            {
                string text = (string?)v.Value ?? "";
                if (!text.Contains("{{"))
                {
                    return v;
                }
                string filled = Token.Replace(text, m =>
                {
                    string token = m.Groups[1].Value;
                    // Placeholders for route, query and site are left in place for the page-level
                    // pass.
                    if (Regex.IsMatch(token, @"^(route|query|site)\."))
                    {
                        return m.Value; // already resolved by the outer page render
                    }
                    string chosen = "";
                    // Alternatives separated by ?? are tried in order, and each one's own |
                    // filters run before the empty check. "Name ?? Title | upper" with only Title
                    // "Shoe" gives "SHOE".
                    foreach (string option in token.Split("??").Select(o => o.Trim()))
                    {
                        string[] parts = option.Split('|').Select(x => x.Trim()).ToArray();
                        JToken? resolved = ValueAt(record, parts[0]);
                        // Null or missing values give "", objects and arrays give compact JSON,
                        // and booleans give lowercase "true" or "false".
                        string result = resolved is null or { Type: JTokenType.Null }
                            ? ""
                            : resolved.Type is JTokenType.Object or JTokenType.Array
                                ? resolved.ToString(Newtonsoft.Json.Formatting.None)
                                : resolved.Type == JTokenType.Boolean
                                    ? ((bool)resolved ? "true" : "false")
                                    : resolved.ToString();
                        // Unknown filter names leave the value unchanged.
                        foreach (string filter in parts.Skip(1))
                        {
                            result = filter switch
                            {
                                "lower" => result.ToLowerInvariant(),
                                "upper" => result.ToUpperInvariant(),
                                "slug" => Slugify(result),
                                _ => result
                            };
                        }
                        if (result.Length > 0)
                        {
                            chosen = result;
                            break;
                        }
                    }
                    // A placeholder matching no alternative fills with "". Properties listed in
                    // UrlKeys take the value unchanged; all others pass it through E.
                    return UrlKeys.Contains(key) ? chosen : E(chosen);
                });
                return new JValue(filled);
            }
            default:
                return value;
        }
    }

    /// <summary>
    /// Follows a dotted path through nested objects, matching names case-insensitively. Returns
    /// null when a segment is missing or lands on a non-object.
    /// </summary>
    private static JToken? ValueAt(JToken token, string path)
    {
        // Empty segments are dropped, so an empty path returns the starting token itself.
        string[] parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        foreach (string part in parts)
        {
            if (token is not JObject o)
            {
                return null;
            }
            JProperty? found = o.Properties().FirstOrDefault(p => string.Equals(p.Name, part, StringComparison.OrdinalIgnoreCase));
            // A missing name sets token to null, and the next iteration then returns null; a
            // missing last segment returns null too.
            token = found?.Value!;
        }
        return token;
    }

}
