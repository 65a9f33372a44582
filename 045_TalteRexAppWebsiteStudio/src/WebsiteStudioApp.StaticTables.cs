/*
 * Holds the shared static lookup tables, patterns and per-request state of WebsiteStudioApp, plus
 * the page-version lookup. VersionsOf checks the page id, then calls EnsureVersionsCollection so
 * the versions collection exists before it is queried. EnsureVersionsCollection creates and
 * registers that collection from its installation definition file. It then records success in
 * _versionsReady, so later calls skip the storage round trip. The static tables cover several
 * things: length caps and allowlists for settings, admin and user action name groups, URL and font
 * tables, and regexes for tokens, markers and CSS values. Two AsyncLocal slots keep render notes
 * apart for each async flow.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Website.Studio.Constants;
using TalteRex.App.Website.Studio.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace TalteRex.App.Website.Studio;

public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
{
    /// <summary>All stored versions of one page, newest first.</summary>
    private async Task<List<Dictionary<string, object>>> VersionsOf(string pageId)
    {
        // An id that is not a GUID returns an empty list before any storage work, so a value like
        // "abc" neither creates the collection nor runs a query.
        if (!Guid.TryParse(pageId, out _)) return new List<Dictionary<string, object>>();
        // Must run before the query, because on older installs the collection may not exist yet
        // and querying it would fail.
        await EnsureVersionsCollection();
        // Fetches every version of the page in one call; the newest-first ordering is done in
        // memory below, not by the query.
        var all = await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGE_VERSIONS",
                              new List<DatabaseQuerySearchItem>{ new DatabaseQuerySearchItem{
                                  // Exact match on PageId, so only versions of this one page come
                                  // back.
                                  Name = "PageId", Value = pageId, Condition = AttributeCondition.Equal
                              }});
        // Sorts on the string form of PublishedOn with ordinal comparison, which matches time
        // order only if the stored format sorts lexically. A missing PublishedOn becomes "", which
        // sorts last when descending.
        return all.OrderByDescending(v => v.GetValueOrDefault("PublishedOn")?.ToString() ?? "",
                                     StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Installs that predate the versions collection never got it, so it is
    /// created on first use.
    /// </summary>
    private async Task EnsureVersionsCollection()
    {
        // Once the flag is set, the class never touches storage again to check for the collection.
        if (_versionsReady) return;

        // The definition file has the same name as the collection plus .json and is read from the
        // installation files.
        var definition = _componentContext.Storage.ReadFileFromInstallation(
            "OBROVIK_APP_WEBSITE_STUDIO_PAGE_VERSIONS.json");
        // Tries to create the collection. The result decides between three paths: newly created,
        // already present, or failed.
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest{
            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
            Data = new CreateCollectionUsingDefinitionFileObjectModel{ CollectionDefinition = definition },
        });
        // Collection information is inserted only when this call created the collection. The
        // insert's own result is not checked.
        if (result.Success)
        {
            // Registers the new collection using the same definition object that created it.
            await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest{
                Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                Data = new InsertCollectionInformationModel { CollectionDefinition = definition },
            });
        }
        else if (result.ErrorCode != ErrorCodes.Get().Database().COLLECTION_ALREADY_EXISTS.Code)
        {
            // Any error other than COLLECTION_ALREADY_EXISTS is logged with its code.
            _logger.LogWarning("Website Studio could not create the PageVersions collection: {Error}", result.ErrorCode);
            // Returns without setting _versionsReady, so the next call tries to create the
            // collection again.
            return;
        }
        // Reached after a fresh create or when the collection already existed; both count as
        // ready.
        _versionsReady = true;
    }

    /// <summary>
    /// Settings columns a save accepts, with their maximum lengths.
    /// </summary>
    private static readonly Dictionary<string, int> BrandFields = new(StringComparer.OrdinalIgnoreCase) {
        ["Name"]=120,["Tagline"]=200,["Description"]=400,
        ["Logo"]=64,["LogoUrl"]=2000,["LogoDark"]=64,["LogoDarkUrl"]=2000,
        ["Favicon"]=64,["FaviconUrl"]=2000,["ShareImage"]=64,["ShareImageUrl"]=2000,
        ["Mark"]=8,["LogoHeight"]=4,
        ["Primary"]=7,["Accent"]=7,["OnPrimary"]=7,["Background"]=7,["Surface"]=7,["Text"]=7,["Muted"]=7,["Dark"]=7,
        ["Email"]=200,["Phone"]=60,["Address"]=300,
        ["Instagram"]=300,["Facebook"]=300,["X"]=300,["TikTok"]=300,["YouTube"]=300,["LinkedIn"]=300,["Pinterest"]=300,
        ["AuthenticationEnabled"]=5,["SignupEnabled"]=5,
        ["GuestHomeEnabled"]=5,["SiteEnabled"]=5,
        ["LoginPageId"]=36,["SplashPageId"]=36,
        ["HeadingFont"]=60,["BodyFont"]=60,
        ["FluidHeadings"]=5,["TightHeadings"]=5,["BalancedHeadings"]=5,["StickyHeader"]=5,
        ["Radius"]=2,["CustomCss"]=100000
    };

    /// <summary>The columns of BrandFields that belong to the design section.</summary>
    private static readonly HashSet<string> DesignFields = new(StringComparer.OrdinalIgnoreCase) {
        "HeadingFont","BodyFont",
        "FluidHeadings","TightHeadings","BalancedHeadings","StickyHeader",
        "Radius","CustomCss"
    };

    /// <summary>
    /// Profile URL prefix per network; a bare handle is appended to it.
    /// </summary>
    private static readonly Dictionary<string, string> SocialBase =
        new(StringComparer.OrdinalIgnoreCase) {
            ["Instagram"] = "https://instagram.com/",
            ["Facebook"]  = "https://facebook.com/",
            ["X"]         = "https://x.com/",
            ["TikTok"]    = "https://www.tiktok.com/@",
            ["YouTube"]   = "https://youtube.com/@",
            ["LinkedIn"]  = "https://www.linkedin.com/company/",
            ["Pinterest"] = "https://pinterest.com/",
        };

    /// <summary>A six digit hex colour.</summary>
    private static readonly Regex HexColour =
        new Regex("^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);

    /// <summary>
    /// Definition files, in the order of WebsiteStudioAppCollections.All.
    /// </summary>
    private static readonly List<string> DefinitionFileNames =
        WebsiteStudioAppCollections.All.Select(name => name + ".json").ToList();

    /// <summary>
    /// Read-only admin action names. No name appears in more than one of the four admin arrays or
    /// in UserActions, so each action belongs to exactly one group.
    /// </summary>
    private static readonly string[] AdminReadActions = new[] {
        "OBROVIK_APP_WEBSITE_STUDIO_GET_COLLECTIONS_LIST",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_FOREIGN_COLLECTIONS",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_COLLECTION_ATTRIBUTES",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_RECORDS",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_RECORDS_BY_CONDITIONS",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_RECORD_BY_ID",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_PAGE_BY_SLUG",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_COUNT_BY_CONDITIONS",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_THEME_FOR_PREVIEW"
    };

    /// <summary>
    /// The admin write group holds record insert and the theme apply and duplicate actions.
    /// </summary>
    private static readonly string[] AdminWriteActions = new[] {
        "OBROVIK_APP_WEBSITE_STUDIO_INSERT_RECORD",
        "OBROVIK_APP_WEBSITE_STUDIO_APPLY_THEME",
        "OBROVIK_APP_WEBSITE_STUDIO_DUPLICATE_THEME"
    };

    /// <summary>
    /// Membership here does not follow the verb in the name. GET_SIGNUP_SETUP, GET_TRACKING,
    /// GET_PAGE_VERSIONS, GET_PAGE_VERSION and RENDER_PAGE_PREVIEW sit in this update group rather
    /// than in AdminReadActions.
    /// </summary>
    private static readonly string[] AdminUpdateActions = new[] {
        "OBROVIK_APP_WEBSITE_STUDIO_UPDATE_RECORD",
        "OBROVIK_APP_WEBSITE_STUDIO_UPDATE_RECORDS_BY_CONDITIONS",
        "OBROVIK_APP_WEBSITE_STUDIO_SAVE_THEME_VALUES",
        "OBROVIK_APP_WEBSITE_STUDIO_SAVE_BRANDING",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_SIGNUP_SETUP",
        "OBROVIK_APP_WEBSITE_STUDIO_PUBLISH_THEME",
        "OBROVIK_APP_WEBSITE_STUDIO_UNPUBLISH_THEME",
        "OBROVIK_APP_WEBSITE_STUDIO_RENAME_THEME",
        "OBROVIK_APP_WEBSITE_STUDIO_SAVE_THEME_CONTENT",
        "OBROVIK_APP_WEBSITE_STUDIO_ASK_AI",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_TRACKING",
        "OBROVIK_APP_WEBSITE_STUDIO_SAVE_TRACKING",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_PAGE_VERSIONS",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_PAGE_VERSION",
        "OBROVIK_APP_WEBSITE_STUDIO_RESTORE_PAGE_VERSION",
        "OBROVIK_APP_WEBSITE_STUDIO_DISCARD_PAGE_CHANGES",
        "OBROVIK_APP_WEBSITE_STUDIO_RENDER_PAGE_PREVIEW"
    };

    /// <summary>
    /// Admin delete actions: single record, records by conditions, and a whole theme.
    /// </summary>
    private static readonly string[] AdminDeleteActions = new[] {
        "OBROVIK_APP_WEBSITE_STUDIO_DELETE_RECORD",
        "OBROVIK_APP_WEBSITE_STUDIO_DELETE_RECORDS_BY_CONDITIONS",
        "OBROVIK_APP_WEBSITE_STUDIO_DELETE_THEME"
    };

    /// <summary>
    /// User-side actions in one list covering read, attributes, page by slug, insert, update and
    /// delete, each with USER in its name.
    /// </summary>
    private static readonly string[] UserActions = new[] {
        "OBROVIK_APP_WEBSITE_STUDIO_GET_USER_RECORDS",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_USER_RECORDS_BY_CONDITIONS",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_USER_RECORD_BY_ID",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_USER_COLLECTION_ATTRIBUTES",
        "OBROVIK_APP_WEBSITE_STUDIO_GET_USER_PAGE_BY_SLUG",
        "OBROVIK_APP_WEBSITE_STUDIO_INSERT_USER_RECORD",
        "OBROVIK_APP_WEBSITE_STUDIO_UPDATE_USER_RECORD",
        "OBROVIK_APP_WEBSITE_STUDIO_DELETE_USER_RECORD"
    };

    /// <summary>
    /// Fontshare families and the weights requested for each.
    /// </summary>
    private static readonly Dictionary<string, string> FontshareFonts =
        new(StringComparer.OrdinalIgnoreCase) {
            ["Satoshi"]        = "satoshi@300,400,500,700,900",
            ["General Sans"]   = "general-sans@300,400,500,600,700",
            ["Cabinet Grotesk"]= "cabinet-grotesk@400,500,700,800",
        };

    /// <summary>
    /// Built once when the type initializes and then shared by every instance and request for the
    /// life of the process.
    /// </summary>
    private static readonly Ganss.Xss.HtmlSanitizer RichHtml = CreateRichHtmlSanitizer();

	/// <summary>
	/// Per render side channel, held in an AsyncLocal so it follows the
	/// request's async flow.
	/// </summary>
	private sealed class RenderNotes { public List<string> Removed { get; } = new(); public bool LeftToBrowser { get; set; } }
	/// <summary>
	/// Each async flow sees its own RenderNotes, and the value is null until a flow sets it. A
	/// value assigned inside an awaited child method does not flow back to the caller, so it must
	/// be set before the work that records into it.
	/// </summary>
	private static readonly System.Threading.AsyncLocal<RenderNotes> CurrentRender = new();
	/// <summary>
	/// Same per-flow behaviour as CurrentRender, but it holds only a list of removed items.
	/// </summary>
	private static readonly System.Threading.AsyncLocal<List<string>> CleanupRemoved = new();

	/// <summary>
	/// Markup that needs the client app to run: studio data attributes,
	/// forms, or scripts other than JSON-LD.
	/// </summary>
	private static readonly Regex NeedsApp =
		new(@"data-ws-|<form\b|<script\b(?![^>]*application/ld\+json)",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);
	/// <summary>
	/// The markers the style transform writes into its own intermediate:
	/// a style-attribute value, then the body of a style tag, each keyed by
	/// twelve hex digits and an index.
	/// </summary>
	private static readonly Regex StyleAttrMark = new(@" data-wsc-([0-9a-f]{12})=""(\d+)""", RegexOptions.Compiled);
	/// <summary>
	/// Both markers need lowercase hex and a decimal index. The attribute marker includes its
	/// leading space, so replacing a match also drops that space. For example, `
	/// data-wsc-0123456789ab="3"` yields key 0123456789ab and index 3.
	/// </summary>
	private static readonly Regex StyleTagMark = new(@"<span data-wss-([0-9a-f]{12})=""(\d+)""></span>", RegexOptions.Compiled);

	/// <summary>
	/// A `{{token}}` written into the content.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex Token =
		new(@"\{\{\s*([^{}]+?)\s*\}\}", System.Text.RegularExpressions.RegexOptions.Compiled);

	/// <summary>
	/// A {{route.*}}, {{query.*}} or {{site.*}} token.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex PageToken =
		new(@"\{\{\s*((?:route|query|site)\.[A-Za-z0-9_.-]+)\s*\}\}",
			System.Text.RegularExpressions.RegexOptions.Compiled);
	/// <summary>
	/// Content keys whose values are treated as URLs. The comparison is case-insensitive, so
	/// "href", "Href" and "HREF" all match.
	/// </summary>
	private static readonly System.Collections.Generic.HashSet<string> UrlKeys =
		new(new[] { "Url","ButtonUrl","MediaUrl","Image","Media","Src","Href" },
			System.StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Lowercase tag names in level order, so heading level n is at index n - 1; for example, level
	/// 2 gives "h2".
	/// </summary>
	private static readonly string[] HeadingLevels = new[] { "h1", "h2", "h3", "h4", "h5", "h6" };

	/// <summary>
	/// The first element's open tag, past any leading style blocks and
	/// comments.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex FirstElement = new(
		@"^(\s*(?:<style\b[^>]*>[\s\S]*?</style>\s*|<!--[\s\S]*?-->\s*)*)<([a-zA-Z][\w-]*)([^>]*)>",
		System.Text.RegularExpressions.RegexOptions.Compiled);

	/// <summary>
	/// Component style keys the server applies. Everything else in style
	/// is ignored.
	/// </summary>
	private static readonly System.Collections.Generic.HashSet<string> ServerStyleKeys = new(new[] {
		"bg","color","padTop","padX","padBottom","align","radius","fontSize","minHeight","maxWidth","className"
	}, System.StringComparer.Ordinal);

	/// <summary>
	/// A colour value: a hex, an rgb()/hsl() function or a var() reference.
	/// No keywords, no url(...) and no declaration separators.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex ButtonColourValue =
		new(@"^(#[0-9a-fA-F]{3,8}|(rgb|hsl)a?\([\d\s.,%/+-]*\)|var\(--[\w-]+\))$",
			System.Text.RegularExpressions.RegexOptions.Compiled);

	/// <summary>
	/// Static with a count of one, so only one holder at a time across all instances. Every wait
	/// must be paired with a release, or later callers block.
	/// </summary>
	private static readonly System.Threading.SemaphoreSlim ThemesGate = new(1, 1);

	/// <summary>Customer account page keys.</summary>
	private static readonly string[] CustomerPageKeys = {
		"account", "wishlist", "orders"
	};

	/// <summary>A CSS custom property name.</summary>
	private static readonly System.Text.RegularExpressions.Regex CssVarName =
		new(@"^--[A-Za-z0-9_-]{1,64}$", System.Text.RegularExpressions.RegexOptions.Compiled);
	/// <summary>
	/// The name must start with a letter or digit, followed by up to 59 letters, digits or spaces,
	/// so 60 characters at most, the same cap BrandFields sets for HeadingFont and BodyFont.
	/// "General Sans" passes; "Arial, sans" fails on the comma.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex FontName =
		new(@"^[A-Za-z0-9][A-Za-z0-9 ]{0,59}$", System.Text.RegularExpressions.RegexOptions.Compiled);

	/// <summary>
	/// A shape per provider, not a length cap alone. An id lands inside a
	/// script, and one carrying a quote or a paren is not an id.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<string, (string category, System.Text.RegularExpressions.Regex id)>
	TagProviders = new(System.StringComparer.OrdinalIgnoreCase) {
		["META_PIXEL"] = ("MARKETING", new(@"^\d{15,16}$", System.Text.RegularExpressions.RegexOptions.Compiled)),
		["GOOGLE_TAG"] = ("ANALYTICS", new(@"^G-[A-Z0-9]{4,12}$", System.Text.RegularExpressions.RegexOptions.Compiled)),
	};

	/// <summary>
	/// Consent banner settings and their maximum lengths. AnalyticsText,
	/// MarketingText and PreferencesText are what the banner says each
	/// category is for.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<string, int> ConsentFields = new(System.StringComparer.OrdinalIgnoreCase) {
		["Title"]=120,["Message"]=600,["PolicyUrl"]=2000,["Position"]=12,
		["Language"]=4,
		["PreferencesText"]=300,["AnalyticsText"]=300,["MarketingText"]=300,
	};

	/// <summary>
	/// Contains all four VersionedColumns, plus Slug, IsDraft, PageMode, ShowInSearchEngine and
	/// IsStaticContent.
	/// </summary>
	private static readonly string[] UserPageColumns = new[] {
		"Name", "Description", "Content", "IsDraft", "Slug",
		"PageMode", "ShowInSearchEngine", "IsStaticContent", "Variables"
	};

	/// <summary>
	/// Collections users may read but never write.
	/// </summary>
	private static readonly System.Collections.Generic.HashSet<string> UserReadOnlyCollections =
		new(new[] {
			"OBROVIK_APP_WEBSITE_STUDIO_PAGE_MODES", "OBROVIK_APP_WEBSITE_STUDIO_TEMPLATES",
			"OBROVIK_APP_WEBSITE_STUDIO_NAVBARS",    "OBROVIK_APP_WEBSITE_STUDIO_MENUS",
			"OBROVIK_APP_WEBSITE_STUDIO_FOOTERS"
		}, System.StringComparer.Ordinal);
	/// <summary>
	/// The columns a version remembers.
	/// </summary>
	private static readonly string[] VersionedColumns = new[] {
		"Name", "Description", "Content", "Variables"
	};

	/// <summary>
	/// The variables and nesting depth a recursive render carries.
	/// </summary>
	private sealed record RenderScope(JObject Vars, int Depth);
	/// <summary>
	/// Everything a page's slug resolves to, settled once: the page itself,
	/// navbar and footer, the theme backing it, and the site's own variables.
	/// </summary>
	private sealed record SiteResolution(
		Dictionary<string, object> Page, Dictionary<string, string> Params,
		string Navbar, string Footer,
		Dictionary<string, object> Theme, JObject Site, string RedirectUrl);
}
