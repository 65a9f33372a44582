/*
 * Builds the two schema.org JSON-LD objects for a product page: a Product node and a
 * BreadcrumbList. Both methods are static and take values the caller has already resolved.
 * ProductJsonLd reads raw product, variant and review dictionaries through CommerceRecords.Get and
 * converts the values with CommerceJson helpers, while Offer and Availability shape each offer.
 * The same category trail feeds the product's category text and the breadcrumb items, so both
 * follow the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Ecommerce
{
	public partial class CommerceApp : TalteRexAppBase, ICommerceApp
	{
		// --- Structured data (JSON-LD) -------------------------------------

		private static JsonObject ProductJsonLd(Dictionary<string, object> product, ProductSeo seo, StoreSettings settings,
			string name, string description, string url, List<string> images, string sku, string gtin, string mpn, string brandName,
			List<Dictionary<string, object>> trail, List<Dictionary<string, object>> variants, string availability, decimal lowPrice, decimal highPrice, string currency,
			decimal rating, int reviewCount, List<Dictionary<string, object>> reviews, Dictionary<string, (string Name, string UnitText, bool Facet)> attributes)
		{
			// The @id is the page url plus "#product", which gives the node an identifier that
			// depends only on the page address.
			JsonObject data = new JsonObject
			{
				["@context"] = "https://schema.org", ["@type"] = "Product", ["@id"] = url + "#product",
				["name"] = name, ["description"] = description, ["url"] = url
			};
			if (images.Count > 0)
				data["image"] = new JsonArray(images.Select(i => (JsonNode)i).ToArray());
			if (sku != null) data["sku"] = sku;
			if (mpn != null) data["mpn"] = mpn;
			if (gtin != null)
			{
				// Separators are stripped, so "0-12345-67890-5" becomes "012345678905" (12 digits)
				// and is published. When fewer than 8 digits remain, as with "AB12", the original
				// string is kept unchanged.
				string digits = Regex.Replace(gtin, "[^0-9]", "");
				data["gtin"] = digits.Length >= 8 ? digits : (JsonNode)gtin;
			}
			if (brandName != null) data["brand"] = new JsonObject { ["@type"] = "Brand", ["name"] = brandName };
			// Only the category names are joined here, not Home, so a trail of Clothing then
			// Shirts gives "Clothing > Shirts".
			if (trail.Count > 0) data["category"] = string.Join(" > ", trail.Select(c => CommerceJson.ToText(CommerceRecords.Get(c, "Name"))));
			string[] conditions = { "NewCondition", "UsedCondition", "RefurbishedCondition", "DamagedCondition" };
			// Any condition outside these four values, including null, falls back to NewCondition.
			string condition = conditions.Contains(seo.StructuredData.Condition) ? seo.StructuredData.Condition : "NewCondition";
			data["itemCondition"] = "https://schema.org/" + condition;
			decimal weight = CommerceJson.ToDecimal(CommerceRecords.Get(product, "Weight"));
			// Weight is published only when it is positive. Units g, lb and oz map to their codes,
			// and any other setting, including null, is treated as kilograms.
			if (weight > 0) data["weight"] = new JsonObject
			{
				["@type"] = "QuantitativeValue", ["value"] = weight,
				["unitCode"] = settings.WeightUnit switch { "g" => "GRM", "lb" => "LBR", "oz" => "ONZ", _ => "KGM" }
			};
			if (CommerceRecords.Get(product, "Specifications") is Dictionary<string, object> specs)
			{
				JsonArray properties = new JsonArray();
				foreach (KeyValuePair<string, object> property in specs)
				{
					// A specification is published only when its value is non-null and its key is
					// in attributes with Facet set to true.
					if (property.Value == null || !attributes.TryGetValue(property.Key, out (string Name, string UnitText, bool Facet) attr) || !attr.Facet) continue;
					// Lists are joined, so ["Red","Blue"] gives "Red, Blue", and booleans become
					// Yes or No. An empty list yields an empty string, which the next check drops.
					string value = property.Value is List<object> options ? string.Join(", ", options) : (property.Value is bool flag ? (flag ? "Yes" : "No") : (property.Value.ToString() ?? ""));
					if (value.Length == 0) continue;
					JsonObject entry = new JsonObject { ["@type"] = "PropertyValue", ["name"] = attr.Name, ["value"] = value };
					if (attr.UnitText != null) entry["unitText"] = attr.UnitText;
					properties.Add(entry);
				}
				if (properties.Count > 0) data["additionalProperty"] = properties;
			}
			// Seller identity + published-price validity.
			JsonObject seller = new JsonObject { ["@type"] = "Organization", ["name"] = settings.StoreName };
			// Without an explicit date, prices are valid for one year from now in UTC. The
			// invariant culture keeps the yyyy-MM-dd text independent of the server locale.
			string priceValidUntil = (seo.StructuredData.PriceValidUntil ?? DateTime.UtcNow.AddYears(1)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			// With no variants, a single Offer uses lowPrice as its price and the product sku.
			if (variants.Count > 0)
			{
				bool track = CommerceJson.ToBool(CommerceRecords.Get(product, "TrackInventory"));
				bool backorder = CommerceJson.ToBool(CommerceRecords.Get(product, "AllowBackorder"));
				JsonArray offers = new JsonArray();
				foreach (Dictionary<string, object> v in variants)
				{
					// A variant without an id falls back to the bare page url. A variant without
					// its own Price inherits the product Price, and its availability comes from
					// its own Stock.
					string variantId = CommerceRecords.Id(v)?.ToString();
					offers.Add(Offer(variantId == null ? url : url + "?variant=" + variantId,
						CommerceJson.ToDecimal(CommerceRecords.Get(v, "Price") ?? CommerceRecords.Get(product, "Price")),
						Availability(track, CommerceJson.ToInt(CommerceRecords.Get(v, "Stock")), backorder),
						CommerceJson.ToText(CommerceRecords.Get(v, "Sku")), CommerceJson.ToText(CommerceRecords.Get(v, "Title")), currency, seller, priceValidUntil));
				}
				// The low and high prices and the overall availability come from the caller rather
				// than from these offers. The prices are formatted to two decimals, so 19.5
				// becomes "19.50".
				data["offers"] = new JsonObject
				{
					["@type"] = "AggregateOffer", ["priceCurrency"] = currency,
					["lowPrice"] = lowPrice.ToString("0.00", CultureInfo.InvariantCulture),
					["highPrice"] = highPrice.ToString("0.00", CultureInfo.InvariantCulture),
					["offerCount"] = variants.Count, ["availability"] = "https://schema.org/" + availability, ["offers"] = offers
				};
			}
			else data["offers"] = Offer(url, lowPrice, availability, sku, null, currency, seller, priceValidUntil);
			// Math.Round on a decimal rounds half to even, so 4.46 becomes 4.5 and 4.45 becomes
			// 4.4.
			if (reviewCount > 0 && rating > 0)
				data["aggregateRating"] = new JsonObject
				{
					["@type"] = "AggregateRating", ["ratingValue"] = Math.Round(rating, 1), ["reviewCount"] = reviewCount, ["bestRating"] = 5, ["worstRating"] = 1
				};
			if (reviews.Count > 0)
				data["review"] = new JsonArray(reviews.Select(r =>
				{
					// A review without a CustomerName is attributed to "Customer", and title and
					// body are added only when present.
					JsonObject review = new JsonObject
					{
						["@type"] = "Review", ["reviewRating"] = new JsonObject { ["@type"] = "Rating", ["ratingValue"] = CommerceJson.ToInt(CommerceRecords.Get(r, "Rating")), ["bestRating"] = 5 },
						["author"] = new JsonObject { ["@type"] = "Person", ["name"] = CommerceJson.ToText(CommerceRecords.Get(r, "CustomerName")) ?? "Customer" }
					};
					string title = CommerceJson.ToText(CommerceRecords.Get(r, "Title"));
					if (title != null) review["name"] = title;
					string comment = CommerceJson.ToText(CommerceRecords.Get(r, "Comment"));
					if (comment != null) review["reviewBody"] = comment;
					return (JsonNode)review;
				}).ToArray());
			// Custom properties are applied last, so they overwrite generated keys with the same
			// name. The list is copied before the loop, and each value is deep-cloned because a
			// JsonNode can have only one parent.
			if (seo.StructuredData.Custom is JsonElement custom && custom.ValueKind == JsonValueKind.Object)
				foreach (KeyValuePair<string, JsonNode> extra in JsonNode.Parse(custom.GetRawText()).AsObject().ToList())
					data[extra.Key] = extra.Value?.DeepClone();
			return data;
		}

		/// <summary>
		/// Positions start at 1 for Home, go up by one for each category, and end with the product,
		/// so a two-category trail gives positions 1 to 4. A category without a Slug links to the
		/// category path with an empty slug.
		/// </summary>
		private static JsonObject BreadcrumbJsonLd(StoreSettings settings, List<Dictionary<string, object>> trail, string name, string url)
		{
			JsonArray items = new JsonArray();
			int position = 1;
			items.Add(new JsonObject { ["@type"] = "ListItem", ["position"] = position++, ["name"] = "Home", ["item"] = PageUrl(settings, "/", "") });
			foreach (Dictionary<string, object> category in trail)
				items.Add(new JsonObject
				{
					["@type"] = "ListItem", ["position"] = position++,
					["name"] = CommerceJson.ToText(CommerceRecords.Get(category, "Name")),
					["item"] = PageUrl(settings, settings.SeoCategoryPath, CommerceJson.ToText(CommerceRecords.Get(category, "Slug")) ?? "")
				});
			items.Add(new JsonObject { ["@type"] = "ListItem", ["position"] = position, ["name"] = name, ["item"] = url });
			return new JsonObject { ["@context"] = "https://schema.org", ["@type"] = "BreadcrumbList", ["itemListElement"] = items };
		}

		/// <summary>
		/// One schema.org Offer. The seller node is cloned, because a JsonNode can have only one
		/// parent and the same seller is shared by every offer of a product.
		/// </summary>
		private static JsonObject Offer(string url, decimal price, string availability, string sku, string name, string currency, JsonObject seller, string priceValidUntil)
		{
			JsonObject offer = new JsonObject
			{
				["@type"] = "Offer", ["url"] = url, ["priceCurrency"] = currency,
				["price"] = price.ToString("0.00", CultureInfo.InvariantCulture),
				["availability"] = "https://schema.org/" + availability,
				["priceValidUntil"] = priceValidUntil, ["seller"] = seller.DeepClone()
			};
			if (sku != null) offer["sku"] = sku;
			if (name != null) offer["name"] = name;
			return offer;
		}

	}
}
