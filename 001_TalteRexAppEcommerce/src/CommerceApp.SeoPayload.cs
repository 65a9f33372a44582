/*
 * Computes the search and social-sharing metadata for one product record and returns it as a
 * dictionary of plain values. ResolveProductSeo first reads the product's stored SEO settings,
 * walks its category chain and looks up its brand. It then derives the title, description,
 * canonical URL, images, price range and availability once, so the robots string, Open Graph and
 * Twitter pairs, JSON-LD, head tags, redirects and sitemap entry all share the same values. The
 * score comes last, from checks that are given those resolved values.
 */
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Models;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp
{
    /// <summary>
    /// Computes the exhaustive SEO payload for one storefront product: resolved
    /// title/description/canonical, OpenGraph/Twitter tags, schema.org JSON-LD
    /// (Product + Breadcrumb + Offer + Aggregate/Review rating), a per-check
    /// audit with a 0-100 score, redirects and sitemap policy.
    /// </summary>
    private async Task<Dictionary<string, object?>> ResolveProductSeo(Dictionary<string, object?> product, List<Dictionary<string, object?>> variants, StoreSettings settings)
    {
        // The SEO settings are read first because many later values fall back through them:
        // canonical, image alts, robots flags, social overrides and structured-data fields.
        var seo = ReadProductSeo(CommerceRecords.Get(product, "Seo"));
        var productId = CommerceRecords.Id(product);
        var name = CommerceJson.ToText(CommerceRecords.Get(product, "Name")) ?? "";
        // A missing slug is rebuilt from the product name, so the page URL and the redirects still
        // have a path segment.
        var slug = CommerceJson.ToText(CommerceRecords.Get(product, "Slug")) ?? CommerceRecords.Slugify(name);
        // A missing status becomes "Draft", and since only "Active" passes the indexing test
        // below, such a product always gets noindex.
        var status = CommerceJson.ToText(CommerceRecords.Get(product, "Status")) ?? "Draft";

        // All categories are loaded once and keyed by id; records without an id are dropped so the
        // dictionary never gets a null key.
        var categories = (await Query(CommerceSchema.Categories)).Where(c => CommerceRecords.Id(c) != null).ToDictionary(c => CommerceRecords.Id(c)!.Value);
        var trail = new List<Dictionary<string, object?>>();
        // Walks up from the product's category through Parent links, inserting each one at the
        // front so the trail runs root first. Example: Boots whose parent is Shoes, whose parent
        // is null, gives [Shoes, Boots]. The walk stops on a null or unknown id, or on a category
        // already in the trail, so a parent cycle cannot loop forever.
        for (var cur = CommerceJson.ToGuid(CommerceRecords.Get(product, "Category")); cur != null && categories.TryGetValue(cur.Value, out var c) && !trail.Contains(c); cur = CommerceJson.ToGuid(CommerceRecords.Get(c, "Parent"))) trail.Insert(0, c);
        // The last trail entry is the product's own, deepest category, which feeds the title
        // template and the product:category tag.
        var categoryName = trail.Count > 0 ? CommerceJson.ToText(CommerceRecords.Get(trail[^1], "Name")) : null;
        var brandId = CommerceJson.ToGuid(CommerceRecords.Get(product, "Brand"));
        var brand = brandId is Guid bid ? await FindById(CommerceSchema.Brands, bid) : null;
        var brandName = brand is null ? null : CommerceJson.ToText(CommerceRecords.Get(brand, "Name"));

        // Title & description: explicit override wins, otherwise derived from the
        // product and the naming template; the description is clamped for the SERP snippet.
        var ownTitle = CommerceJson.ToText(CommerceRecords.Get(product, "SeoTitle"));
        // An explicit SeoTitle wins; otherwise the store's template is filled from the product,
        // category and brand names, any of which but the first may be null.
        var title = ownTitle ?? ApplyTitleTemplate(settings, name, categoryName, brandName);
        var ownDescription = CommerceJson.ToText(CommerceRecords.Get(product, "SeoDescription"));
        var bodyText = PlainText(CommerceJson.ToText(CommerceRecords.Get(product, "Description")));
        var shortText = PlainText(CommerceJson.ToText(CommerceRecords.Get(product, "ShortDescription")));
        // Fallback order: explicit description, then a snippet clamped to DescriptionMax from the
        // short text (or the body text when the short text is empty), then the store default, the
        // tagline, and finally an empty string, each used only when everything before it is null.
        var description = ownDescription ?? Snippet(shortText.Length > 0 ? shortText : bodyText, DescriptionMax)
            ?? CommerceJson.ToText(settings.SeoDefaultDescription) ?? CommerceJson.ToText(settings.Tagline) ?? "";

        var url = PageUrl(settings, settings.SeoProductPath, slug);
        // A stored canonical is made absolute; without one the canonical is the product's own URL,
        // which the sitemap rule below relies on.
        var canonical = CommerceJson.ToText(seo.CanonicalUrl) is { } c0 ? AbsoluteUrl(settings, c0) : url;

        // Images with their effective alt text (per-image alt overrides, then
        // the product name as a last resort).
        var imageRefs = ProductImages(product);
        // Per-image alt text is looked up by the raw image reference, and references that do not
        // resolve to an absolute URL are dropped before the alt defaults to the product name.
        var images = imageRefs.Select(r => (url: MediaAbsolute(r), alt: seo.ImageAlts.GetValueOrDefault(r)))
            .Where(i => i.url != null)
            .Select(i => (url: i.url!, alt: CommerceJson.ToText(i.alt) ?? name))
            .ToList();

        // Social image priority: the explicit Open Graph image, then the first resolved product
        // image, then the store default; it stays null only if all three are missing.
        var ogImage = MediaAbsolute(CommerceJson.ToText(seo.OpenGraph.Image)) ?? images.FirstOrDefault().url ?? MediaAbsolute(settings.SeoDefaultImage);
        // The first image's alt is reused only when the social image really is that image;
        // otherwise the product name stands in.
        var ogAlt = CommerceJson.ToText(seo.OpenGraph.ImageAlt) ?? (images.Count > 0 && ogImage == images[0].url ? images[0].alt : name);

        // Commerce signals: price spread and stock control across variants.
        var activeVariants = CommerceJson.ToBool(CommerceRecords.Get(product, "HasVariants"), false) ? variants.Where(v => CommerceJson.ToBool(CommerceRecords.Get(v, "IsActive"), true)).ToList() : new List<Dictionary<string, object?>>();
        var trackInventory = CommerceJson.ToBool(CommerceRecords.Get(product, "TrackInventory"), false);
        var allowBackorder = CommerceJson.ToBool(CommerceRecords.Get(product, "AllowBackorder"), false);
        // Variant stock is summed with negatives clamped to zero (3, -2 and 5 give 8); without
        // active variants the product's own stock is used as stored.
        var stock = activeVariants.Count > 0 ? activeVariants.Sum(v => Math.Max(0, CommerceJson.ToInt(CommerceRecords.Get(v, "Stock"), 0))) : CommerceJson.ToInt(CommerceRecords.Get(product, "Stock"), 0);
        var availability = Availability(trackInventory, stock, allowBackorder);
        // A variant without a price inherits the product price. Example: variant prices 10 and
        // null with product price 12 give 10 and 12, so the low price is 10 and the high price is
        // 12.
        var prices = activeVariants.Count > 0
            ? activeVariants.Select(v => CommerceJson.ToDecimal(CommerceRecords.Get(v, "Price") ?? CommerceRecords.Get(product, "Price"), 0)).ToList()
            : [CommerceJson.ToDecimal(CommerceRecords.Get(product, "Price"), 0)];
        var lowPrice = prices.Count > 0 ? prices.Min() : 0;
        var highPrice = prices.Count > 0 ? prices.Max() : 0;
        var currency = settings.Currency;
        var sku = CommerceJson.ToText(CommerceRecords.Get(product, "Sku"));
        var gtin = CommerceJson.ToText(seo.StructuredData.Gtin) ?? CommerceJson.ToText(CommerceRecords.Get(product, "Barcode"));
        // MPN falls back to the SKU when no explicit value is stored, and GTIN falls back to the
        // barcode in the same way.
        var mpn = CommerceJson.ToText(seo.StructuredData.Mpn) ?? sku;
        var rating = CommerceJson.ToDecimal(CommerceRecords.Get(product, "Rating"), 0);
        var reviewCount = CommerceJson.ToInt(CommerceRecords.Get(product, "ReviewCount"), 0);

        // Robots: global indexing lock or the per-product switch both force
        // noindex; an unpublished product is never indexable either.
        var indexable = settings.SeoAllowIndexing && seo.Robots.Index && status == "Active";
        // The index and follow directives are always emitted first, so the robots string is never
        // empty.
        var robotDirectives = new List<string> { indexable ? "index" : "noindex", seo.Robots.Follow ? "follow" : "nofollow" };
        if (seo.Robots.NoArchive) robotDirectives.Add("noarchive");
        if (seo.Robots.NoImageIndex) robotDirectives.Add("noimageindex");
        robotDirectives.Add($"max-snippet:{seo.Robots.MaxSnippet}");
        // Any preview size outside none, standard and large is replaced with "large".
        robotDirectives.Add("max-image-preview:" + (new[] { "none", "standard", "large" }.Contains(seo.Robots.MaxImagePreview) ? seo.Robots.MaxImagePreview : "large"));
        robotDirectives.Add($"max-video-preview:{seo.Robots.MaxVideoPreview}");
        var robots = string.Join(", ", robotDirectives);
        // The focus keyword comes first, then the list; entries are trimmed, blanks dropped and
        // duplicates removed case-insensitively, keeping the first spelling. Example: "Boots" with
        // ["boots", " Leather "] gives "Boots, Leather".
        var keywords = string.Join(", ", new[] { seo.FocusKeyword }.Concat(seo.Keywords).Select(k => k?.Trim()).Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.OrdinalIgnoreCase));

        // Open Graph + Twitter Card.
        var ogTitle = CommerceJson.ToText(seo.OpenGraph.Title) ?? title;
        var ogDescription = CommerceJson.ToText(seo.OpenGraph.Description) ?? description;
        var openGraph = new List<(string key, string value)>
        {
            ("og:type", "product"), ("og:title", ogTitle), ("og:description", ogDescription),
            ("og:url", canonical), ("og:site_name", settings.StoreName), ("og:locale", settings.SeoLocale)
        };
        if (ogImage != null)
        {
            openGraph.Add(("og:image", ogImage));
            // The secure_url tag is added only for https image URLs.
            if (ogImage.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) openGraph.Add(("og:image:secure_url", ogImage));
            openGraph.Add(("og:image:alt", ogAlt));
        }
        // The lowest price is formatted in invariant culture with up to two decimals, so 19.50
        // becomes "19.5".
        openGraph.Add(("product:price:amount", lowPrice.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
        openGraph.Add(("product:price:currency", currency));
        // Only "InStock" and "BackOrder" are mapped explicitly; any other availability value is
        // published as out of stock.
        openGraph.Add(("product:availability", availability switch { "InStock" => "in stock", "BackOrder" => "backorder", _ => "out of stock" }));
        openGraph.Add(("product:condition", seo.StructuredData.Condition switch { "UsedCondition" => "used", "RefurbishedCondition" => "refurbished", _ => "new" }));
        if (brandName != null) openGraph.Add(("product:brand", brandName));
        if (sku != null) openGraph.Add(("product:retailer_item_id", sku));
        if (categoryName != null) openGraph.Add(("product:category", categoryName));

        // The Twitter image falls back to the Open Graph image and then to an empty string, and an
        // empty string suppresses both image tags below.
        var twitterImage = MediaAbsolute(CommerceJson.ToText(seo.Twitter.Image)) ?? ogImage ?? "";
        // Any card value other than exactly "summary" becomes summary_large_image.
        var twitter = new List<(string key, string value)>
        {
            ("twitter:card", seo.Twitter.Card == "summary" ? "summary" : "summary_large_image"),
            ("twitter:title", CommerceJson.ToText(seo.Twitter.Title) ?? ogTitle),
            ("twitter:description", CommerceJson.ToText(seo.Twitter.Description) ?? ogDescription)
        };
        if (twitterImage.Length > 0) { twitter.Add(("twitter:image", twitterImage)); twitter.Add(("twitter:image:alt", CommerceJson.ToText(seo.Twitter.ImageAlt) ?? ogAlt)); }
        var twitterHandle = CommerceJson.ToText(settings.SeoTwitterHandle);
        // The site handle is given a leading @ when it lacks one.
        if (twitterHandle != null) twitter.Add(("twitter:site", twitterHandle.StartsWith('@') ? twitterHandle : "@" + twitterHandle));
        twitter.Add(("twitter:label1", "Price"));
        // Decimals are clamped to 0..3 for the N format. Example: symbol "$", 2 decimals and a
        // price of 1234.5 give "$ 1,234.50".
        twitter.Add(("twitter:data1", settings.CurrencySymbol + " " + lowPrice.ToString("N" + Math.Clamp(settings.CurrencyDecimals, 0, 3), System.Globalization.CultureInfo.InvariantCulture)));
        twitter.Add(("twitter:label2", "Availability"));
        twitter.Add(("twitter:data2", availability switch { "InStock" => "In stock", "BackOrder" => "Backorder", _ => "Out of stock" }));

        // JSON-LD graph: Product (Offer + rating + reviews + additional
        // properties) and a BreadcrumbList mirroring the category trail.
        var jsonLd = new List<System.Text.Json.Nodes.JsonObject>();
        // Attributes and reviews are queried only when structured data is enabled, so disabling it
        // also skips both queries.
        if (seo.StructuredData.Enabled)
        {
            // Attributes are grouped by code case-insensitively, and the first record in each
            // group supplies the name (defaulting to the code), unit and visibility (defaulting to
            // true).
            var attributes = (await Query(CommerceSchema.Attributes))
                .Where(a => CommerceJson.ToText(CommerceRecords.Get(a, "Code")) != null)
                .GroupBy(a => CommerceJson.ToText(CommerceRecords.Get(a, "Code"))!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => (name: CommerceJson.ToText(CommerceRecords.Get(g.First(), "Name")) ?? g.Key, unit: CommerceJson.ToText(CommerceRecords.Get(g.First(), "Unit")), visible: CommerceJson.ToBool(CommerceRecords.Get(g.First(), "IsVisible"), true)), StringComparer.OrdinalIgnoreCase);
            // Only approved reviews are used, at most five in query order, and none at all when
            // the product has no id.
            var reviews = productId != null ? (await Query(CommerceSchema.Reviews, [Eq("Product", productId.Value)])).Where(r => CommerceJson.ToText(CommerceRecords.Get(r, "Status")) == "Approved").Take(5).ToList() : [];
            jsonLd.Add(ProductJsonLd(product, seo, settings, name, description, canonical, images.Select(i => i.url).ToList(), sku, gtin, mpn, brandName, trail, activeVariants, availability, lowPrice, highPrice, currency, rating, reviewCount, reviews, attributes));
            jsonLd.Add(BreadcrumbJsonLd(settings, trail, name, canonical));
        }

        // Head tags in render order.
        var tags = new List<Dictionary<string, object?>>
        {
            new() { ["Tag"] = "title", ["Content"] = title },
            new() { ["Tag"] = "meta", ["Name"] = "description", ["Content"] = description },
        };
        // The keywords meta tag is left out entirely when no keywords remain after cleanup.
        if (keywords.Length > 0) tags.Add(new() { ["Tag"] = "meta", ["Name"] = "keywords", ["Content"] = keywords });
        tags.Add(new() { ["Tag"] = "meta", ["Name"] = "robots", ["Content"] = robots });
        tags.Add(new() { ["Tag"] = "link", ["Rel"] = "canonical", ["Href"] = canonical });
        // Open Graph pairs use the Property attribute while Twitter pairs use Name, matching how
        // each protocol names its meta tags.
        tags.AddRange(openGraph.Select(p => new Dictionary<string, object?>() { ["Tag"] = "meta", ["Property"] = p.key, ["Content"] = p.value }));
        tags.AddRange(twitter.Select(p => new Dictionary<string, object?>() { ["Tag"] = "meta", ["Name"] = p.key, ["Content"] = p.value }));
        foreach (var j in jsonLd) tags.Add(new() { ["Tag"] = "script", ["Type"] = "application/ld+json", ["Content"] = j.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }) });

        // The checks are told whether the title and description were set explicitly or derived,
        // alongside the final resolved values.
        var checks = await RunSeoChecks(product, seo, settings, title, ownTitle != null, description, ownDescription != null, bodyText, slug, images, imageRefs, indexable, status, ogImage, gtin, brandName, lowPrice, availability, canonical);
        // Good counts 1, warning 0.5 and anything else 0; the mean is scaled to 100 and rounded.
        // Example: 6 good, 2 warnings and 2 others out of 10 give 70. No checks at all gives 100.
        var score = checks.Count == 0 ? 100 : Math.Round(100d * checks.Sum(c => c.Level == "good" ? 1d : c.Level == "warning" ? 0.5d : 0d) / checks.Count);

        // The Open Graph and Twitter keys are distinct as built, which ToDictionary needs. Each
        // stored redirect slug becomes a 301 from that slug's product URL to the current URL. The
        // sitemap includes the page only when it is indexable, opted in, and its canonical is its
        // own URL.
        return new()
        {
            ["ProductId"] = productId,
            ["Slug"] = slug,
            ["Url"] = url,
            ["Title"] = title,
            ["Description"] = description,
            ["Canonical"] = canonical,
            ["Robots"] = robots,
            ["Indexable"] = indexable,
            ["Keywords"] = keywords,
            ["OpenGraph"] = openGraph.ToDictionary(p => p.key, p => (object?)p.value),
            ["Twitter"] = twitter.ToDictionary(p => p.key, p => (object?)p.value),
            ["JsonLd"] = jsonLd.Select(j => (object?)CommerceJson.ToClr(System.Text.Json.JsonSerializer.SerializeToElement(j))).ToList(),
            ["Tags"] = tags,
            ["Html"] = HeadHtml(tags),
            ["Redirects"] = seo.Redirects.Select(r => new Dictionary<string, object?>() { ["From"] = PageUrl(settings, settings.SeoProductPath, r), ["To"] = url, ["Status"] = 301 }).ToList(),
            ["Sitemap"] = new Dictionary<string, object?>() { ["Include"] = indexable && seo.Sitemap.Include && canonical == url, ["Priority"] = seo.Sitemap.Priority, ["ChangeFrequency"] = seo.Sitemap.ChangeFrequency },
            ["Score"] = score,
            ["Checks"] = checks.Select(c => new Dictionary<string, object?>() { ["Key"] = c.Key, ["Level"] = c.Level, ["Message"] = c.Message, ["Params"] = c.Params }).ToList()
        };
    }
}
