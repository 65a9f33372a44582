/*
 * Locates a product, overlays any preview edits, and passes the product, its variants and the site
 * urls to ResolveProductSeo for the response. A non-empty id takes precedence over a slug. A slug
 * that matches no current product is looked up in every product's redirect history, and a hit
 * returns early without loading the product. Draft fields and draft variants are applied to a copy
 * and are never saved.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
    /// <summary>
    /// Resolves a product for the storefront by id or slug, falling back to its
    /// redirect history (a moved product answers a <c>301</c> with its current
    /// slug).
    /// </summary>
    public async Task<APIResult> GetProductSeo(object? obj)
    {
        var body = CommerceJson.ToElement(obj);

        var spec =
            CommerceJson.Read<GetProductSeoModel>(
                body) ?? new GetProductSeoModel();

        var settings =
            await ReadSettings();

        // Absolute urls, built once per request.
        var site =
            WithSiteUrl(settings);

        // Stays null when the request carries neither an id nor a slug, and is then replaced by an
        // empty record further down.
        Dictionary<string, object?>? product = null;

        // Guid.Empty counts as no id, so the request falls through to the slug branch.
        if (spec.Id is
            { } id &&
            id != Guid.Empty)
        {
            product =
                await FindById(CommerceSchema.Products, id)
                ?? throw Fail(
                    ErrorCodes.Get().CommerceApp().PRODUCT_NOT_FOUND);
        }
        // The route hands the slug over raw; comparison works on the slug rule
        // so hand-encoded and machine-encoded forms meet.
        else if (CommerceJson.ToText(spec.Slug) is { } slug)
        {
            var wanted =
                CommerceRecords.Slugify(slug);

            // The query filters on Slug, and the in-memory check keeps only records whose stored
            // Slug equals the normalized value exactly.
            product =
                (await Query(
                    CommerceSchema.Products,
                    [Eq("Slug", wanted)]))
                .FirstOrDefault(p =>
                    CommerceJson.ToText(
                        CommerceRecords.Get(p, "Slug")) ==
                    wanted);

            if (product is null)
            {
                // Reads every product and parses its Seo value, matching redirect entries
                // case-insensitively. The first match wins when several products list the same old
                // slug.
                var moved =
                    (await Query(
                        CommerceSchema.Products))
                    .FirstOrDefault(p =>
                        ReadProductSeo(
                            CommerceRecords.Get(p, "Seo"))
                                .Redirects
                                .Contains(
                                    wanted,
                                    StringComparer.OrdinalIgnoreCase));

                if (moved is null)
                {
                    throw Fail(
                        ErrorCodes.Get().CommerceApp().PRODUCT_NOT_FOUND,
                        wanted);
                }

                // A moved product with no Slug produces an empty slug in the redirect.
                var current =
                    CommerceJson.ToText(
                        CommerceRecords.Get(moved, "Slug"))
                    ?? "";

                // The redirect is returned under the success code, with 301 as a field of the
                // payload.
                return SuccessCodes.Get().CommerceApp().PRODUCT_LOADED
                    .GetAPIResult(
                        new Dictionary<string, object?>
                        {
                            ["RedirectTo"] =
                                new Dictionary<string, object?>
                                {
                                    ["Slug"] = current,
                                    ["Url"] = PageUrl(site, site.SeoProductPath, current),
                                    ["Status"] = 301
                                }
                        });
            }
        }

        // The copy keeps draft edits off the queried record. A missing product becomes an empty
        // record, so a draft alone can build a preview.
        product = product is null
            ? []
            : new Dictionary<string, object?>(product);

        // The draft and its variants stand in for the stored fields, so a
        // preview renders exactly what a publish would produce.

        if (spec.Draft is not null)
        {
            foreach (var attribute in
                CommerceRecords.Coerce(
                    CommerceSchema.Products, spec.Draft))
            {
                // Json-typed fields are parsed from their coerced stored form, so drafted values
                // have the same shape as loaded ones.
                product[attribute.Key] =
                    CommerceSchema.Products.Field(attribute.Key)
                        is { Type: AttributeDataType.Json }
                    ? CommerceJson.ParseStored(attribute.Value)
                    : attribute.Value;
            }
        }

        List<Dictionary<string, object?>> variants;

        // Draft variants replace the stored variants entirely; even an empty list hides them all.
        if (spec.DraftVariants is not null)
        {
            variants =
                spec.DraftVariants
                    .Select(v => CommerceRecords
                        .Coerce(CommerceSchema.Variants, v)
                        .ToDictionary(
                            p => p.Key,
                            p => p.Value))
                    .ToList();
        }
        else if (CommerceRecords.Id(product)
            is { } productId)
        {
            // Stored variants are loaded only when the record has an id, which rules out an
            // unsaved draft-only preview.
            variants =
                await Query(
                    CommerceSchema.Variants,
                    [Eq(
                        "Product",
                        productId)]);
        }
        else
        {
            variants = [];
        }

        var code =
            SuccessCodes.Get().CommerceApp().PRODUCT_LOADED;

        return code.GetAPIResult(
            await ResolveProductSeo(
                product,
                variants,
                site));
    }
}
