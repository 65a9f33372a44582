/*
 * Scores product pages for search readiness and derives the values those checks and the page head
 * need: plain text, snippets, templated titles, stock availability, image lists, absolute links,
 * sitemap entries and rendered head tags. RunSeoChecks takes already-derived title, description,
 * body text, slug, images and structured-data values and returns an ordered list of coded
 * verdicts. For two of its checks it queries the stored products. Links are made absolute against
 * the store URL, and WithSiteUrl writes the request's origin into the settings object when no
 * store URL is set. TrackSlugRedirect rewrites the Seo value of a product being saved. The two
 * public endpoints run through Run and return store-type presets and settings.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;
using TalteRex.App.Ecommerce.Presets;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
    /// <summary>
    /// Scores a product page the way a crawler reads it: indexability, the SEO title and description,
    /// the focus keyword's place in them and in the URL, the intro, the alt text, the URL, how much
    /// copy the page has, and what search results will show of it.
    /// </summary>
    private async Task<List<SeoCheck>> RunSeoChecks(
        Dictionary<string, object?> product,
        ProductSeo seo,
        StoreSettings settings,
        string title,
        bool ownTitle,
        string description,
        bool ownDescription,
        string bodyText,
        string slug,
        List<(string Url, string Alt)> images,
        List<string> imageRefs,
        bool indexable,
        string status,
        string? ogImage,
        string? gtin,
        string? brandName,
        decimal price,
        string availability,
        string? canonical
    )
    {
        // Checks are appended in a fixed order: indexability, title, description, keyword,
        // uniqueness, content, URL, media, structured data, then stock. Each SeoCheck carries a
        // code, a severity of good, warning or error, a message with {placeholders}, and either
        // null or a dictionary holding the values for those placeholders. Title length is graded
        // against TitleMin and TitleMax, with both bounds inclusive for the good verdict.
        List<SeoCheck> checks = [];
        // When this yields null, the whole keyword block below is skipped, including the query
        // that compares every other product's keyword.
        string? keyword = CommerceJson.ToText(seo.FocusKeyword);

        // Only the first matching case is reported, so a store-wide block hides a page-level
        // noindex, and a noindex hides an inactive status; exactly one indexability entry is
        // always added.
        if (!settings.SeoAllowIndexing)
            checks.Add(new SeoCheck(
                "STORE_NOINDEX",
                "error",
                "Search engines are blocked for the whole store (Settings → SEO).",
                null
            ));
        else if (!seo.Robots.Index)
            checks.Add(new SeoCheck(
                "NOINDEX",
                "warning",
                "This page is set to noindex, so it will not appear in search results.",
                null
            ));
        else if (status != "Active")
            checks.Add(new SeoCheck(
                "NOT_ACTIVE",
                "warning",
                "Only active products are indexed; this one is {status}.",
                new() { ["status"] = status }
            ));
        else
            checks.Add(new SeoCheck("INDEXABLE", "good", "Search engines can index this page.", null));

        // Title.
        if (title.Length < TitleMin)
            checks.Add(new SeoCheck(
                "TITLE_SHORT",
                "warning",
                "The SEO title is {length} characters; aim for {min}–{max}.",
                new() { ["length"] = title.Length, ["min"] = TitleMin, ["max"] = TitleMax }
            ));
        else if (title.Length > TitleMax)
            checks.Add(new SeoCheck(
                "TITLE_LONG",
                "warning",
                "The SEO title is {length} characters; search results cut it off after about {max}.",
                new() { ["length"] = title.Length, ["max"] = TitleMax }
            ));
        else
            checks.Add(new SeoCheck(
                "TITLE_LENGTH",
                "good",
                "The SEO title length is good ({length} characters).",
                new() { ["length"] = title.Length }
            ));

        // Description.
        if (!ownDescription && description.Length == 0)
            checks.Add(new SeoCheck(
                "DESCRIPTION_MISSING",
                "error",
                "There is no meta description. Write one, or add a short description.",
                null
            ));
        else if (description.Length < 70)
            checks.Add(new SeoCheck(
                "DESCRIPTION_SHORT",
                "error",
                "The meta description is {length} characters; aim for {min}–{max}.",
                new() { ["length"] = description.Length, ["min"] = DescriptionMin, ["max"] = DescriptionMax }
            ));
        else if (description.Length < DescriptionMin)
            checks.Add(new SeoCheck(
                "DESCRIPTION_SHORT",
                "warning",
                "The meta description is {length} characters; aim for {min}–{max}.",
                new() { ["length"] = description.Length, ["min"] = DescriptionMin, ["max"] = DescriptionMax }
            ));
        else if (description.Length > DescriptionMax)
            checks.Add(new SeoCheck(
                "DESCRIPTION_LONG",
                "warning",
                "The meta description is {length} characters; search results cut it off after about {max}.",
                new() { ["length"] = description.Length, ["max"] = DescriptionMax }
            ));
        else
            checks.Add(new SeoCheck(
                "DESCRIPTION_LENGTH",
                "good",
                "The meta description length is good ({length} characters).",
                new() { ["length"] = description.Length }
            ));

        // This note is added on top of the length verdict above. That verdict makes anything under
        // 70 characters an error, from 70 up to DescriptionMin a warning, and above DescriptionMax
        // a warning. An empty hand-written description skips DESCRIPTION_MISSING, because that
        // case needs ownDescription false, and lands on the under-70 error instead.
        if (!ownDescription && description.Length > 0)
            checks.Add(new SeoCheck(
                "DESCRIPTION_AUTO",
                "warning",
                "The meta description is taken from the product text. A hand-written one usually earns more clicks.",
                null
            ));

        // Keyword.
        if (keyword == null)
            checks.Add(new SeoCheck(
                "KEYWORD_MISSING",
                "warning",
                "Set a focus keyword to check the page against what shoppers search for.",
                null
            ));
        else
        {
            // Each keyword check adds exactly one entry from a good/bad pair. Missing the keyword
            // in the title is the only one of these graded as an error.
            checks.Add(
                ContainsPhrase(title, keyword)
                    ? new SeoCheck("KEYWORD_IN_TITLE", "good", "The focus keyword appears in the SEO title.", null)
                    : new SeoCheck("KEYWORD_NOT_IN_TITLE", "error", "Add the focus keyword to the SEO title.", null)
            );
            checks.Add(
                ContainsPhrase(description, keyword)
                    ? new SeoCheck("KEYWORD_IN_DESCRIPTION", "good", "The focus keyword appears in the meta description.", null)
                    : new SeoCheck("KEYWORD_NOT_IN_DESCRIPTION", "warning", "Add the focus keyword to the meta description.", null)
            );
            // The keyword is slugified before the case-insensitive substring test, so it is
            // compared in the same form the slug is stored in rather than as typed.
            checks.Add(
                slug.Contains(CommerceRecords.Slugify(keyword), StringComparison.OrdinalIgnoreCase)
                    ? new SeoCheck("KEYWORD_IN_URL", "good", "The focus keyword appears in the URL.", null)
                    : new SeoCheck("KEYWORD_NOT_IN_URL", "warning", "Add the focus keyword to the URL slug.", null)
            );

            // The intro is the first 100 space-separated words of the body text. A body of 40
            // words is tested in full.
            string intro = string.Join(' ', bodyText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(100));
            checks.Add(
                ContainsPhrase(intro, keyword)
                    ? new SeoCheck("KEYWORD_IN_INTRO", "good", "The focus keyword appears early in the description.", null)
                    : new SeoCheck(
                        "KEYWORD_NOT_IN_INTRO",
                        "warning",
                        "Use the focus keyword in the first paragraph of the description.",
                        null
                    )
            );
            // Each image's alt text is tested; one match among all images is enough for the good
            // verdict.
            checks.Add(
                images.Any(image => ContainsPhrase(image.Alt, keyword))
                    ? new SeoCheck("KEYWORD_IN_ALT", "good", "An image's alt text contains the focus keyword.", null)
                    : new SeoCheck(
                        "KEYWORD_NOT_IN_ALT",
                        "warning",
                        "Use the focus keyword in at least one image's alt text.",
                        null
                    )
            );

            // Cannibalization: another product with the same focus keyword competes with this one.
            Guid? self = CommerceRecords.Id(product);
            // Loads every product without a filter and excludes this one by id. For a product
            // without an id, every stored row that has an id is compared.
            int used = (await Query(CommerceSchema.Products)).Count(other =>
                CommerceRecords.Id(other) != self
                && ContainsPhrase(ReadProductSeo(CommerceRecords.Get(other, "Seo")).FocusKeyword, keyword)
            );
            // The count of competing products is passed as the {count} argument; zero gives
            // KEYWORD_UNIQUE.
            checks.Add(
                used == 0
                    ? new SeoCheck(
                        "KEYWORD_UNIQUE",
                        "good",
                        "No other product targets this focus keyword.",
                        null
                    )
                    : new SeoCheck(
                        "KEYWORD_USED",
                        "warning",
                        "{count} other product(s) target the same focus keyword; they compete in search.",
                        new() { ["count"] = used }
                    )
            );
        }

        // Duplicate titles waste crawl budget and split ranking signals.
        Guid? self2 = CommerceRecords.Id(product);
        // The name only matters when the title is derived rather than hand-written, because the
        // second query below runs only in that case.
        string productName = CommerceJson.ToText(CommerceRecords.Get(product, "Name")) ?? "";
        // Collects other products whose SeoTitle equals this title and, when ownTitle is false,
        // other products with the same Name. Both queries drop this product's own id, so a product
        // never counts as its own duplicate.
        bool duplicate = (await Query(CommerceSchema.Products, new() { Eq("SeoTitle", title) }))
            .Where(row => CommerceRecords.Id(row) != self2)
            .Concat(
                ownTitle
                    ? []
                    : (await Query(CommerceSchema.Products, new() { Eq("Name", productName) })).Where(row =>
                        CommerceRecords.Id(row) != self2
                    )
            )
            .Any();
        checks.Add(
            duplicate
                ? new SeoCheck(
                    "TITLE_DUPLICATE",
                    "warning",
                    "Another product has the same title. Every page should have a unique title.",
                    null
                )
                : new SeoCheck("TITLE_UNIQUE", "good", "The title is unique in the store.", null)
        );

        // Content.
        int words = bodyText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // At 150 words or more the verdict is good. From 50 to 149 it is a warning, and below 50
        // an error; for example, 80 words gives CONTENT_SHORT as a warning.
        checks.Add(
            words >= 150
                ? new SeoCheck("CONTENT_LENGTH", "good", "The description has {count} words.", new() { ["count"] = words })
                : new SeoCheck(
                    "CONTENT_SHORT",
                    words >= 50 ? "warning" : "error",
                    "The description has {count} words; 150 or more helps the page rank.",
                    new() { ["count"] = words }
                )
        );

        // 75 characters is still good; 76 gives URL_LONG with the length as its argument.
        checks.Add(
            slug.Length <= 75
                ? new SeoCheck("URL_LENGTH", "good", "The URL slug is short and readable.", null)
                : new SeoCheck(
                    "URL_LONG",
                    "warning",
                    "The URL slug is {length} characters; keep it under 75.",
                    new() { ["length"] = slug.Length }
                )
        );

        // This reads the settings as passed in, so it depends on whether the caller ran
        // WithSiteUrl first to fill in the request origin.
        if (CommerceJson.ToText(settings.SeoSiteUrl) == null)
            checks.Add(new SeoCheck(
                "SITE_URL_MISSING",
                "warning",
                "Set the store URL in Settings → SEO so canonical and share links are absolute.",
                null
            ));

        // Media.
        if (imageRefs.Count == 0)
            checks.Add(new SeoCheck(
                "IMAGES_MISSING",
                "error",
                "Add at least one product image; Google shows products without images less often.",
                null
            ));
        else
        {
            // Counts alt texts that are null, empty or whitespace only. With three images and one
            // blank alt, the count is 1 and the warning is added.
            int missingAlt = imageRefs.Count(r => string.IsNullOrWhiteSpace(seo.ImageAlts.GetValueOrDefault(r)));
            // This runs only when there is at least one image; with none, IMAGES_MISSING is the
            // only media check added apart from the share image.
            checks.Add(
                missingAlt == 0
                    ? new SeoCheck("IMAGE_ALT", "good", "Every image has alt text.", null)
                    : new SeoCheck(
                        "IMAGE_ALT_MISSING",
                        "warning",
                        "{count} image(s) have no alt text; the product name is used instead.",
                        new() { ["count"] = missingAlt }
                    )
            );
        }
        // The share-image check is independent of the product images and only tests whether an
        // ogImage value was supplied.
        checks.Add(
            ogImage != null
                ? new SeoCheck("SHARE_IMAGE", "good", "Links shared on social media show an image.", null)
                : new SeoCheck("SHARE_IMAGE_MISSING", "warning", "Links shared on social media will have no image.", null)
        );

        // Structured data.
        if (!seo.StructuredData.Enabled)
            checks.Add(new SeoCheck(
                "SCHEMA_OFF",
                "warning",
                "Structured data is off, so the page cannot get product rich results.",
                null
            ));
        else
        {
            // A price of zero or below is an error, because this check stands for price and
            // availability together.
            checks.Add(
                price > 0
                    ? new SeoCheck(
                        "SCHEMA_PRICE",
                        "good",
                        "Structured data includes the price and availability.",
                        null
                    )
                    : new SeoCheck(
                        "SCHEMA_NO_PRICE",
                        "error",
                        "Set a price; product rich results need one.",
                        null
                    )
            );
            checks.Add(
                gtin != null
                    ? new SeoCheck("SCHEMA_GTIN", "good", "Structured data includes a GTIN (barcode).", null)
                    : new SeoCheck(
                        "SCHEMA_NO_GTIN",
                        "warning",
                        "Add a GTIN / barcode; Google uses it to match the product.",
                        null
                    )
            );
            checks.Add(
                brandName != null
                    ? new SeoCheck("SCHEMA_BRAND", "good", "Structured data includes the brand.", null)
                    : new SeoCheck(
                        "SCHEMA_NO_BRAND",
                        "warning",
                        "Set a brand; it is recommended for product rich results.",
                        null
                    )
            );
            // ReviewCount is read from the product record, and 0 is used when it is absent or
            // unreadable, which gives the no-reviews warning.
            int reviews = CommerceJson.ToInt(CommerceRecords.Get(product, "ReviewCount"), 0);
            checks.Add(
                reviews > 0
                    ? new SeoCheck(
                        "SCHEMA_REVIEWS",
                        "good",
                        "Star ratings can show in search results ({count} reviews).",
                        new() { ["count"] = reviews }
                    )
                    : new SeoCheck(
                        "SCHEMA_NO_REVIEWS",
                        "warning",
                        "No approved reviews yet, so no star ratings in search results.",
                        null
                    )
            );
        }

        // Matches the exact string Availability returns when stock is tracked, gone and not
        // backordered. BackOrder and InStock add no entry here.
        if (availability == "OutOfStock")
            checks.Add(new SeoCheck(
                "OUT_OF_STOCK",
                "warning",
                "The product is out of stock; search results will say so.",
                null
            ));

        // The list is never empty, since the indexability, title, description and content checks
        // always add one entry each.
        return checks;
    }

    // -- Defaults and derived values ---------------------------------------------

    private static ProductSeo ReadProductSeo(object? value)
    {
        // Every failure path returns a fresh default ProductSeo so that callers can edit its lists
        // without null checks.
        if (value == null)
            return new ProductSeo();
        try
        {
            // A JSON null deserializes to null and is also replaced by the default.
            return JsonSerializer.Deserialize<ProductSeo>(CommerceJson.ToElement(value), CommerceJson.Options)
                ?? new ProductSeo();
        }
        catch (JsonException)
        {
            // Malformed stored JSON is treated as if no SEO data existed rather than failing the
            // save.
            return new ProductSeo();
        }
    }

    /// <summary>
    /// Records where a product lived before it was renamed, so links and search results that still use
    /// the old slug can be redirected to the new page. The redirect list is tidied and stored back into
    /// the values when it changed.
    /// </summary>
    private static void TrackSlugRedirect(Dictionary<string, object?> values, Dictionary<string, object?>? existing)
    {
        // For a new product, existing is null, so previous is null and no redirect can be added.
        string? previous = existing == null ? null : CommerceJson.ToText(CommerceRecords.Get(existing, "Slug"));
        // When the update does not touch Slug, the new slug falls back to the old one and the
        // comparison below finds no rename.
        string? newSlug = CommerceJson.ToText(CommerceRecords.Get(values, "Slug")) ?? previous;
        // The Seo value in the update wins over the stored one, so redirects edited in the same
        // save are kept and extended.
        bool seoChanged = values.ContainsKey("Seo");
        ProductSeo seo = ReadProductSeo(
            seoChanged ? CommerceJson.ParseStored(values["Seo"]) : existing == null ? null : CommerceRecords.Get(existing, "Seo")
        );

        bool changed = false;
        // A rename that only changes letter case adds nothing, and an old slug already in the list
        // is not added twice. For example, renaming red-shoe to red-sneaker appends red-shoe.
        if (
            previous != null
            && newSlug != null
            && !string.Equals(previous, newSlug, StringComparison.OrdinalIgnoreCase)
            && !seo.Redirects.Contains(previous, StringComparer.OrdinalIgnoreCase)
        )
        {
            seo.Redirects.Add(previous);
            changed = true;
        }

        // A redirect must never point back at the product's own address.
        int removed = newSlug == null ? 0 : seo.Redirects.RemoveAll(r => string.Equals(r, newSlug, StringComparison.OrdinalIgnoreCase));
        // Each entry is slugified, entries that become empty are dropped, and duplicates are
        // removed ignoring case, keeping the first occurrence.
        List<string> tidy = seo.Redirects.Select(CommerceRecords.Slugify).Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Counts the list as changed when entries were removed or when tidying shortened it.
        changed |= removed > 0 || tidy.Count != seo.Redirects.Count;
        seo.Redirects = tidy;

        // When the update carried Seo, it is always written back in serialized form, even if no
        // redirect changed.
        if (changed || seoChanged)
            values["Seo"] = CommerceJson.Serialize(seo);
    }

    /// <summary>
    /// Fills in the {variable} tokens of the store's title format, then drops any separator left
    /// dangling when a variable was empty.
    /// </summary>
    private static string ApplyTitleTemplate(StoreSettings settings, string title, string? category = null, string? brand = null)
    {
        // A blank template falls back to the bare product title.
        string template = string.IsNullOrWhiteSpace(settings.SeoTitleTemplate) ? "{title}" : settings.SeoTitleTemplate;
        // Missing store, category or brand values become empty strings, which can leave separators
        // with nothing between them.
        string result = template
            .Replace("{title}", title)
            .Replace("{store}", settings.StoreName ?? "")
            .Replace("{category}", category ?? "")
            .Replace("{brand}", brand ?? "");
        // Removes a separator, together with its surrounding spaces, when the next character is
        // another separator or the end of the string. For example, the template "{title} |
        // {category} | {store}" with no category gives "Shoes |  | Acme", which becomes "Shoes |
        // Acme".
        result = System.Text.RegularExpressions.Regex.Replace(result, @"\s*([|\-–·:])\s*(?=[|\-–·:]|$)", " ");
        // Collapses the runs of spaces that the replacements can leave behind.
        result = System.Text.RegularExpressions.Regex.Replace(result, @"\s{2,}", " ");
        // Also strips a separator left at the very start, such as when {title} follows an empty
        // variable.
        return result.Trim(' ', '|', '-', '–', '·', ':');
    }

    /// <summary>Plain text version of a product description, the source of search result text.</summary>
    private static string PlainText(string? html)
    {
        // Null, empty and whitespace-only input all give an empty string, which Snippet then turns
        // into null.
        if (string.IsNullOrWhiteSpace(html))
            return "";
        // Script and style elements are removed together with their contents first, so code never
        // reaches the text. Singleline lets a block span several lines.
        string text = System.Text.RegularExpressions.Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        // Tags are replaced by a space rather than removed, so words in adjacent elements stay
        // separated.
        text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", " ");
        // Entities are decoded only after tags are stripped, so an encoded angle bracket in the
        // text survives as a character.
        text = System.Net.WebUtility.HtmlDecode(text);
        // Every whitespace run becomes one space, which is what the single-space word splits in
        // RunSeoChecks expect.
        return System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
    }

    /// <summary>Trims at a word boundary so a snippet never ends mid-word.</summary>
    private static string? Snippet(string text, int max)
    {
        if (text.Length == 0)
            return null;
        if (text.Length <= max)
            return text;
        // Searches backwards for a space starting from index max - 1.
        int cut = text.LastIndexOf(' ', max - 1);
        // A space found past the halfway point becomes the cut. Otherwise, including when there is
        // no space at all, the text is cut hard at max - 1 characters. With max 160 and the last
        // space at 150, the result is 150 characters plus an ellipsis; with no space it is 159
        // plus the ellipsis, so the result never exceeds max.
        return text[..(cut > max / 2 ? cut : max - 1)].TrimEnd(',', ';', ':', '-', ' ') + "…";
    }

    /// <summary>
    /// Stock only matters when inventory is tracked. With tracking on, stock 0 and backorders
    /// allowed, the result is BackOrder; with tracking off, it is always InStock.
    /// </summary>
    private static string Availability(bool trackInventory, int stock, bool backorder) =>
        trackInventory && stock <= 0 ? (backorder ? "BackOrder" : "OutOfStock") : "InStock";

    /// <summary>
    /// Image entries can be dictionaries with a Url key or plain values. Entries whose text is null
    /// are dropped, and a missing or non-list Images value gives an empty list.
    /// </summary>
    private static List<string> ProductImages(Dictionary<string, object?> product) =>
        (CommerceRecords.Get(product, "Images") as List<object?> ?? [])
            .Select(i => i is Dictionary<string, object?> d ? CommerceJson.ToText(d.GetValueOrDefault("Url")) : CommerceJson.ToText(i))
            .OfType<string>()
            .ToList();

    /// <summary>Falls back to the request's own origin when no store URL is set.</summary>
    private StoreSettings WithSiteUrl(StoreSettings settings)
    {
        // This mutates the settings instance it was given and returns that same instance.
        if (string.IsNullOrWhiteSpace(settings.SeoSiteUrl))
        {
            string origin = HostOrigin();
            // Without a request there is no origin, and the site URL stays null.
            settings.SeoSiteUrl = origin is { Length: > 0 } ? origin : null;
        }
        return settings;
    }

    /// <summary>
    /// The store's address as the visitor's browser sees it, for absolute URLs in the document head.
    /// Taken from the request's scheme and host; deployments behind a proxy rely on the forwarded
    /// headers middleware, which sets both from the proxy's headers.
    /// </summary>
    private string HostOrigin()
    {
        // With no current HTTP context, such as outside a request, the origin is an empty string.
        var request = _contextAccessor?.HttpContext?.Request;
        if (request == null)
            return "";
        string scheme = request.Scheme;
        // A request without a Host header also gives an empty origin, never a scheme followed by
        // nothing.
        string host = request.Host.HasValue ? request.Host.Value ?? "" : "";
        return host.Length == 0 ? "" : $"{scheme}://{host}";
    }

    /// <summary>
    /// A product media value as an absolute URL the web app can fetch. File GUIDs resolve against the
    /// request's own host; root relative paths are resolved the same way.
    /// </summary>
    private string? MediaAbsolute(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        string media = value.Trim();
        // Inline data URIs give null, so they never appear as a fetchable link.
        if (media.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return null;
        // A bare file GUID is served from the media path. If HostOrigin is empty, the result is
        // the root-relative path alone.
        if (GuidPattern.IsMatch(media))
            return HostOrigin() + "/media/" + media;
        // Any other value, such as a full URL or a relative path without a leading slash, is
        // returned as given.
        return media.StartsWith('/') ? HostOrigin() + media : media;
    }

    /// <summary>
    /// Builds a storefront URL from a pattern. {slug} is the only supported placeholder.
    /// </summary>
    private static string PageUrl(StoreSettings settings, string? pattern, string slug = "")
    {
        // The slug is escaped, so "red shoe" in the pattern "/products/{slug}" becomes
        // "/products/red%20shoe". A blank pattern places the slug at the root.
        string path = (string.IsNullOrWhiteSpace(pattern) ? "/{slug}" : pattern).Replace("{slug}", Uri.EscapeDataString(slug));
        if (!path.StartsWith('/'))
            path = "/" + path;
        return AbsoluteUrl(settings, path);
    }

    /// <summary>Resolves a path against the store URL; absolute http(s) URLs pass through unchanged.</summary>
    private static string AbsoluteUrl(StoreSettings settings, string url)
    {
        // Only http and https pass through. A rooted path can parse as an absolute file URI on
        // some platforms, and the scheme test keeps such paths on the relative branch.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? absolute) && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            return url;
        // The trailing slash is removed from the base so that joining it to a path that starts
        // with a slash never produces a double slash.
        string? baseUrl = CommerceJson.ToText(settings.SeoSiteUrl)?.TrimEnd('/');
        string path = url.StartsWith('/') ? url : "/" + url;
        // Without a store URL, the result stays root-relative rather than absolute.
        return baseUrl == null ? path : baseUrl + (path == "/" ? "/" : path);
    }

    /// <summary>
    /// Returns the first listed column that holds a DateTime or a string parseable in the invariant
    /// culture. String values are converted to UTC. When no column yields a date, the result is
    /// null.
    /// </summary>
    private static DateTime? LastModified(Dictionary<string, object?> row)
    {
        foreach (string column in new[] { "ModifiedOn", "ModifiedDate", "UpdatedDate", "CreatedOn", "CreatedDate" })
        {
            object? value = CommerceRecords.Get(row, column);
            if (value is DateTime date)
                return date;
            if (value is string text && DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime parsed))
                return parsed;
        }
        return null;
    }

    /// <summary>
    /// The change frequency must be one of the sitemap protocol's values, matched case-sensitively;
    /// anything else becomes weekly.
    /// </summary>
    private static Dictionary<string, object?> SitemapEntry(string url, DateTime? lastModified, decimal priority, string changeFrequency, List<string> images) =>
        new()
        {
            ["Url"] = url,
            ["LastModified"] = lastModified,
            ["Priority"] = priority,
            ["ChangeFrequency"] = Array.Exists(new[] { "always", "hourly", "daily", "weekly", "monthly", "yearly", "never" }, f => f == changeFrequency) ? changeFrequency : "weekly",
            ["Images"] = images,
        };

    /// <summary>
    /// Renders head tags to HTML for the frontend to drop into its document head. Everything is
    /// escaped; JSON-LD is escaped against a closing script tag.
    /// </summary>
    private static string HeadHtml(List<Dictionary<string, object?>> tags)
    {
        System.Text.StringBuilder html = new();
        foreach (Dictionary<string, object?> tag in tags)
        {
            // Each tag is a dictionary whose Tag entry selects the form. The title, link and
            // script branches use continue to skip the meta output below.
            switch (tag["Tag"] as string)
            {
                case "title":
                    // The indexer requires a Content key; a title tag without one throws.
                    html.Append("<title>").Append(EscapeAttr(tag["Content"])).Append("</title>\n");
                    continue;
                case "link":
                    // Link tags must carry both Rel and Href keys.
                    html.Append("<link rel=\"").Append(EscapeAttr(tag["Rel"])).Append("\" href=\"").Append(EscapeAttr(tag["Href"])).Append("\" />\n");
                    continue;
                case "script":
                    // Replacing "</" with "<\/" keeps the JSON valid, since an escaped slash is
                    // still a slash, while the HTML parser can no longer see a closing script tag
                    // inside it.
                    html.Append("<script type=\"application/ld+json\">\n").Append(tag["Content"]?.ToString()?.Replace("</", "<\\/")).Append("\n</script>\n");
                    continue;
            }
            // Any other Tag value, including null, is rendered as a meta tag. The presence of a
            // Property key selects the property attribute; otherwise name is used.
            string attribute = tag.ContainsKey("Property") ? "property" : "name";
            html.Append("<meta ")
                .Append(attribute)
                .Append("=\"")
                .Append(EscapeAttr(tag.GetValueOrDefault("Property") ?? tag.GetValueOrDefault("Name")))
                .Append("\" content=\"")
                .Append(EscapeAttr(tag["Content"]))
                .Append("\" />\n");
        }
        return html.ToString();
    }

    /// <summary>
    /// Returns every preset described through DescribePreset. The argument is not read.
    /// </summary>
    public Task<APIResult> GetStoreTypes(object? obj) =>
        Run(
            "GetStoreTypes",
            () =>
                Task.FromResult(
                    SuccessCodes
                        .Get()
                        .CommerceApp()
                        .STORE_TYPES_LOADED.GetAPIResult(
                            StoreTypePresets.All.Select(DescribePreset).ToList<object?>(),
                            null,
                            ""
                        )
                )
        );

    public Task<APIResult> GetSettings(object? obj) =>
        Run(
            "GetSettings",
            async () =>
            {
                StoreSettings settings = await ReadSettings();
                // An unknown or empty store type finds no preset, and StoreType is then null in
                // the payload.
                StoreTypePreset? preset = StoreTypePresets.Find(settings.StoreType);
                // The payload bundles the settings, the matching preset and the lookups, so the
                // settings screen needs only one call.
                return SuccessCodes
                    .Get()
                    .CommerceApp()
                    .SETTINGS_LOADED.GetAPIResult(
                        new Dictionary<string, object?>
                        {
                            ["Settings"] = settings,
                            ["StoreType"] = preset == null ? null : DescribePreset(preset),
                            ["Lookups"] = Lookups(),
                        },
                        null,
                        ""
                    );
            }
        );
}
