/*
 * Holds the product SEO document and its parts: robots directives, Open Graph and Twitter card
 * text, image alt text, a sitemap entry, redirects and structured-data fields. Every nested part
 * and list is created by its initializer, so a newly built ProductSeo has no null section unless
 * one is later assigned null. SeoTwitter reuses the title, description and image fields of
 * SeoSocial and adds only the card type. GetProductSeoModel identifies a product by Id or Slug and
 * may carry unsaved draft fields alongside.
 */
using System;
using System.Collections.Generic;

namespace TalteRex.App.Ecommerce.Models;

/// <summary>
/// The full SEO document for a product — every field a marketplace (Semrush, Ahrefs,
/// Google merchant centre) or a real human (adding the product) would want.
/// Stored as meta.seo on the product itself: SEO state lives with the thing it describes.
/// </summary>
public class ProductSeo
{
    public string FocusKeyword { get; set; }
    public List<string> Keywords { get; set; } = new List<string>();
    public SeoRobots Robots { get; set; } = new SeoRobots();
    public SeoSocial OpenGraph { get; set; } = new SeoSocial();
    public SeoTwitter Twitter { get; set; } = new SeoTwitter();
    public string CanonicalUrl { get; set; }
    public Dictionary<string, string> ImageAlts { get; set; } = new Dictionary<string, string>();
    public SeoSitemap Sitemap { get; set; } = new SeoSitemap();
    public List<string> Redirects { get; set; } = new List<string>();
    public SeoStructuredData StructuredData { get; set; } = new SeoStructuredData();
}

public class SeoRobots
{
    public bool Index { get; set; } = true;
    public bool Follow { get; set; } = true;
    public bool NoArchive { get; set; } = false;
    public bool NoImageIndex { get; set; } = false;
    /// <summary>
    /// MaxSnippet and MaxVideoPreview default to -1, the value that the robots max-snippet and
    /// max-video-preview directives use to mean no length limit.
    /// </summary>
    public int MaxSnippet { get; set; } = -1;
    public string MaxImagePreview { get; set; } = "large"; // none | standard | large
    public int MaxVideoPreview { get; set; } = -1;
}

public class SeoSocial
{
    public string Title { get; set; }
    public string Description { get; set; }
    public string Image { get; set; }
    public string ImageAlt { get; set; }
}

public class SeoTwitter : SeoSocial
{
    public string Card { get; set; } = "summary_large_image"; // summary | summary_large_image
}

public class SeoSitemap
{
    public bool Include { get; set; } = true;
    /// <summary>
    /// Priority defaults to 0.8, inside the 0.0 to 1.0 range that the sitemap protocol allows; the
    /// decimal type itself does not enforce that range.
    /// </summary>
    public decimal Priority { get; set; } = 0.8m;
    public string ChangeFrequency { get; set; } = "weekly";
}

public class SeoStructuredData
{
    public bool Enabled { get; set; } = true;
    public string Condition { get; set; } = "NewCondition"; // NewCondition | UsedCondition | RefurbishedCondition | DamagedCondition
    public string Gtin { get; set; }
    public string Mpn { get; set; }
    public DateTime? PriceValidUntil { get; set; }
    public int? ReturnDays { get; set; }
    public System.Text.Json.JsonElement? Custom { get; set; }
}

public class GetProductSeoModel
{
    public Guid? Id { get; set; }
    public string Slug { get; set; }
    /// <summary>The in-flight draft form, so the SEO score updates while the form is unsaved.</summary>
    public Dictionary<string, System.Text.Json.JsonElement> Draft { get; set; }
    /// <summary>
    /// DraftVariants carries unsaved variant rows in the same loose field-map shape as Draft.
    /// </summary>
    public List<Dictionary<string, System.Text.Json.JsonElement>> DraftVariants { get; set; }
}

/// <summary>One verdict of the product page audit: a code, good | warning | error, a message with {placeholders} and their values.</summary>
public sealed record SeoCheck(string Key, string Level, string Message, Dictionary<string, object?>? Params);
