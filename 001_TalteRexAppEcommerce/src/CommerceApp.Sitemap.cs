/*
 * Builds the product-data schemas a store has switched on, looks up stored schema and category
 * rows, and produces the storefront sitemap and robots.txt. FeatureSchemas turns settings into
 * schema definitions for Products columns. FindSchema, FindCategory and DescribeSchema read stored
 * rows and shape them for callers. GetSitemap reads settings once, gathers entries from the home
 * page, active categories, merchants with listed offers and indexable products, then renders them
 * as XML. GetProductSeo resolves one product and returns its slug.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.App.Ecommerce.Extensions;
using TalteRex.App.Ecommerce.Models;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
#if false // repeat: the build takes FeatureSchemas from CommerceApp.SchemaDefinitions.cs
    /// <summary>
    /// An iterator, so settings are read only when the result is enumerated; definitions come in
    /// the fixed order Fitment, Nutrition, Addons, SizeChart, and a feature not reported by
    /// settings.Has yields nothing.
    /// </summary>
    private static IEnumerable<SchemaDefinition> FeatureSchemas(StoreSettings settings)
    {
        // Every definition targets the Products entity, and each column name matches the one its
        // description names, such as Products.Fitment.
        var products = CommerceSchema.Products.Key;

        // A fitment entry needs only Make and Model; year range, engine and trim are optional.
        if (settings.Has("Fitment")) yield return new SchemaDefinition("ProductFitment", products, "Fitment", null,
            "One vehicle a part fits. Products.Fitment is an array of these.", CommerceSchemaText.Root("ProductFitment", null,
                new JsonObject
                {
                    ["Make"] = CommerceSchemaText.Type("string", "Make"),
                    ["Model"] = CommerceSchemaText.Type("string", "Model"),
                    ["YearFrom"] = CommerceSchemaText.Type("integer", "First model year"),
                    ["YearTo"] = CommerceSchemaText.Type("integer", "Last model year"),
                    ["Engine"] = CommerceSchemaText.Type("string", "Engine"),
                    ["Trim"] = CommerceSchemaText.Type("string", "Trim"),
                }, ["Make", "Model"]));

        if (settings.Has("Nutrition"))
        {
            JsonObject properties = new() { ["ServingSize"] = CommerceSchemaText.Type("string", "Serving size") };
            // Each nutrient becomes a number property; its title comes from the tuple and its unit
            // is added as an x-unit key, so Sodium carries mg and Calories carries kcal.
            foreach ((var name, var title, var unit) in new[]
            {
                ("Calories", "Calories", "kcal"), ("Protein", "Protein", "g"), ("Carbohydrates", "Carbohydrates", "g"),
                ("Sugar", "Sugar", "g"), ("Fat", "Fat", "g"), ("SaturatedFat", "Saturated fat", "g"),
                ("Fiber", "Fiber", "g"), ("Sodium", "Sodium", "mg"),
            })
            {
                var unitNode = CommerceSchemaText.Type("number", title);
                unitNode["x-unit"] = unit;
                properties[name] = unitNode;
            }

            yield return new SchemaDefinition("ProductNutrition", products, "Nutrition", null,
                "Nutrition facts per serving.", CommerceSchemaText.Root("ProductNutrition", null, properties));
        }

        // A group must have a Name and Choices, and each choice must have both a Name and a Price.
        if (settings.Has("Addons")) yield return new SchemaDefinition("ProductAddonGroup", products, "Addons", null,
            "A group of paid add-ons (e.g. Extra toppings). Products.Addons is an array of these.", CommerceSchemaText.Root("ProductAddonGroup", null,
                new JsonObject
                {
                    ["Name"] = CommerceSchemaText.Type("string", "Group name"),
                    ["Required"] = CommerceSchemaText.Type("boolean", "Shopper must choose"),
                    ["Multiple"] = CommerceSchemaText.Type("boolean", "Shopper may choose several"),
                    ["Choices"] = CommerceSchemaText.Array(CommerceSchemaText.Object(new JsonObject
                    {
                        ["Name"] = CommerceSchemaText.Type("string", "Choice"),
                        ["Price"] = CommerceSchemaText.Type("number", "Extra price"),
                    }, ["Name", "Price"]), "Choices"),
                }, ["Name", "Choices"]));

        // Rows is an array of string arrays, one inner array of cells per size, read against the
        // Columns headings.
        if (settings.Has("SizeChart")) yield return new SchemaDefinition("ProductSizeChart", products, "SizeChart", null,
            "Size chart: column headings and one row of cells per size.", CommerceSchemaText.Root("ProductSizeChart", null,
                new JsonObject
                {
                    ["Unit"] = CommerceSchemaText.Type("string", "Measurement unit"),
                    ["Columns"] = CommerceSchemaText.Array(CommerceSchemaText.Type("string"), "Column headings"),
                    ["Rows"] = CommerceSchemaText.Array(CommerceSchemaText.Array(CommerceSchemaText.Type("string")), "Rows of cells"),
                }, ["Columns", "Rows"]));
    }
#endif

    /// <summary>
    /// The query narrows rows by Name; an exact text match on the stored Name wins, otherwise
    /// SameValue gives a looser comparison, and if neither matches FirstOrDefault yields null.
    /// </summary>
    private async Task<Dictionary<string, object>> FindSchema(string name)
    {
        var rows = await Query(CommerceSchema.Schemas, [Eq("Name", name)]);
        return rows.FirstOrDefault(r => CommerceJson.ToText(CommerceRecords.Get(r, "Name")) == name)
            ?? rows.FirstOrDefault(r => SameValue(CommerceRecords.Get(r, "Name"), name));
    }

    /// <summary>
    /// A value that parses as a Guid is looked up by id only; anything else is treated as a slug.
    /// </summary>
    private async Task<Dictionary<string, object>?> FindCategory(string idOrSlug)
    {
        if (Guid.TryParse(idOrSlug, out Guid id)) return await FindById(CommerceSchema.Categories, id);

        // The input is slugified first, so "Car Parts" is searched as its slug form, and the
        // returned row must hold exactly that slug text.
        var slug = CommerceRecords.Slugify(idOrSlug);
        var rows = await Query(CommerceSchema.Categories, [Eq("Slug", slug)]);
        return rows.FirstOrDefault(c => CommerceJson.ToText(CommerceRecords.Get(c, "Slug")) == slug);
    }

    /// <summary>
    /// Metadata fields are always included; the schema body is added only when includeSchema is
    /// true, keeping listings light.
    /// </summary>
    private static Dictionary<string, object?> DescribeSchema(Dictionary<string, object> row, bool includeSchema)
    {
        var data = new Dictionary<string, object?>
        {
            ["Name"] = CommerceJson.ToText(CommerceRecords.Get(row, "Name")),
            ["Entity"] = CommerceJson.ToText(CommerceRecords.Get(row, "Entity")),
            ["Column"] = CommerceJson.ToText(CommerceRecords.Get(row, "Column")),
            ["Category"] = CommerceJson.ToGuid(CommerceRecords.Get(row, "Category")),
            ["Version"] = CommerceJson.ToInt(CommerceRecords.Get(row, "Version")),
            ["Source"] = CommerceJson.ToText(CommerceRecords.Get(row, "Source")),
            ["Description"] = CommerceJson.ToText(CommerceRecords.Get(row, "Description")),
        };

        if (includeSchema)
        {
            data["Schema"] = CommerceJson.ToText(CommerceRecords.Get(row, "Schema"));
            // The stored JsonSchema is turned into a JSON node, put into order by
            // CommerceSchemaText.Ordered, then converted back to plain CLR values for the result.
            var stored = JsonSerializer.SerializeToNode(CommerceRecords.Get(row, "JsonSchema"), CommerceJson.Options);
            data["JsonSchema"] = CommerceJson.ToClr(JsonSerializer.SerializeToElement(CommerceSchemaText.Ordered(stored)));
        }

        return data;
    }

    /// <summary>
    /// Builds the storefront's sitemap from the live catalog and the merchant's SEO settings.
    /// Products publish through their own merchant-authored Seo.Robots / Seo.Sitemap overrides,
    /// categories and stores follow the storewide defaults.
    /// </summary>
    public Task<APIResult> GetSitemap(object obj) => Run(nameof(GetSitemap), async () =>
    {
        // Site URL is applied to settings before any URL is built, because PageUrl and AbsoluteUrl
        // both take these settings.
        StoreSettings settings = WithSiteUrl(await ReadSettings());
        XNamespace ns = "http://www.sitemaps.org/schemas/sitemap/0.9";
        XNamespace image = "http://www.google.com/schemas/sitemap-image/1.1";
        List<Dictionary<string, object?>> entries = [];

        // With indexing off, no entries are gathered: the urlset is empty, Count is 0, and
        // robots.txt disallows everything.
        if (settings.SeoAllowIndexing)
        {
            // The home page gets the top priority 1.0 and no last-modified date.
            entries.Add(SitemapEntry(PageUrl(settings, "/"), null, 1.0m, "daily", []));

            foreach (Dictionary<string, object> category in await Query(CommerceSchema.Categories, [Eq("IsActive", true)]))
            {
                var slug = CommerceJson.ToText(CommerceRecords.Get(category, "Slug"));
                // A category without a slug has no page URL, so it is left out.
                if (slug is null) continue;
                var logo = MediaAbsolute(CommerceJson.ToText(CommerceRecords.Get(category, "Image")));
                entries.Add(SitemapEntry(PageUrl(settings, settings.SeoCategoryPath, slug), LastModified(category),
                    0.6m, "weekly", logo is null ? new List<string>() : [logo]));
            }

            // Read once and reused for every merchant - a sitemap builder is allowed a few queries,
            // a per-merchant one would not be crawled to completion.
            if (settings.Has("Deals"))
            {
                DealsContext deals = await LoadDealsContext();
                // One timestamp is taken so every offer is judged against the same instant.
                DateTime now = DateTime.UtcNow;
                foreach (Dictionary<string, object> merchant in deals.Stores.Values.Where(s =>
                             CommerceJson.ToBool(CommerceRecords.Get(s, "IsActive"), true)))
                {
                    // A merchant without an id is compared as Guid.Empty.
                    Guid storeId = CommerceRecords.Id(merchant) ?? Guid.Empty;
                    var offers = deals.Offers.Where(o => CommerceJson.ToGuid(CommerceRecords.Get(o, "Merchant")) == storeId
                        && IsListed(o, deals, now, false)).ToList();
                    // Merchants are listed only when at least one of their offers is currently
                    // listed.
                    if (offers.Count == 0) continue;

                    var slug = CommerceJson.ToText(CommerceRecords.Get(merchant, "Slug"));
                    if (slug is null) continue;
                    // The date is the latest among the merchant's offers and the merchant itself;
                    // Max over nullable dates skips nulls and is null only when all are null.
                    DateTime? updated = offers.Select(LastModified).Append(LastModified(merchant)).Max();
                    var logo = MediaAbsolute(CommerceJson.ToText(CommerceRecords.Get(merchant, "Logo")));
                    entries.Add(SitemapEntry(PageUrl(settings, settings.SeoStorePath, slug), updated, 0.8m, "daily",
                        logo is null ? new List<string>() : [logo]));
                }
            }

            foreach (Dictionary<string, object> product in await Query(CommerceSchema.Products, [Eq("Status", "Active")]))
            {
                ProductSeo seo = ReadProductSeo(CommerceRecords.Get(product, "Seo"));
                var slug = CommerceJson.ToText(CommerceRecords.Get(product, "Slug"));
                // Products are skipped without a slug, when their Seo marks them noindex, or when
                // they are excluded from the sitemap.
                if (slug is null || !seo.Robots.Index || !seo.Sitemap.Include) continue;

                var location = PageUrl(settings, settings.SeoProductPath, slug);
                var canonical = CommerceJson.ToText(seo.CanonicalUrl);
                // A canonical URL pointing elsewhere, compared case-insensitively after making it
                // absolute, means this page is not the one to list.
                if (canonical is not null && !string.Equals(AbsoluteUrl(settings, canonical), location, StringComparison.OrdinalIgnoreCase)) continue;

                // MediaAbsolute can yield null, and OfType<string> drops those entries.
                List<string> images = ProductImages(product).Select(MediaAbsolute).OfType<string>().ToList();
                // The merchant-set priority is clamped to 0 to 1, so 1.5 becomes 1.0 and -0.2
                // becomes 0.
                entries.Add(SitemapEntry(location, LastModified(product), Math.Clamp(seo.Sitemap.Priority, 0m, 1m),
                    seo.Sitemap.ChangeFrequency, images));
            }
        }

        // The image prefix is declared on the root so every image:image child serialises with it.
        XElement xml = new(ns + "urlset", new XAttribute(XNamespace.Xmlns + "image", image));
        foreach (Dictionary<string, object?> entry in entries)
        {
            XElement url = new(ns + "url", new XElement(ns + "loc", entry["Url"]));
            // Only the UTC date part is written, for example 2024-03-05T23:30-02:00 becomes
            // 2024-03-06.
            if (entry["LastModified"] is DateTime updated) url.Add(new XElement(ns + "lastmod", updated.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            url.Add(new XElement(ns + "changefreq", entry["ChangeFrequency"]));
            // Priority is printed with one decimal in invariant culture, so 0.64 becomes 0.6.
            url.Add(new XElement(ns + "priority", ((decimal)entry["Priority"]!).ToString("0.0", CultureInfo.InvariantCulture)));
            foreach (var imageUrl in (List<string>)entry["Images"]!)
                url.Add(new XElement(image + "image", new XElement(image + "loc", imageUrl)));
            xml.Add(url);
        }

        // Adding the declaration and the element to a string renders each as text, giving the XML
        // header, a newline, then the urlset.
        var sitemap = new XDeclaration("1.0", "UTF-8", null) + "\n" + xml;
        var sitemapUrl = PageUrl(settings, "/sitemap.xml");
        // Disallow at the store level, not only what the noindex meta tag asks for - a crawler that
        // already fetched a page is free to keep it in its index without ever seeing that tag.
        var robots = settings.SeoAllowIndexing
            ? $"User-agent: *\nAllow: /\nDisallow: /cart\nDisallow: /checkout\nDisallow: /account\n\nSitemap: {sitemapUrl}\n"
            : "User-agent: *\nDisallow: /\n";

        // The result carries both the rendered XML and robots.txt plus the raw entries, so callers
        // can serve either file or inspect the URLs.
        return CommerceAppSuccessCodeExtension.CommerceApp(SuccessCodes.Get()).RECORDS_LOADED.GetAPIResult(new Dictionary<string, object>
        {
            ["Xml"] = sitemap,
            ["RobotsTxt"] = robots,
            ["Count"] = entries.Count,
            ["Urls"] = entries,
        });
    });

#if false // repeat: the build takes GetProductSeo from CommerceApp.ProductSeo.cs
    public Task<APIResult> GetProductSeo(object? obj) => Run(nameof(GetProductSeo), async () =>
    {
        // The product key comes from nameParam and is matched against the query results by
        // LoadRecord.
        string id = nameParam(obj);

        // The query looks the product up by the id, then LoadRecord picks the record for it.
        var products = await Query(CommerceSchema.Products, [Eq("Id", id)]);
        var product =  LoadRecord(products,id);
      
        // A missing product ends the call with NotFoundException instead of an empty result.
        if (product == null)
            throw new NotFoundException($"Product not found.");

        Dictionary<string,dynamic> data = [];
        // Only the slug is returned, under the lowercase key slug.
        data["slug"] = product.Slug;
        return CommerceAppSuccessCodeExtension.CommerceApp(SuccessCodes.Get()).LOAD.GetAPIResult(data);
    });
#endif
}
