/*
 * Names the data collections the website studio keeps its pages, themes, settings, branding,
 * tracking and page versions in, and gathers the ones it owns into All.
 */
namespace TalteRex.App.Website.Studio.Constants;

public class WebsiteStudioAppCollections
{
    public const string CollectionInformation = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION";
    public const string I18n = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N";
    public const string PageModes = "OBROVIK_APP_WEBSITE_STUDIO_PAGE_MODES";
    public const string Pages = "OBROVIK_APP_WEBSITE_STUDIO_PAGES";
    public const string PageCache = "OBROVIK_APP_WEBSITE_STUDIO_PAGE_CACHE";
    public const string Templates = "OBROVIK_APP_WEBSITE_STUDIO_TEMPLATES";
    public const string Navbars = "OBROVIK_APP_WEBSITE_STUDIO_NAVBARS";
    public const string Menus = "OBROVIK_APP_WEBSITE_STUDIO_MENUS";
    public const string Footers = "OBROVIK_APP_WEBSITE_STUDIO_FOOTERS";
    public const string Settings = "OBROVIK_APP_WEBSITE_STUDIO_SETTINGS";
    public const string Forms = "OBROVIK_APP_WEBSITE_STUDIO_FORMS";
    public const string Themes = "OBROVIK_APP_WEBSITE_STUDIO_THEMES";
    public const string Branding = "OBROVIK_APP_WEBSITE_STUDIO_BRANDING";
    public const string Tracking = "OBROVIK_APP_WEBSITE_STUDIO_TRACKING";
    public const string PageVersions = "OBROVIK_APP_WEBSITE_STUDIO_PAGE_VERSIONS";

    /// <summary>
    /// All holds 13 names and leaves out CollectionInformation and I18n, which carry the
    /// OBROVIK_PROVIDER_ prefix rather than this module's. A new module collection must be added here
    /// as well as declared, or code that iterates All will skip it.
    /// </summary>
    public static readonly string[] All = new[]
    {
        PageModes, Pages, PageCache, Templates, Navbars, Menus, Footers,
        Forms, Settings, Themes, Branding, Tracking, PageVersions
    };
}
