/*
 * Turns raw offer and merchant records, held as string-keyed dictionaries, into display
 * dictionaries, and builds the SEO head for a merchant page. DescribeOffer reads one offer and
 * resolves its store and category through the shared DealsContext. DescribeStore summarises a
 * merchant from the context's offers that pass IsListed at the given time. StorePageSeo expects
 * offers already shaped by DescribeOffer, since it reads their HasCode, Title, Id, DiscountLabel,
 * Description and ExpiresAt keys. From those it derives the title, description, meta and link
 * tags, two JSON-LD blocks and rendered head HTML. Every method takes the caller's `now` rather
 * than reading the clock, so one request sees one consistent time.
 */
using System.Globalization;
using TalteRex.Abstractions.Core;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalteRex.App.Ecommerce;

// ----------------------------------------------------------------------------
// CommerceApp  —  the storefront engine.
//
// THIS FILE: view shaping for offers and stores, and the store page's SEO.
// ----------------------------------------------------------------------------
public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
    // ---- Shaping -------------------------------------------------------------

    private Dictionary<string, object?> DescribeOffer(
        Dictionary<string, object> offer, DealsContext context, StoreSettings settings, DateTime now)
    {
        // StoreOf may return null, and then the whole Store block is null instead of a partial
        // one; a store without a slug still gets a Url because the slug falls back to an empty
        // string.
        var store = StoreOf(offer, context);
        // The raw code feeds only HasCode and CodeHint. A code of four or fewer characters is
        // fully masked: "ABCD" gives "••••". Longer codes keep two characters at each end with at
        // most six bullets between: "SAVE20NOW" (9) gives "SA•••••OW", and a 14-character code
        // also gets only six bullets, so the hint doesn't reveal long lengths.
        var code = CommerceJson.ToText(CommerceRecords.Get(offer, "Code"));
        // A null expiry means open-ended, so IsExpired is false and DaysLeft is null. DaysLeft
        // rounds partial days up, so 1.2 days left shows as 2. An offer whose expiry equals `now`
        // exactly is not expired and shows 0 days.
        var expiresAt = ExpiresAt(offer);
        // Both vote counts are read once so the same figures go into the output and into
        // SuccessRate.
        var votesUp = CommerceJson.ToInt(CommerceRecords.Get(offer, "VotesUp"));
        var votesDown = CommerceJson.ToInt(CommerceRecords.Get(offer, "VotesDown"));
        // Category is emitted only when the offer yields an id and that id is present in
        // context.Categories; otherwise it is null rather than a dangling id.
        var categoryId = OfferCategory(offer, context);

        // The code itself is only revealed through RevealOffer; here we say whether
        // there is one and hint at it, which is what users expect to see anyway.
        return new Dictionary<string, object?>
        {
            ["Id"]            = CommerceRecords.Id(offer),
            ["Title"]         = CommerceJson.ToText(CommerceRecords.Get(offer, "Title")),
            ["Slug"]          = CommerceJson.ToText(CommerceRecords.Get(offer, "Slug")),
            ["Type"]          = CommerceJson.ToText(CommerceRecords.Get(offer, "OfferType")),

            ["HasCode"]       = code != null,
            // First and last two characters only — it's a hint, never the secret.
            ["CodeHint"]      = code == null ? null : code.Length <= 4 ? new string('•', code.Length) : code[..2] + new string('•', Math.Min(code.Length - 4, 6)) + code[^2..],

            ["DiscountLabel"] = CommerceJson.ToText(CommerceRecords.Get(offer, "DiscountLabel")),
            ["DiscountValue"] = CommerceRecords.Get(offer, "DiscountValue"),
            ["DiscountType"]  = CommerceJson.ToText(CommerceRecords.Get(offer, "DiscountType")),

            ["Description"]   = CommerceJson.ToText(CommerceRecords.Get(offer, "Description")),
            ["Terms"]         = CommerceJson.ToText(CommerceRecords.Get(offer, "Terms")),

            ["Image"]         = MediaAbsolute(CommerceJson.ToText(CommerceRecords.Get(offer, "Image"))),

            ["ExpiresAt"]     = expiresAt,
            ["IsExpired"]     = expiresAt != null && expiresAt < now,
            ["DaysLeft"]      = expiresAt == null || expiresAt < now ? null :
                                (int)Math.Ceiling((expiresAt.Value - now).TotalDays),

            ["IsVerified"]    = CommerceJson.ToBool(CommerceRecords.Get(offer, "IsVerified")),
            ["IsExclusive"]   = CommerceJson.ToBool(CommerceRecords.Get(offer, "IsExclusive")),
            ["IsFeatured"]    = CommerceJson.ToBool(CommerceRecords.Get(offer, "IsFeatured")),

            ["Uses"]       = CommerceJson.ToInt(CommerceRecords.Get(offer, "Clicks")),
            ["LastUsedAt"] = CommerceRecords.Get(offer, "LastUsedAt"),

            // votes
            ["VotesUp"]       = votesUp,
            ["VotesDown"]     = votesDown,
            ["SuccessRate"]   = SuccessRate(votesUp, votesDown),

            ["Category"]      = categoryId != null && context.Categories.TryGetValue(categoryId.Value, out var category)
                                    ? new Dictionary<string, object?>
                                    {
                                        ["Id"]   = categoryId,
                                        ["Name"] = CommerceRecords.Get(category, "Name"),
                                        ["Slug"] = CommerceRecords.Get(category, "Slug"),
                                    }
                                    : null,

            ["Store"]         = store == null ? null : new Dictionary<string, object?>
            {
                ["Id"]   = CommerceRecords.Id(store),
                ["Name"] = CommerceJson.ToText(CommerceRecords.Get(store, "Name")),
                ["Slug"] = CommerceJson.ToText(CommerceRecords.Get(store, "Slug")),
                ["Logo"] = MediaAbsolute(CommerceJson.ToText(CommerceRecords.Get(store, "Logo"))),
                ["Url"]  = PageUrl(settings, settings.SeoStorePath, CommerceJson.ToText(CommerceRecords.Get(store, "Slug")) ?? ""),
            },
        };
    }

    /// <summary>
    /// Builds a store's summary card, counting and ranking only the offers that IsListed accepts at
    /// `now`, so counts and BestOffer match what a visitor can actually claim.
    /// </summary>
    private Dictionary<string, object?> DescribeStore(
        Dictionary<string, object> store, DealsContext context, StoreSettings settings, DateTime now)
    {
        // A missing Id falls back to Guid.Empty, so the output's Id and the merchant comparison
        // below always have a concrete value.
        var storeId = CommerceRecords.Id(store) ?? Guid.Empty;

        // Only listed offers — a store must never be advertised for a deal it
        // can't actually be claimed on at this moment.
        var offers = context.Offers
            .Where(o => CommerceJson.ToGuid(CommerceRecords.Get(o, "Merchant")) == storeId && IsListed(o, context, now))
            .ToList();

        // The first offer under SortOffers' "discount" ordering is taken as the best; with no
        // listed offers it is null and BestOffer becomes null.
        var best = SortOffers(offers, "discount", now).FirstOrDefault();
        var categoryId = CommerceJson.ToGuid(CommerceRecords.Get(store, "Category"));
        // The empty-string fallback keeps Slug and the PageUrl argument non-null for stores
        // missing a slug.
        var slug = CommerceJson.ToText(CommerceRecords.Get(store, "Slug")) ?? "";

        // CodeCount counts listed offers with a non-null Code. BestOffer prefers DiscountLabel and
        // falls back to the offer's Title when the label is absent.
        return new Dictionary<string, object?>
        {
            ["Id"]        = storeId,
            ["Name"]      = CommerceJson.ToText(CommerceRecords.Get(store, "Name")),
            ["Slug"]      = slug,
            ["Logo"]      = MediaAbsolute(CommerceJson.ToText(CommerceRecords.Get(store, "Logo"))),
            ["Url"]       = PageUrl(settings, settings.SeoStorePath, slug),
            ["IsFeatured"] = CommerceJson.ToBool(CommerceRecords.Get(store, "IsFeatured")),

            ["Category"]  = categoryId != null && context.Categories.TryGetValue(categoryId.Value, out var category)
                                ? new Dictionary<string, object?>
                                {
                                    ["Id"]   = categoryId,
                                    ["Name"] = CommerceRecords.Get(category, "Name"),
                                    ["Slug"] = CommerceRecords.Get(category, "Slug"),
                                }
                                : null,

            ["OfferCount"] = offers.Count,
            ["CodeCount"]  = offers.Count(o => CommerceJson.ToText(CommerceRecords.Get(o, "Code")) != null),
            // The strongest deal label for a profile summary card.
            ["BestOffer"]  = best == null ? null : CommerceJson.ToText(CommerceRecords.Get(best, "DiscountLabel"))
                             ?? CommerceJson.ToText(CommerceRecords.Get(best, "Title")),
        };
    }

    // The copy and markup search engines index for a store page.
    private Dictionary<string, object?> StorePageSeo(
        Dictionary<string, object> store, List<Dictionary<string, object>> offers, StoreSettings settings, DateTime now)
    {
        // The `offers` elements are read by key and cast directly. A dictionary lacking HasCode,
        // Title or the other shaped keys throws, and HasCode must hold a bool.
        var name  = CommerceJson.ToText(CommerceRecords.Get(store, "Name")) ?? "";
        var slug  = CommerceJson.ToText(CommerceRecords.Get(store, "Slug")) ?? "";
        var url   = PageUrl(settings, settings.SeoStorePath, slug);
        // Invariant culture fixes the full English month name and four-digit year whatever the
        // server's culture, and the same string appears in both the title and the description.
        var month = now.ToString("MMMM yyyy", CultureInfo.InvariantCulture);

        // `active` counts every offer passed in, so the caller decides which offers are live.
        var active       = offers.Count;
        var withCodes    = offers.Count(o => (bool)o["HasCode"]!);
        // The top deal is the first non-null DiscountLabel in list order, so the caller's sort
        // order decides which label is quoted.
        var bestDeal     = offers.Select(o => (string?)o["DiscountLabel"]).FirstOrDefault(l => l != null);

        // Base title goes through SeoTitleTemplate; the month goes here.
        var title = ApplyTitleTemplate(settings, $"{name} Promo Codes & Coupons – {month}", null, null);
        // With 3 offers, 1 of them carrying a code, and a first label "20% off", this yields "Save
        // at {name} with 3 offers including 1 promo code. Top offer: 20% off. Updated {month}."
        // The singular and plural forms switch on exactly 1.
        var description = active == 0
            // Nothing claimable: promise the verification, not a deal — "save up to X"
            // on a page with no codes is the exact sloppiness we're avoiding.
            ? $"The latest {name} discount codes and deals, checked by {settings.StoreName}."
            : $"Save at {name} with {active} {(active == 1 ? "offer" : "offers")}"
              + (withCodes > 0 ? $" including {withCodes} promo {(withCodes == 1 ? "code" : "codes")}" : "")
              + (bestDeal != null ? $". Top offer: {bestDeal}" : "")
              + $". Updated {month}.";
        // The store logo wins, then the site default image; when both resolve to null, no image
        // tags are emitted.
        var image = MediaAbsolute(CommerceJson.ToText(CommerceRecords.Get(store, "Logo"))) ?? MediaAbsolute(settings.SeoDefaultImage);
        // When indexing is disabled, pages still pass "follow" so links on them are crawled.
        var robots = settings.SeoAllowIndexing ? "index, follow, max-image-preview:large" : "noindex, follow";

        // The visible data, as schema: an ItemList of the live offers and a
        // breadcrumb for the page.
        var itemList = new JsonObject
        {
            ["@context"] = "https://schema.org",
            ["@type"] = "ItemList",
            ["name"] = $"{name} coupons and deals",
            ["itemListElement"] = new JsonArray(offers.Select((o, i) =>
            {
                // Each offer's url is the store page plus a "#offer-{Id}" fragment, so every list
                // item points into the same canonical page. The seller is always the store named
                // on this page.
                var offerNode = new JsonObject
                {
                    ["@type"] = "Offer",
                    ["name"] = (string)o["Title"]!,
                    ["url"] = $"{url}#offer-{o["Id"]}",
                    ["seller"] = new JsonObject { ["@type"] = "Organization", ["name"] = name },
                };
                // Optional schema properties are added only when present, so the JSON-LD has no
                // null values. validThrough carries just the date in yyyy-MM-dd form.
                if (o["Description"] as string is { } offerDescription) offerNode["description"] = offerDescription;
                if (o["ExpiresAt"] is DateTime expires) offerNode["validThrough"] = expires.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return (JsonNode)new JsonObject
                {
                    // Schema positions are 1-based, so the enumeration index is shifted by one.
                    ["@type"] = "ListItem",
                    ["position"] = i + 1,
                    ["item"] = offerNode,
                };
            }).ToArray()),
        };
        // The breadcrumb has three fixed levels: home, the stores index, then this store at its
        // canonical url.
        var breadcrumb = new JsonObject
        {
            ["@context"] = "https://schema.org", ["@type"] = "BreadcrumbList",
            ["itemListElement"] = new JsonArray(
                new JsonObject { ["@type"] = "ListItem", ["position"] = 1, ["name"] = "Home", ["item"] = PageUrl(settings, "/") },
                new JsonObject { ["@type"] = "ListItem", ["position"] = 2, ["name"] = "Stores", ["item"] = PageUrl(settings, "/stores") },
                new JsonObject { ["@type"] = "ListItem", ["position"] = 3, ["name"] = name,     ["item"] = url }),
        };

        // `Tags` is the structured form and `Html` the pre-rendered string.
        var tags = new List<Dictionary<string, object?>>
        {
            new() { ["Tag"] = "title", ["Content"] = title },
            new() { ["Tag"] = "meta", ["Name"] = "description", ["Content"] = description },
            new() { ["Tag"] = "meta", ["Name"] = "robots", ["Content"] = robots },
            new() { ["Tag"] = "link", ["Rel"] = "canonical", ["Href"] = url },
            new() { ["Tag"] = "meta", ["Property"] = "og:type", ["Content"] = "website" },
            new() { ["Tag"] = "meta", ["Property"] = "og:title", ["Content"] = title },
            new() { ["Tag"] = "meta", ["Property"] = "og:description", ["Content"] = description },
            new() { ["Tag"] = "meta", ["Property"] = "og:url", ["Content"] = url },
            new() { ["Tag"] = "meta", ["Property"] = "og:site_name", ["Content"] = settings.StoreName },
            new() { ["Tag"] = "meta", ["Name"] = "twitter:card", ["Content"] = "summary" },
            new() { ["Tag"] = "meta", ["Name"] = "twitter:title", ["Content"] = title },
            new() { ["Tag"] = "meta", ["Name"] = "twitter:description", ["Content"] = description },
        };
        // Both og:image and twitter:image are added together so the Open Graph and Twitter cards
        // stay consistent.
        if (image != null)
        {
            tags.Add(new() { ["Tag"] = "meta", ["Property"] = "og:image", ["Content"] = image });
            tags.Add(new() { ["Tag"] = "meta", ["Name"] = "twitter:image", ["Content"] = image });
        }
        // Each JSON-LD object becomes its own script tag, itemList before breadcrumb, serialised
        // with indentation.
        foreach (var ld in new[] { itemList, breadcrumb })
            tags.Add(new() { ["Tag"] = "script", ["Type"] = "application/ld+json", ["Content"] = ld.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) });

        // JsonLd carries the same two objects, round-tripped through SerializeToElement and
        // CommerceJson.ToClr into plain values. Html is produced from the finished tags list, so
        // any tag added after this point would appear in neither Tags nor Html.
        return new Dictionary<string, object?>
        {
            ["Title"] = title,
            ["Description"] = description,
            ["Canonical"] = url,
            ["Robots"] = robots,
            ["JsonLd"] = new[] { itemList, breadcrumb }
                .Select(j => CommerceJson.ToClr(JsonSerializer.SerializeToElement(j))).ToList(),
            ["Tags"] = tags,
            ["Html"] = HeadHtml(tags),
        };
    }

    /// <summary>
    /// Returns null for null input and cuts longer text to its first `max` characters without an
    /// ellipsis: ("abcdef", 4) gives "abcd".
    /// </summary>
    private static string? Limit(string? text, int max) => text == null ? null : text.Length <= max ? text : text[..max];
}
