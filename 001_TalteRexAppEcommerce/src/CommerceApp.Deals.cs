using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Models;

namespace TalteRex.App.Ecommerce
{
  public partial class CommerceApp
  {

    // Deal writes and the deal database's lookups. RequireDeals checks that the
    // store has deals switched on before any of them runs.

    // One vote per person per deal, recorded in the browser, so the
    // voter sends the deal they vote for. The running totals are counted
    // here.
    public Task<APIResult> VoteOffer(object obj)
    {
      return this.Run("VoteOffer", async () =>
      {
        VoteOfferModel request = CommerceJson.Read<VoteOfferModel>(obj) ?? new VoteOfferModel();
        await this.RequireDeals();

        DealsContext context = await this.LoadDealsContext();
        Dictionary<string, object?> offer = context.Offers.FirstOrDefault(o =>
                    CommerceRecords.Id(o) == request.Id && CommerceApp.IsListed(o, context, DateTime.UtcNow, includeExpired: true))
                    ?? throw Fail(ErrorCodes.Get().CommerceApp().RECORD_NOT_FOUND, "Offer");

        string field = request.Worked ? "VotesUp" : "VotesDown";
        int up = CommerceJson.ToInt(CommerceRecords.Get(offer, "VotesUp"), 0) + (request.Worked ? 1 : 0);
        int down = CommerceJson.ToInt(CommerceRecords.Get(offer, "VotesDown"), 0) + (request.Worked ? 0 : 1);

        Dictionary<string, object?> values = new Dictionary<string, object?>
        {
          [field] = request.Worked ? up : down
        };

        // `LastUsedAt` is also the freshness field, so a used-successfully vote keeps an
        // offer from being counted as having died.
        if (request.Worked)
          values["LastUsedAt"] = DateTime.UtcNow;

        await this.Update(CommerceSchema.Offers, request.Id, values);

        return SuccessCodes.Get().CommerceApp().RECORD_SAVED.GetAPIResult(new Dictionary<string, object?>
        {
          ["Id"] = request.Id,
          ["VotesUp"] = up,
          ["VotesDown"] = down,
          // The vote bar's share, counted here rather than worked out
          // wherever it is shown.
          ["SuccessRate"] = CommerceApp.SuccessRate(up, down)
        });
      });
    }

