/*
 * Answers page-builder requests through a language model and keeps the site's single
 * brand-settings row. AskAi assembles a system prompt from AiRules and the caller's catalog, adds
 * the trimmed conversation and the current page, runs the provider's LLM chat action, and hands
 * back whatever reply text ReadLlmText and FindText can dig out of the result. GetBranding and
 * SaveBranding meet in the static _brandCache: Brand() fills it for thirty seconds at a time, and
 * a successful save clears it so the next read goes back to the database. GetSignupSetup reads the
 * authentication provider's configuration and resolves the configured default role ids to role
 * names.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Website.Studio.Extensions;
using TalteRex.App.Website.Studio.Interfaces;
using TalteRex.App.Website.Studio.Models;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.LLM;
using System.Text.Json;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalteRex.App.Website.Studio
{
    public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
    {
        // The page builder's AI assistant. The page in front of it is its whole
        // world: it answers with blocks, never with code, and the editor draws
        // them. "replace" stands for the selected block, "insert" comes
        // right after it, "page" is the whole page. The sizes keep the prompt,
        // the model's answer and the web timeout inside what they can take.
        private const int AiMaxKnowledge = 90000;   // the block catalog
        /// <summary>
        /// The knowledge, context and instruction limits are character counts, because Cap compares
        /// them against string Length. AiMaxHistory counts turns, and AiMaxTokens is passed to the
        /// provider as MaxTokens.
        /// </summary>
        private const int AiMaxContext = 60000;     // the page as it is now
        private const int AiMaxInstruction = 4000;  // what the user asked
        /// <summary>
        /// TakeLast(6) keeps the last six entries of History, which is three exchanges if user and
        /// assistant alternate. Blank entries are removed only after that cut, so fewer than six
        /// turns can reach the model.
        /// </summary>
        private const int AiMaxHistory = 6;         // last conversation turns
        private const int AiMaxTokens = 5000;       // room for a few sections of blocks

        /// <summary>
        /// Sent as the start of SystemPrompt, followed by the catalog. AskAi does not parse the
        /// message/action/blocks object this prompt asks for; the raw reply goes back under "Text",
        /// so the caller that reads it must cope with malformed or truncated JSON.
        /// </summary>
        private const string AiRules =
            "You are the page-building assistant of Dorravel Website Studio. Pages are made of blocks; you create\r\n" +
            "new blocks and change existing ones exactly the way a person would in the page editor.\r\n" +
            "\r\n" +
            "ANSWER with ONE JSON object and nothing else (no code fences, no words before or after it):\r\n" +
            "{\"message\": \"<one or two short sentences for the user: what you did>\",\r\n" +
            " \"action\": \"insert\" | \"replace\" | \"page\" | \"none\",\r\n" +
            " \"blocks\": [ <blocks> ]}\r\n" +
            "KEEP IT COMPACT (the answer has a size limit and a time limit; a long one is cut off):\r\n" +
            "- Minified JSON on one line: no indentation, no line breaks, no spaces between keys.\r\n" +
            "- Only data and style keys whose value differs from the catalog's default; leave out empty ones.\r\n" +
            "- Style with the theme's classes (style.className) instead of many inline style keys.\r\n" +
            "- Build what was asked, well, and no more: no extra sections, no repeated near-identical blocks\r\n" +
            "  (a Loop repeats a block over data). For a large request (a whole page), build the main sections\r\n" +
            "  and say in \"message\" what the user can ask for next.\r\n" +
            "- \"replace\": the blocks take the place of the SELECTED block. To change it, return its complete new\r\n" +
            "  version (keep its \"id\" and everything the user didn't ask to change: all data, style and children).\r\n" +
            "- \"insert\": the blocks are added right after the selected block (at the end of the page when nothing\r\n" +
            "  is selected). Use this for new things.\r\n" +
            "- \"page\": the blocks become the whole page. Only when asked to build or rebuild a whole page.\r\n" +
            "- \"none\": nothing to change (a question, or something blocks can't do): answer in \"message\", \"blocks\": [].\r\n" +
            "\r\n" +
            "A BLOCK is {\"id\": \"...\", \"type\": \"...\", \"data\": {...}, \"style\": {...}}.\r\n" +
            "- Use only the block types, data keys and style keys in the catalog, with the value kinds it gives.\r\n" +
            "- Ids: short, unique on the page, lowercase with dashes (\"about-title\"). A Row's columns have ids too.\r\n" +
            "- Layout: the page is stacked (blocks one under another, responsive). Side by side = a Row:\r\n" +
            "  {\"type\":\"Row\",\"data\":{\"Gap\":24,\"MinColWidth\":260,\"Columns\":[{\"id\":\"c1\",\"width\":50,\"blocks\":[...]},\r\n" +
            "  {\"id\":\"c2\",\"width\":50,\"blocks\":[...]}]}}. Widths are shares adding up to 100; below MinColWidth px\r\n" +
            "  the columns go under each other on small screens. A Row with ONE column is a container (a section,\r\n" +
            "  a card) holding blocks one under another.\r\n" +
            "- Text: Heading and Paragraph \"Html\" is simple HTML (<strong>, <em>, <a href>, <br>, <ul><li>).\r\n" +
            "  Write real, specific copy for this site and its products, never lorem ipsum or placeholders.\r\n" +
            "- Look: the site has a theme. Prefer its CSS classes (style.className) and its CSS variables\r\n" +
            "  (e.g. background \"var(--shop-primary)\") so new blocks match the rest of the site; add inline style\r\n" +
            "  only for what the classes don't give. Colours are var(...) (#hex only on a page without a theme);\r\n" +
            "  sizes are px numbers.\r\n" +
            "\r\n" +
            "DESIGN (make it look like a designer made it, in the site's own style):\r\n" +
            "- Start from a RECIPE in the catalog when one fits the request: keep its structure, classes and\r\n" +
            "  spacing, write new words for this site, change only what the request asks. Mix recipes for a page.\r\n" +
            "- Follow the theme's guide (\"How this theme looks\") and use its classes for what they are for.\r\n" +
            "- Never set fonts (fontFamily) or heading sizes: the theme sets them. The owner can switch the theme's\r\n" +
            "  palette (even to a dark one) at any time, so colours are only the theme's variables, in pairs that\r\n" +
            "  read: text var(--shop-text) or var(--shop-muted) on var(--shop-bg) or var(--shop-surface), and\r\n" +
            "  var(--shop-primary-text) on var(--shop-primary). A button or form accent never has the colour of\r\n" +
            "  what is behind it.\r\n" +
            "- Order in a section: a small label, the headline, one or two sentences, then ONE main action (a\r\n" +
            "  second one is a text link). Headlines short, in sentence case. Copy specific to this site, calm and\r\n" +
            "  confident, no exclamation marks, no filler (\"Welcome to our website\").\r\n" +
            "- Space: let the classes give it. Inline, sections use 64-120 px top and bottom, cards 24-48 px inside;\r\n" +
            "  text blocks about 480-680 px wide (maxWidth) so lines stay readable.\r\n" +
            "- Restraint: one card style per section; not border, shadow and big corners all at once; no more\r\n" +
            "  than three columns of points; forms ask only what's needed (a newsletter: just the email).\r\n" +
            "- Data: data.Loop repeats a block once per record an action returns; inside it {{Field}} puts that\r\n" +
            "  record's value into any text, link or image ({{Brand.Name}} reaches inside). data.ShowIf shows a\r\n" +
            "  block only for some records or users. Use ONLY actions and fields the catalog lists; never invent\r\n" +
            "  one. On a page with an address like /products/{slug}, {{route.slug}} is the value from the address.\r\n" +
            "- Never output <script>, on...= attributes, <iframe> or javascript: links.\r\n" +
            "- Follow the examples in the catalog: they are how this site's own pages are built.";

        // Which paths belong to the whole site and its brand settings (logos,
        // mark, contact details, social links) rather than to one block. The
        // builder keeps them on a row of their own and writes them into every
        // page, and the websites on the live app use them.
        private const string BrandRowName = "site";
        private static bool _brandingReady;
        /// <summary>
        /// Holds the time of loading and the brand object. Because it is static, every instance in
        /// the process shares it. Brand() serves it for 30 seconds and SaveBranding resets it to
        /// null.
        /// </summary>
        private static (DateTime Time, JObject Brand)? _brandCache;
        private static readonly object _brandLock = new();
        private static long _brandVersion;

        // CSS only the website itself needs (nothing the administration or the
        // builder tools installed), added to every published page: the brand
        // block's classes, the social-icon block's lazy image, and
        // {{Brand.isLogo}} hiding whichever part isn't chosen (the emptiness
        // rule themes already use for lists and images, so customised themes
        // keep working).
        internal const string BrandBaseCss = ".ws-brand{display:inline-flex;align-items:center;gap:.6em;min-width:0}.ws-brand-logo{display:block;height:var(--site-logo-height,40px);width:auto;max-width:100%;object-fit:contain}.ws-brand-logo[src=\"\"],[data-brand-mark=\"name\"] .ws-brand-logo,[data-brand-mark=\"logo\"] .ws-brand-name{display:none}.ws-social-links{display:flex;flex-wrap:wrap;gap:.4em 1.1em}.ws-social[href=\"\"],.ws-social[href=\"#\"]{display:none}.ws-contact-lines{display:flex;flex-direction:column;gap:.3em}.ws-contact-lines>:empty{display:none}.ws-click-wrap{display:flex;flex-direction:column}.ws-click-wrap>*{flex:1 1 auto}";
        private static bool _draftsSynced;
        private const string LeftOutKey = "leftOut";
        private const int MaxRenderRepeats = 100;
        private const string StorefrontRuntimePath = "/components/apps/OBROVIK_APP_ECOMMERCE/latest/dist/storefront/storefront.js";
        internal const string StandaloneMeta = "<meta name=\"ws-standalone\" content=\"1\"/>";
        private static bool _themesReady;

        // Where a page's extra CSS lives: a reserved key inside the page
        // document (so page lists, exports, duplicates and deletes carry it
        // along), stripped out before the page is drawn or sent for editing.
        internal const string CustomCssKey = "__customCss";
        // Google Analytics and the Search Console check: one row (its own
        // collection, so the settings can't be mistaken for a page) that the
        // builder edits, the builder's preview loads and every published page
        // embeds. Empty ids mean nothing is written.
        private const string TrackingRowName = "site";
        private const int MaxTags = 20;
        private static bool _trackingReady;
        private static (DateTime Time, JObject Tracking)? _trackingCache;
        private readonly ILogger<WebsiteStudioApp> _logger;
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Used here both to run the LLM chat action and to read the authentication provider's
        /// configuration values.
        /// </summary>
        private readonly IComponentContext _componentContext;
        private const int MaxVersionsPerPage = 30;
        private static bool _versionsReady;

        public async Task<APIResult> AskAi(object obj)
        {
            try
            {
                var request = ReadRequest<AskAiRequestModel>(obj);
                // A null request and an instruction made only of whitespace both end in
                // AI_REQUEST_IS_REQUIRED, because the check runs after Trim.
                var instruction = (request?.Instruction ?? "").Trim();
                if (request == null || instruction.Length == 0)
                {
                    return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_AI_REQUEST_IS_REQUIRED.GetAPIResult();
                }

                // The earlier turns, trimmed (the conversation would outgrow
                // the prompt otherwise), then this turn: what's there and what
                // was asked.
                var messages = new List<LLMChatMessageModel>();
                // When History is null, an empty list stands in for it, so a first message with no
                // earlier turns still works.
                foreach (var turn in (request.History ?? new()).TakeLast(AiMaxHistory))
                {
                    if (!string.IsNullOrWhiteSpace(turn.Content))
                        messages.Add(new LLMChatMessageModel { Role = turn.Role == "assistant" ? "assistant" : "user", Content = Cap(turn.Content, 15000) });
                }
                // The current turn always comes last and holds both the page and the request. For
                // example, a 70000-character Context is sent as its first 60000 characters
                // followed by "\n…(cut)".
                messages.Add(new LLMChatMessageModel { Role = "user", Content = "THE PAGE NOW:\n" + Cap(request.Context, AiMaxContext) + "\n\nREQUEST:\n" + Cap(instruction, AiMaxInstruction) });

                // The system prompt is AiRules plus the catalog, which is capped at AiMaxKnowledge
                // characters. The temperature of 0.2 keeps the answers close to the rules and
                // recipes rather than varied.
                var result = await _componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest
                    {
                        Action = ProviderActionsExtension.Provider(Actions.Get())
                                        .LLM().Chat,
                        Data = new LLMChatRequestModel
                        {
                            SystemPrompt = AiRules + "\n\nCATALOG (everything you may use):\n" + Cap(request.Knowledge, AiMaxKnowledge),
                            Messages = messages,
                            MaxTokens = AiMaxTokens,
                            Temperature = 0.2
                        }
                    });
                // The provider's message and its additional information are logged, then returned
                // joined by ": " inside AI_UNAVAILABLE, so the caller sees why the call failed.
                if (!result.Success)
                {
                    _logger.LogWarning("[WebsiteStudio] AI call failed: {Message} {Info}", result.Message, result.AdditionalErrorInformation);
                    return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_AI_UNAVAILABLE.GetAPIResult(result.Message + ": " + result.AdditionalErrorInformation);
                }
                // A provider answer with no string under a known key comes back null here and ends
                // in AI_UNREADABLE, as does a reply that is only whitespace.
                var text = ReadLlmText(result.Data);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_AI_UNREADABLE.GetAPIResult();
                }
                // The reply text is returned untouched, with no trimming and no validation.
                return WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).AI_ANSWERED.GetAPIResult(new Dictionary<string, object?> { ["Text"] = text });
            }
            catch (TalteRexException ex)
            {
                // Errors the workspace already coded keep their own result. Any other exception is
                // logged, printed to the console and reported as AI_UNAVAILABLE without its
                // detail.
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[WebsiteStudio] AI call threw");
                Console.WriteLine($"[Error] {ex}");
                return WebsiteStudioAppErrorCodeExtension.WebsiteStudioApp(ErrorCodes.Get()).OBROVIK_APP_WEBSITE_STUDIO_AI_UNAVAILABLE.GetAPIResult();
            }
        }

        /// <summary>
        /// Null becomes an empty string. Text longer than max keeps its first max characters plus
        /// the 7-character marker, so Cap("abcdef", 4) returns "abcd\n…(cut)".
        /// </summary>
        private static string Cap(string? text, int max)
        {
            var value = text ?? "";
            return value.Length <= max ? value : value[..max] + "\n…(cut)";
        }

        // Finds the text in whatever shape the default provider answered with
        // (the chat payload, a property holding the text, or the response body
        // in which the model wrote the reply itself).
        private static string? ReadLlmText(object? data)
        {
            // No result data means no text, which AskAi then reports as AI_UNREADABLE.
            if (data == null) return null;
            // A string whose first non-blank character isn't "{" is taken as the reply itself. A
            // string that starts with "{" is parsed as JSON and searched like any other payload.
            if (data is string direct && !direct.TrimStart().StartsWith("{")) return direct;
            // Whatever the input shape, it ends up as a JToken: a JToken is used as it is, a
            // string is parsed, a System.Text.Json JsonElement is parsed from its raw text, and
            // anything else is serialised with JToken.FromObject. If parsing or conversion throws,
            // the catch returns data.ToString() instead.
            try
            {
                var token = data switch
                {
                    JToken t => t,
                    string s => JToken.Parse(s),
                    JsonElement e => JToken.Parse(e.GetRawText()),
                    _ => JToken.FromObject(data)
                };
                return FindText(token);
            }
            catch (Exception) { return data.ToString(); }
        }

        /// <summary>
        /// Searches depth-first and returns the first string it finds, or null when there is none.
        /// </summary>
        private static string? FindText(JToken token)
        {
            switch (token)
            {
                // A bare string token is the text itself, which is how string items inside arrays
                // are returned.
                case JValue value when value.Type == JTokenType.String:
                    return value.Value<string>();
                case JObject obj:
                    // The JObject indexer is case-sensitive, hence both spellings, checked in this
                    // fixed order. For example, {"Content":"a","Text":"b"} gives "b", and a key
                    // holding a number or an object is passed over.
                    foreach (var name in new[] { "Text", "Content", "text", "content" })
                    {
                        if (obj[name] is JToken hit && hit.Type == JTokenType.String) return hit.Value<string>();
                    }
                    // Only nested objects and arrays are searched, in property order. A string
                    // under any other name is ignored, so {"reply":"x"} gives null.
                    foreach (var prop in obj.Properties())
                    {
                        if (prop.Value is JObject or JArray)
                        {
                            var found = FindText(prop.Value);
                            if (found != null) return found;
                        }
                    }
                    return null;
                case JArray arr:
                    // The first array item that yields text wins, and later items are not looked
                    // at.
                    foreach (var item in arr) { var found = FindText(item); if (found != null) return found; }
                    return null;
                // Numbers, booleans and nulls never count as text.
                default:
                    return null;
            }
        }

        // The brand settings of the site (while nothing is saved yet, the
        // shop's own branding). Saved straight away, next to the builder's publish.
        public async Task<APIResult> GetBranding(object? obj)
        {
            try
            {
                var success = WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).DATA_LOADED;
                // Brand() returns a copy carrying the Saved flag, which tells the builder whether
                // the values were stored or adopted from the shop. ToClr converts the copy for the
                // response.
                var brand = await Brand();
                return success.GetAPIResult(ToClr(brand));
            }
            catch (TalteRexException ex) { return ex.GetAPIResult(); }
            catch (Exception ex) { return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message); }
        }

        // How sign-up is set up on the server (AUTHENTICATION_PROVIDER:
        // registration switch and default role), plus the names of the default
        // roles: read by the builder before a "Create account" is published,
        // so it can say what an account created that way will be allowed to
        // sign in to.
        public async Task<APIResult> GetSignupSetup(object? obj)
        {
            try
            {
                // Both values come from the authentication provider's configuration section, and
                // either may be null.
                var disabled = await _componentContext.Config.GetConfig("OBROVIK_PROVIDER_AUTHENTICATION", "OBROVIK_PROVIDER_AUTHENTICATION_DISABLE_SIGNUP");
                var defaultRole = await _componentContext.Config.GetConfig("OBROVIK_PROVIDER_AUTHENTICATION", "OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_ROLE_SIGNUP");
                // The value is split into comma-separated ids, with spaces trimmed and blanks
                // dropped: " 3, ,7 " gives ["3","7"], and a missing value gives an empty list.
                var roleIds = (defaultRole?.ToString() ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
                var names = new List<string>();
                if (roleIds.Count > 0)
                {
                    // The roles collection is read only when at least one id is configured, and an
                    // empty search list loads every role.
                    var roles = await Query("OBROVIK_PROVIDER_AUTHENTICATION_ROLES", new List<DatabaseQuerySearchItem>());
                    // Names keep the order of the configured ids. An id with no matching role, or
                    // a role without a Name, is dropped by OfType<string>, so the list can be
                    // shorter than roleIds.
                    names = roleIds.Select(id => roles.FirstOrDefault(r => SameId(r.GetValueOrDefault("Id"), id))?.GetValueOrDefault("Name")?.ToString()).OfType<string>().ToList();
                }
                return WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(new Dictionary<string, object?>
                {
                    ["SignupDisabled"] = disabled != null && bool.TryParse(disabled.ToString(), out var off) && off,
                    ["DefaultRoleSet"] = roleIds.Count > 0,
                    ["DefaultRoles"] = names,
                });
            }
            catch (TalteRexException ex) { return ex.GetAPIResult(); }
            catch (Exception ex) { return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message); }
        }

        public async Task<APIResult> SaveBranding(object? obj)
        {
            try
            {
                var request = ReadRequest<SaveBrandingRequestModel>(obj);
                // When Values is missing or isn't a JObject, an empty object goes through
                // CleanBrand instead, so saving then stores whatever CleanBrand makes of an empty
                // object.
                var values = CleanBrand(request?.Values as JObject ?? new JObject());
                // The collection is ensured before the query, in the same way Brand() does it
                // before reading.
                await EnsureBrandingCollection();
                // Serialised before the Saved flag is added further down, so Saved is never
                // stored. Brand() sets it again on every read.
                var text = values.ToString(Formatting.None);
                // The site keeps one row named BrandRowName. If more than one matches, only the
                // first is updated.
                var row = (await Query("OBROVIK_APP_WEBSITE_STUDIO_BRANDING", NameEquals(BrandRowName))).FirstOrDefault();
                // An existing row has only its Values replaced. A new row is inserted under the
                // current user's id.
                var result = row != null
                    ? await Update("OBROVIK_APP_WEBSITE_STUDIO_BRANDING", row["Id"], new Dictionary<string, object?> { ["Values"] = text })
                    : await Insert("OBROVIK_APP_WEBSITE_STUDIO_BRANDING", new Dictionary<string, object?> { ["Name"] = BrandRowName, ["Values"] = text }, await GetUserId());
                // A failed write is returned as it is, and the cache is left in place, so reads
                // keep serving the previous brand.
                if (!result.Success) return result;
                // The cache is cleared only after the write succeeds, so the next Brand() call
                // reloads from the database instead of serving the old values for up to 30
                // seconds.
                lock (_brandLock)
                {
                    _brandVersion++;
                    _brandCache = null;
                }
                // Set on the response only, so the builder can tell right away that these values
                // are now stored.
                values["Saved"] = true;
                return WebsiteStudioAppSuccessCodeExtension.WebsiteStudioApp(SuccessCodes.Get()).DATA_LOADED.GetAPIResult(ToClr(values));
            }
            catch (TalteRexException ex) { return ex.GetAPIResult(); }
            catch (Exception ex) { return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message); }
        }

        private async Task<JObject> Brand()
        {
            // An entry younger than 30 seconds is returned as a deep copy, so changes a caller
            // makes to the result never reach the cache or the other callers that share it.
            if (_brandCache is { } cached && DateTime.UtcNow - cached.Time < TimeSpan.FromSeconds(30))
                return (JObject)cached.Brand.DeepClone();
            long version;
            lock (_brandLock) version = _brandVersion;
            await EnsureBrandingCollection();
            var row = (await Query("OBROVIK_APP_WEBSITE_STUDIO_BRANDING", NameEquals(BrandRowName))).FirstOrDefault();
            JObject brand;
            if (row != null)
            {
                // The stored text is turned back into an object by ParseObject. Saved is added
                // afterwards because the stored text never contains it.
                brand = ParseObject(row.GetValueOrDefault("Values"));
                brand["Saved"] = true;
            }
            else
            {
                // A shop that already has its own branding (the storefront's
                // logos and contact settings) is adopted as it is, instead of
                // the website looking like something else entirely.
                brand = await ShopBrand();
                // Saved false tells the builder that these are the shop's values and that nothing
                // has been saved yet.
                brand["Saved"] = false;
            }
            // The shop fallback is cached as well, so for 30 seconds the shop's branding is served
            // without querying again.
            lock (_brandLock)
            {
                if (version == _brandVersion) _brandCache = (DateTime.UtcNow, brand);
            }
            // The caller receives a copy, and the cached object stays private to this method and
            // SaveBranding.
            return (JObject)brand.DeepClone();
        }
    }
}
