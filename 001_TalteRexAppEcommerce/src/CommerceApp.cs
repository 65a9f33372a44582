/*
 * Serves read-only deal listings and one counter write, all built from a deals context loaded on
 * each call. Each handler parses an optional JSON request, gets the settings from RequireDeals,
 * takes the current UTC time once and loads the context. It then filters, sorts and shapes store
 * and offer records through the shared helpers. The same "now" value goes to every helper, so all
 * listing and expiry checks within one call agree. RevealOffer is the only handler that writes,
 * sending incremented counters back through Update.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
    // ---- GetOffers --------------------------------------------------------
    public Task<APIResult> GetOffers(object obj) => Run("GetOffers", async () =>
    {
        // Every filter is an optional JSON field; nothing is required.
        var request = CommerceJson.Read<GetOffersModel>(obj) ?? new GetOffersModel();

        var settings = await RequireDeals();
        // Taken once so that the filters, the sort and DescribeOffer all judge expiry against the
        // same instant.
        var now = DateTime.UtcNow;
        var context = await LoadDealsContext();

        // This is a deferred query: each filter below only adds a Where, and nothing runs until
        // the ToList after SortOffers.
        var offers = context.Offers.Where(o => IsListed(o, context, now, request.IncludeExpired));

        var store = CommerceJson.ToText(request.Store);
        if (store is not null)
        {
            // An unknown store, or a store without an id, becomes Guid.Empty, so the filter then
            // matches no offers instead of being skipped.
            var storeId = FindStoreIn(context, store) is { } s
                ? CommerceRecords.Id(s) ?? Guid.Empty
                : Guid.Empty;
            offers = offers.Where(o => CommerceJson.ToGuid(CommerceRecords.Get(o, "Merchant")) == storeId);
        }

        var category = CommerceJson.ToText(request.Category);
        if (category is not null)
        {
            var tree = CategoryTree(context, category);
            // Offers are kept when their category id is in the set CategoryTree returns for the
            // requested category; offers with no category are dropped.
            offers = offers.Where(o =>
                OfferCategory(o, context) is { } categoryId && tree.Contains(categoryId));
        }

        var type = CommerceJson.ToText(request.Type);
        if (type is not null)
        {
            offers = offers.Where(o =>
                string.Equals(CommerceJson.ToText(CommerceRecords.Get(o, "OfferType")), type, StringComparison.OrdinalIgnoreCase));
        }

        var search = CommerceJson.ToText(request.Search);
        if (search is not null)
        {
            // Each space-separated word must occur somewhere in the offer's text,
            // case-insensitively, in any order; "pizza 20" matches "Pizza night" with "20% off" in
            // the description. If the text holds only spaces the word list is empty, and All lets
            // every offer through.
            var words = search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            offers = offers.Where(o =>
            {
                // Words contain no spaces, so joining the fields with a space means no word can
                // match across two fields.
                var haystack = string.Join(' ',
                    CommerceJson.ToText(CommerceRecords.Get(o, "Title")) ?? "",
                    CommerceJson.ToText(CommerceRecords.Get(o, "Description")) ?? "",
                    CommerceJson.ToText(CommerceRecords.Get(o, "Tags")) ?? "",
                    StoreOf(o, context) is { } s ? CommerceJson.ToText(CommerceRecords.Get(s, "Name")) : null);
                return words.All(w => haystack.Contains(w, StringComparison.OrdinalIgnoreCase));
            });
        }

        if (request.Featured is true) offers = offers.Where(o => CommerceJson.ToBool(CommerceRecords.Get(o, "IsFeatured"), false));
        if (request.Exclusive is true) offers = offers.Where(o => CommerceJson.ToBool(CommerceRecords.Get(o, "IsExclusive"), false));
        if (request.Verified is true) offers = offers.Where(o => CommerceJson.ToBool(CommerceRecords.Get(o, "IsVerified"), false));
        // Only positive day counts apply. With days = 7 the window runs from now to now + 7 days
        // inclusive, which drops both offers already expired and offers with no expiry.
        if (request.ExpiringWithinDays is { } days && days > 0)
        {
            var limit = now.AddDays(days);
            offers = offers.Where(o => ExpiresAt(o) is { } ev && ev >= now && ev <= limit);
        }

        var ordered = SortOffers(offers, request.Sort, now).ToList();
        // A zero or negative size becomes 20, then the size is clamped to 1..100, so 500 gives
        // 100. A page below 1 becomes 1.
        var pageSize = Math.Clamp(request.PageSize <= 0 ? 20 : request.PageSize, 1, 100);
        var page = Math.Max(request.Page, 1);

        // Totals come from the full sorted list: 45 offers at size 20 give PageCount 3, and page 4
        // returns an empty list with the same totals.
        return SuccessCodes.Get().CommerceApp().RECORDS_LOADED.GetAPIResult(
            ordered.Skip((page - 1) * pageSize).Take(pageSize)
                   .Select(o => DescribeOffer(o, context, settings, now)).ToList(),
            new
            {
                Pagination = new Pagination
                {
                    Page = page,
                    PageSize = pageSize,
                    PageCount = (int)Math.Ceiling(ordered.Count / (double)pageSize),
                    Total = ordered.Count,
                },
            });
    });

    // ---- GetStores --------------------------------------------------------
    public Task<APIResult> GetStores(object obj) => Run("GetStores", async () =>
    {
        // All filters optional; nothing required.
        var request = CommerceJson.Read<GetStoresModel>(obj) ?? new GetStoresModel();

        var settings = await RequireDeals();
        var now = DateTime.UtcNow;
        var context = await LoadDealsContext();

        // A store missing IsActive counts as active, because the default is true.
        var stores = context.Stores.Values.Where(s => CommerceJson.ToBool(CommerceRecords.Get(s, "IsActive"), true));

        var category = CommerceJson.ToText(request.Category);
        if (category is not null)
        {
            var tree = CategoryTree(context, category);
            stores = stores.Where(s => CommerceJson.ToGuid(CommerceRecords.Get(s, "Category")) is { } categoryId && tree.Contains(categoryId));
        }

        if (request.Featured is true) stores = stores.Where(s => CommerceJson.ToBool(CommerceRecords.Get(s, "IsFeatured"), false));

        var search = CommerceJson.ToText(request.Search);
        // Unlike offer search, the text is matched whole, as one substring of the name only.
        if (search is not null) stores = stores.Where(s => (CommerceJson.ToText(CommerceRecords.Get(s, "Name")) ?? "").Contains(search, StringComparison.OrdinalIgnoreCase));

        var letter = CommerceJson.ToText(request.Letter);
        if (letter is not null)
        {
            stores = stores.Where(s =>
            {
                var name = CommerceJson.ToText(CommerceRecords.Get(s, "Name")) ?? "";
                if (name.Length == 0) return false;
                // "#" selects names whose first character is not a letter, such as digits or
                // symbols. Any other value compares only its first character, upper-cased
                // invariantly, so "ab" acts like "a".
                return letter == "#" ? !char.IsLetter(name[0]) : char.ToUpperInvariant(name[0]) == char.ToUpperInvariant(letter[0]);
            });
        }

        // The casts expect DescribeStore to put an int under OfferCount, a bool under IsFeatured
        // and a string under Name. Stores with no offers are hidden unless IncludeEmpty is set.
        var described = stores.Select(s => DescribeStore(s, context, settings, now))
                              .Where(s => request.IncludeEmpty || (int)s["OfferCount"] > 0);
        // Featured stores come first, then the rest by name, ignoring case.
        var ordered = described.OrderByDescending(s => (bool)s["IsFeatured"]).ThenBy(s => (string)s["Name"], StringComparer.OrdinalIgnoreCase);

        return SuccessCodes.Get().CommerceApp().RECORDS_LOADED.GetAPIResult(ordered.ToList());
    });

    // ---- GetStore ---------------------------------------------------------
    public Task<APIResult> GetStore(object obj) => Run("GetStore", async () =>
    {
        // "store" is required here — anything else has nothing to show.
        var request = CommerceJson.Read<GetStoreModel>(obj) ?? new GetStoreModel();

        var settings = await RequireDeals();
        var now = DateTime.UtcNow;
        var context = await LoadDealsContext();

        // A missing key, an unmatched key and an inactive store all produce the same
        // RECORD_NOT_FOUND, so callers cannot tell them apart.
        var described = (CommerceJson.ToText(request.Store) is { } key ? FindStoreIn(context, key) : null)
            ?? throw Fail(ErrorCodes.Get().CommerceApp().RECORD_NOT_FOUND, "Store");
        var store = described;
        if (!CommerceJson.ToBool(CommerceRecords.Get(store, "IsActive"), true)) throw Fail(ErrorCodes.Get().CommerceApp().RECORD_NOT_FOUND, "Store");
        var storeId = CommerceRecords.Id(store) ?? Guid.Empty;

        // The merchant's offers are collected once, then split below into live and recently
        // expired.
        var offers = context.Offers.Where(o => CommerceJson.ToGuid(CommerceRecords.Get(o, "Merchant")) == storeId).ToList();

        var live = SortOffers(offers.Where(o => IsListed(o, context, now, false)), "featured", now).ToList();
        // Offers that are listed when expired ones are allowed, with an expiry in the past but
        // less than 60 days ago. They are shown newest expiry first, at most 6.
        var expired = offers
            .Where(o => IsListed(o, context, now, true) && ExpiresAt(o) is { } ev && ev < now && ev > now.AddDays(-60))
            .OrderByDescending(o => ExpiresAt(o)).Take(6).ToList();

        var categoryId = CommerceJson.ToGuid(CommerceRecords.Get(store, "Category"));
        // Other active stores in the same category that have at least one offer, with the most
        // offers first, at most 6. If this store has no category the list is empty.
        var similar = context.Stores.Values
            .Where(s => CommerceRecords.Id(s) != storeId && categoryId is not null && CommerceJson.ToGuid(CommerceRecords.Get(s, "Category")) == categoryId
                        && CommerceJson.ToBool(CommerceRecords.Get(s, "IsActive"), true))
            .Select(s => DescribeStore(s, context, settings, now))
            .Where(s => (int)s["OfferCount"] > 0)
            .OrderByDescending(s => (int)s["OfferCount"]).Take(6).ToList();

        // The page summary adds Description and Website to the usual store description.
        var summary = DescribeStore(store, context, settings, now);
        summary["Description"] = CommerceJson.ToText(CommerceRecords.Get(store, "Description"));
        summary["Website"] = CommerceJson.ToText(CommerceRecords.Get(store, "Website"));

        // Described once and reused for both Offers and the Seo block.
        var liveOffers = live.Select(o => DescribeOffer(o, context, settings, now)).ToList();

        return SuccessCodes.Get().CommerceApp().RECORD_LOADED.GetAPIResult(new Dictionary<string, object?>
        {
            ["Store"] = summary,
            ["Offers"] = liveOffers,
            ["ExpiredOffers"] = expired.Select(o => DescribeOffer(o, context, settings, now)).ToList(),
            ["SimilarStores"] = similar,
            ["Seo"] = StorePageSeo(store, liveOffers, settings, now),
        });
    });

    // Held by RevealOffer from loading the counts until they are written back.
    private static readonly SemaphoreSlim RevealCountersGate = new(1, 1);

    // ---- RevealOffer ------------------------------------------------------
    public Task<APIResult> RevealOffer(object obj) => Run("RevealOffer", async () =>
    {
        var request = CommerceJson.Read<OfferIdModel>(obj) ?? new OfferIdModel();

        await RequireDeals();
        var now = DateTime.UtcNow;

        await RevealCountersGate.WaitAsync();
        try
        {
            var context = await LoadDealsContext();
            // Passing true for includeExpired lets expired offers still be revealed; the IsExpired
            // flag in the result tells the client.
            var offer = context.Offers.FirstOrDefault(o => CommerceRecords.Id(o) == request.Id && IsListed(o, context, now, true))
                ?? throw Fail(ErrorCodes.Get().CommerceApp().RECORD_NOT_FOUND, "Offer");
            // When the offer has no code this is null: Reveals is then left untouched and the result
            // carries a null Code.
            var code = CommerceJson.ToText(CommerceRecords.Get(offer, "Code"));

            // Every call counts a click; a reveal is only counted when the offer has a code.
            var changes = new Dictionary<string, object?>
            {
                ["Clicks"] = CommerceJson.ToInt(CommerceRecords.Get(offer, "Clicks"), 0) + 1,
                ["LastUsedAt"] = now,
            };
            if (code is not null) changes["Reveals"] = CommerceJson.ToInt(CommerceRecords.Get(offer, "Reveals"), 0) + 1;

            // Only the changed fields are sent, keyed by the id from the request. The new counts are
            // the values read from the loaded context plus one.
            await Update(CommerceSchema.Offers, request.Id, changes);

            return SuccessCodes.Get().CommerceApp().RECORD_LOADED.GetAPIResult(new Dictionary<string, object?>
            {
                ["Id"] = request.Id,
                ["Code"] = code,
                ["Url"] = OfferLink(offer, StoreOf(offer, context)),
                ["IsExpired"] = ExpiresAt(offer) is { } d && d < now,
            });
        }
        finally
        {
            RevealCountersGate.Release();
        }
    });
}