    // A visitor's submission is saved as Pending, so it stays off the site
    // until it is approved.
    public Task<APIResult> SubmitOffer(object obj)
    {
      return this.Run("SubmitOffer", async () =>
      {
        SubmitOfferModel request = CommerceJson.Read<SubmitOfferModel>(obj) ?? new SubmitOfferModel();
        await this.RequireDeals();

        DealsContext context = await this.LoadDealsContext();

        string? storeRef = CommerceJson.ToText(request.Store);
        Dictionary<string, object?>? store = storeRef != null ? CommerceApp.FindStoreIn(context, storeRef) : null;
        if (store == null)
          throw Fail(ErrorCodes.Get().CommerceApp().REQUIRED_FIELD_MISSING, "Store");

        string title = CommerceApp.Limit(CommerceJson.ToText(request.Title), 150)
                    ?? throw Fail(ErrorCodes.Get().CommerceApp().REQUIRED_FIELD_MISSING, "Title");

        // Codes are kept upper-case without spaces, addresses lower-case.
        string? code = CommerceApp.Limit(CommerceJson.ToText(request.Code)?.Replace(" ", "").ToUpperInvariant(), CommerceApp.MaxCartLines);
        string? email = CommerceApp.Limit(CommerceJson.ToText(request.Email)?.ToLowerInvariant(), 200);
        if (email != null && !CommerceApp.EmailPattern.IsMatch(email))
          throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, "Email");

        // Only a real link is clickable. A malformed one would become a
        // dead "Go to the shop" button on the site, which reads as broken
        // rather than just missing.
        string? url = CommerceJson.ToText(request.Url);
        if (url != null && (!Uri.TryCreate(url, UriKind.Absolute, out Uri? link) || (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps)))
          throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, "Url");

        string storeName = CommerceJson.ToText(CommerceRecords.Get(store, "Name")) ?? "";
        Dictionary<string, object?> values = new Dictionary<string, object?>
        {
          ["Merchant"] = CommerceRecords.Id(store),
          ["Title"] = title,
          ["Slug"] = await this.UniqueSlug(CommerceSchema.Offers, CommerceRecords.Slugify(storeName + " " + title)),
          ["OfferType"] = code != null ? "Code" : "Deal",
          ["Code"] = code,
          ["Description"] = CommerceApp.Limit(CommerceJson.ToText(request.Description), 1000),
          ["Url"] = url,
          ["ExpiresAt"] = request.ExpiresAt.HasValue ? DateTime.SpecifyKind(request.ExpiresAt.Value, DateTimeKind.Utc) : null,
          ["Status"] = "Pending",
          ["SubmittedBy"] = email ?? "visitor",
          ["IsActive"] = true,
          ["IsVerified"] = false,
          ["Reveals"] = 0,
          ["Clicks"] = 0,
          ["VotesUp"] = 0,
          ["VotesDown"] = 0
        };

        Guid id = await this.Insert(CommerceSchema.Offers, values);
        return SuccessCodes.Get().CommerceApp().RECORD_SAVED.GetAPIResult(new Dictionary<string, object?>
        {
          ["Id"] = id,
          ["Status"] = "Pending"
        });
      });
    }

    // One alert per address, store and category; asking again just turns it
    // back on.
    public Task<APIResult> Subscribe(object obj)
    {
      return this.Run("Subscribe", async () =>
      {
        SubscribeModel request = CommerceJson.Read<SubscribeModel>(obj) ?? new SubscribeModel();
        await this.RequireDeals();

        string email = CommerceApp.Limit(CommerceJson.ToText(request.Email)?.ToLowerInvariant(), 200)
                    ?? throw Fail(ErrorCodes.Get().CommerceApp().REQUIRED_FIELD_MISSING, "Email");
        if (!CommerceApp.EmailPattern.IsMatch(email))
          throw Fail(ErrorCodes.Get().CommerceApp().DATA_NOT_VALID, "Email");

        DealsContext context = await this.LoadDealsContext();

        string? storeRef = CommerceJson.ToText(request.Store);
        Guid? storeId = storeRef != null ? CommerceRecords.Id(CommerceApp.FindStoreIn(context, storeRef) ?? throw Fail(ErrorCodes.Get().CommerceApp().RECORD_NOT_FOUND, "Store")) : null;
        string? categoryRef = CommerceJson.ToText(request.Category);
        Guid? categoryId = categoryRef != null ? (CommerceApp.FindCategoryIn(context, categoryRef) ?? throw Fail(ErrorCodes.Get().CommerceApp().RECORD_NOT_FOUND, "Category")) : null;

        Dictionary<string, object?>? row = (await this.Query(CommerceSchema.Subscribers, new List<DatabaseQuerySearchItem>
        {
          CommerceApp.Eq("Email", email)
        })).FirstOrDefault(r => CommerceApp.SameValue(CommerceRecords.Get(r, "Email"), email)
                            && CommerceJson.ToGuid(CommerceRecords.Get(r, "Merchant")) == storeId
                            && CommerceJson.ToGuid(CommerceRecords.Get(r, "Category")) == categoryId);

        if (row != null)
        {
          if (!CommerceJson.ToBool(CommerceRecords.Get(row, "IsActive"), true))
            await this.Update(CommerceSchema.Subscribers, CommerceRecords.Id(row) ?? Guid.Empty, new Dictionary<string, object?> { ["IsActive"] = true });
        }
        else
        {
          await this.Insert(CommerceSchema.Subscribers, new Dictionary<string, object?>
          {
            ["Email"] = email,
            ["Merchant"] = storeId,
            ["Category"] = categoryId,
            ["IsActive"] = true,
            ["Source"] = "site"
          });
        }

        return SuccessCodes.Get().CommerceApp().RECORD_SAVED.GetAPIResult(new Dictionary<string, object?> { ["Subscribed"] = true });
      });
    }

    // The deal database's rows in one load, stores and categories keyed by
    // their id, so a listing looks up an offer's store rather than scanning
    // for it.
    private async Task<DealsContext> LoadDealsContext()
    {
      List<Dictionary<string, object?>> offers = await this.Query(CommerceSchema.Offers);
      Dictionary<Guid, Dictionary<string, object?>> stores = (await this.Query(CommerceSchema.Brands))
                .Where(s => CommerceRecords.Id(s).HasValue)
                .ToDictionary(s => CommerceRecords.Id(s)!.Value);
      Dictionary<Guid, Dictionary<string, object?>> categories = (await this.Query(CommerceSchema.Categories))
                .Where(c => CommerceRecords.Id(c).HasValue)
                .ToDictionary(c => CommerceRecords.Id(c)!.Value);
      return new DealsContext(offers, stores, categories);
    }

    // Deal methods need the Deals capability switched on in the store's settings.
    private async Task<StoreSettings> RequireDeals()
    {
      StoreSettings settings = await this.ReadSettings();
      if (!settings.Has("Deals"))
        throw Fail(ErrorCodes.Get().CommerceApp().DEALS_DISABLED, "");
      return this.WithSiteUrl(settings);
    }


    private static bool IsListed(
        Dictionary<string, object?> offer,
        DealsContext context,
        DateTime now,
        bool includeExpired = false)
    {
      if (CommerceJson.ToText(CommerceRecords.Get(offer, "Status")) != "Approved"
          || !CommerceJson.ToBool(CommerceRecords.Get(offer, "IsActive"), true))
        return false;

      // An offer with a start date is withheld until then.
      if (CommerceRecords.Get(offer, "StartsAt") is DateTime startsAt && startsAt > now)
        return false;

      // Expired offers are left out unless the caller asks for them.
      if (!includeExpired)
      {
        DateTime? expiresAt = CommerceApp.ExpiresAt(offer);
        if (expiresAt.HasValue && expiresAt.Value < now)
          return false;
      }

      // An offer whose store is switched off is hidden with the store.
      Dictionary<string, object?>? store = CommerceApp.StoreOf(offer, context);
      return store != null && CommerceJson.ToBool(CommerceRecords.Get(store, "IsActive"), true);
    }


    private static DateTime? ExpiresAt(Dictionary<string, object?> offer)
    {
      return CommerceRecords.Get(offer, "ExpiresAt") as DateTime?;
    }


    private static Dictionary<string, object?>? StoreOf(Dictionary<string, object?> offer, DealsContext context)
    {
      Guid? storeId = CommerceJson.ToGuid(CommerceRecords.Get(offer, "Merchant"));
      return storeId.HasValue && context.Stores.TryGetValue(storeId.Value, out Dictionary<string, object?>? store)
             ? store : null;
    }

    // What an offer is about: its own category if it has one, otherwise the
    // store's main one.
    private static Guid? OfferCategory(Dictionary<string, object?> offer, DealsContext context)
    {
      Guid? categoryId = CommerceJson.ToGuid(CommerceRecords.Get(offer, "Category"));
      if (categoryId.HasValue)
        return categoryId;

      Dictionary<string, object?>? store = CommerceApp.StoreOf(offer, context);
      return store != null ? CommerceJson.ToGuid(CommerceRecords.Get(store, "Category")) : null;
    }

    // A store by its id or by its slug.
    private static Dictionary<string, object?>? FindStoreIn(DealsContext context, string idOrSlug)
    {
      if (Guid.TryParse(idOrSlug, out Guid id))
        return context.Stores.GetValueOrDefault(id);

      string slug = CommerceRecords.Slugify(idOrSlug);
      return context.Stores.Values.FirstOrDefault(s => CommerceJson.ToText(CommerceRecords.Get(s, "Slug")) == slug);
    }

    // A category's id, from its id or its slug; null when there is none.
    private static Guid? FindCategoryIn(DealsContext context, string idOrSlug)
    {
      if (Guid.TryParse(idOrSlug, out Guid id))
        return context.Categories.ContainsKey(id) ? id : null;

      string slug = CommerceRecords.Slugify(idOrSlug);
      return context.Categories.Values
                .Where(c => CommerceJson.ToText(CommerceRecords.Get(c, "Slug")) == slug)
                .Select(c => CommerceRecords.Id(c))
                .FirstOrDefault();
    }

    // Reaches down, so a page that comes into a category finds the stores and
    // deals filed under its children as well, without them all being filed twice.
    private static HashSet<Guid> CategoryTree(DealsContext context, string idOrSlug)
    {
      HashSet<Guid> tree = new HashSet<Guid>();
      Guid? rootId = CommerceApp.FindCategoryIn(context, idOrSlug);
      if (!rootId.HasValue)
        return tree;

      tree.Add(rootId.Value);
      bool grew = true;
      while (grew)
      {
        List<Guid> children = context.Categories
                  .Where(c => CommerceJson.ToGuid(CommerceRecords.Get(c.Value, "Parent")) is Guid parent
                              && tree.Contains(parent)
                              && !tree.Contains(c.Key))
                  .Select(c => c.Key)
                  .ToList();
        grew = children.Count > 0;
        tree.UnionWith(children);
      }
      return tree;
    }

    // The worked share of the votes as a whole percent, or null before the
    // first vote.
    private static int? SuccessRate(int up, int down)
    {
      return up + down == 0 ? null : (int)Math.Round(100d * up / (up + down));
    }

    // The listing orders a visitor can pick; anything else is the featured order.
    private static IEnumerable<Dictionary<string, object?>> SortOffers(IEnumerable<Dictionary<string, object?>> offers, string? sort, DateTime now)
    {
      switch ((sort ?? "featured").ToLowerInvariant())
      {
        case "popular":
          return offers.OrderByDescending(CommerceApp.Popularity)
                       .ThenByDescending(CommerceApp.Freshness);
        case "newest":
          return offers.OrderByDescending(CommerceApp.Freshness);
        case "expiring":
          return offers.OrderBy(o => CommerceApp.ExpiresAt(o) ?? DateTime.MaxValue)
                       .ThenByDescending(CommerceApp.Popularity);
        case "discount":
          return offers.OrderByDescending(o => CommerceJson.ToText(CommerceRecords.Get(o, "DiscountType")) == "Percentage"
                                                 ? CommerceJson.ToDecimal(CommerceRecords.Get(o, "DiscountValue"), 0m)
                                                 : 0m)
                       .ThenByDescending(o => CommerceJson.ToDecimal(CommerceRecords.Get(o, "DiscountValue"), 0m));
        default:
          return offers.OrderByDescending(o => CommerceJson.ToBool(CommerceRecords.Get(o, "IsFeatured"), false))
                       .ThenByDescending(o => CommerceJson.ToBool(CommerceRecords.Get(o, "IsExclusive"), false))
                       .ThenByDescending(o => CommerceJson.ToBool(CommerceRecords.Get(o, "IsVerified"), false))
                       .ThenBy(o => CommerceJson.ToInt(CommerceRecords.Get(o, "SortOrder"), 0))
                       .ThenByDescending(CommerceApp.Popularity);
      }
    }

    // How much a deal is used: its reveals and clicks, plus the votes that it worked, less those
    // that it did not.
    private static int Popularity(Dictionary<string, object?> offer)
    {
      return CommerceJson.ToInt(CommerceRecords.Get(offer, "Reveals"), 0)
             + CommerceJson.ToInt(CommerceRecords.Get(offer, "Clicks"), 0)
             + CommerceJson.ToInt(CommerceRecords.Get(offer, "VotesUp"), 0)
             - CommerceJson.ToInt(CommerceRecords.Get(offer, "VotesDown"), 0);
    }

    // When a deal was last seen working: its last use, else its last change.
    private static DateTime Freshness(Dictionary<string, object?> offer)
    {
      return CommerceRecords.Get(offer, "LastUsedAt") as DateTime? ?? CommerceApp.LastModified(offer) ?? DateTime.MinValue;
    }

    // Where a deal's button goes: its own link, else the store's affiliate
    // link, else the store's website.
    private static string? OfferLink(Dictionary<string, object?> offer, Dictionary<string, object?>? store)
    {
      return CommerceJson.ToText(CommerceRecords.Get(offer, "Url"))
             ?? (store != null
                 ? CommerceJson.ToText(CommerceRecords.Get(store, "AffiliateUrl")) ?? CommerceJson.ToText(CommerceRecords.Get(store, "Website"))
                 : null);
    }
  }
}
