/*
 * Supports the studio's theme handling and site serving. Small static helpers check CSS custom
 * properties, build Google Fonts stylesheet URLs and font stacks, normalise paths and match page
 * routes against request paths. Async helpers wrap the workspace database actions behind Query,
 * Insert, Update and ContentById. Chrome records and role settings are found by case-insensitive
 * Name and then updated or inserted, so repeated calls reuse one row. GetSplashScreen reads the
 * splash page id from the branding row or its cache and renders that page only if it is published,
 * has no route parameters and resolves back to itself; GetTracking returns tracking settings as
 * plain CLR values.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Website.Studio.Extensions;
using TalteRex.App.Website.Studio.Interfaces;

using TalteRex.Abstractions.Providers.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using AngleSharp.Html.Parser;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace TalteRex.App.Website.Studio
{
    public partial class WebsiteStudioApp : TalteRexAppBase, IWebsiteStudioApp
    {
        // Re-emit only declarations that still look like CSS: a valid
        // custom-property name, a short non-empty value with no characters that
        // could close the block or open a new rule.
        private static string? CssDeclaration(string name, string value)
        {
            // The name is checked against CssVarName first, so an invalid name gives null whatever
            // the value.
            if (!CssVarName.IsMatch(name)) return null;
            value = value.Trim();
            // Length is measured after trimming, so an all-whitespace value becomes empty and is
            // dropped, as is anything over 300 characters; for example "  12px " is kept as
            // "12px".
            if (value.Length == 0 || value.Length > 300) return null;
            // Refusing semicolons, braces and angle brackets keeps the output to a single
            // declaration; the returned text has no trailing semicolon.
            if (value.IndexOfAny(new[] { ';', '{', '}', '<', '>' }) >= 0) return null;
            return name + ":" + value;
        }

        // Which Google Fonts stylesheets the theme needs: one per font property
        // (x-widget or format "font") whose saved value is a clean family name
        // (FontName).  A name that matches one of the property's enum presets is
        // skipped.
        internal static List<string> ThemeFontUrls(JObject? schema, JObject values)
        {
            var urls = new List<string>();
            // A null schema, or one without a "properties" object, gives an empty list.
            foreach (var pair in (schema?["properties"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                if (pair.Value is not JObject sub) continue;
                // A property counts as a font if either key says so; property schemas that are not
                // objects were already skipped.
                if (sub.Value<string>("x-widget") != "font" && sub.Value<string>("format") != "font") continue;
                // Missing or non-string values are skipped, which is what makes the non-null
                // assertion on the next line hold.
                if (values[pair.Name] is not JToken value || value.Type != JTokenType.String) continue;
                var family = values.Value<string>(pair.Name)!.Trim();
                if (!FontName.IsMatch(family)) continue;
                // The enum comparison ignores case, so a preset "Arial" also skips a saved
                // "arial".
                if (sub["enum"] is JArray named && named.Any(t =>
                    string.Equals(t.ToString(), family, StringComparison.OrdinalIgnoreCase))) continue;
                // Each run of spaces becomes one plus, so "Open  Sans" gives family=Open+Sans; the
                // weight and italic list is the same for every font.
                var url = "https://fonts.googleapis.com/css?family="
                    + Regex.Replace(family, " +", "+") + ":300,400,500,600,700,400italic,500italic&display=swap";
                // Two properties that pick the same family produce one URL, and first-seen order
                // is kept.
                if (!urls.Contains(url)) urls.Add(url);
            }
            return urls;
        }

        // The value of a font-family var with a system-ui floor, so a misspelt or
        // offline webfont still renders in the system interface stack.
        private static string FontStack(string family)
        {
            // Both kinds of quote are removed before the name is quoted again, so 'Inter' becomes
            // "Inter",system-ui,sans-serif; a blank or quote-only value falls back to the bare
            // system stack.
            var cleaned = family.Replace("\"", "").Replace("'", "").Trim();
            return string.IsNullOrWhiteSpace(cleaned) ? "system-ui,sans-serif" : $"\"{cleaned}\",system-ui,sans-serif";
        }

        private static T? ReadRequest<T>(object? obj) where T : class
        {
            if (obj is null) return null;
            // Accepts a JToken, a System.Text.Json element, a raw JSON string, or any other
            // object, which is first serialised with System.Text.Json; a malformed string throws
            // from JToken.Parse.
            JToken token = obj switch
            {
                JToken jt => jt,
                JsonElement je => JToken.Parse(je.GetRawText()),
                string s => JToken.Parse(s),
                _ => JToken.Parse(System.Text.Json.JsonSerializer.Serialize(obj))
            };

            // Arrays and scalars give null instead of being converted to T.
            if (token.Type != JTokenType.Object) return null;
            return token.ToObject<T>();
        }

        private async Task<string?> UpsertChrome(string collection, string name, string content, bool overwrite, Guid userId)
        {
            // Only the first row matching the case-insensitive Name is used.
            var rows = await Query(collection, NameEquals(name));
            var existing = rows.FirstOrDefault();
            if (existing != null)
            {
                // Without overwrite, an existing record is left unchanged, but its Id is still
                // returned.
                if (overwrite)
                    await Update(collection, existing["Id"], new Dictionary<string, object?> { ["Content"] = content });
                return existing["Id"]?.ToString();
            }
            var id = InsertedId(await Insert(collection, new Dictionary<string, object?>
            {
                ["Name"] = name,
                ["Description"] = "Theme",
                ["Content"] = content
            }, userId));
            // If the insert result has no recognisable id, the row is looked up again by name;
            // this is still null if the insert failed and no row exists.
            if (id is null)
            {
                var created = (await Query(collection, NameEquals(name))).FirstOrDefault();
                id = created?.GetValueOrDefault("Id");
            }
            return id?.ToString();
        }

        private async Task AssignRole(string role, object? pageId, Guid userId)
        {
            // The first settings row whose Name equals the role gets its Page replaced; if there
            // is none, a row is created with both Name and Label set to the role.
            var row = (await Query("OBROVIK_APP_WEBSITE_STUDIO_SETTINGS", NameEquals(role))).FirstOrDefault();
            if (row != null)
                await Update("OBROVIK_APP_WEBSITE_STUDIO_SETTINGS", row["Id"], new Dictionary<string, object?> { ["Page"] = pageId });
            else
                await Insert("OBROVIK_APP_WEBSITE_STUDIO_SETTINGS", new Dictionary<string, object?>
                {
                    ["Name"] = role,
                    ["Label"] = role,
                    ["Page"] = pageId
                }, userId);
        }

        private async Task<string?> RolePageId(string role)
        {
            var row = (await Query("OBROVIK_APP_WEBSITE_STUDIO_SETTINGS", NameEquals(role))).FirstOrDefault();
            // Null when no setting row exists or its Page column is empty; a Guid value comes back
            // as its string form.
            return row?.GetValueOrDefault("Page")?.ToString();
        }

        private async Task<string?> ContentById(string collection, string id)
        {
            // An id that is not a Guid returns null without calling the database.
            if (!Guid.TryParse(id, out var guid)) return null;
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get()
                    .Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel { Collection = collection, Id = guid }
            });
            // Null when the action fails, when its data is not a dictionary, or when the record
            // has no Content.
            return result.Success && result.Data is Dictionary<string, object> dict
                ? dict.GetValueOrDefault("Content")?.ToString() : null;
        }

        // ------------- site serving -------------

        internal static string NormalizePath(string? path)
        {
            // The query string and fragment are dropped, a leading slash is ensured and trailing
            // slashes are removed, but the root stays "/"; for example "about/?x=1" becomes
            // "/about", and null becomes "/".
            var value = (path ?? "").Split('?', '#')[0].Trim();
            if (!value.StartsWith('/')) value = "/" + value;
            while (value.Length > 1 && value.EndsWith('/')) value = value[..^1];
            return value;
        }

        // A page's route is the "route" of its Variables, falling back to /{Slug}.
        private static string RouteOf(Dictionary<string, object?> page)
        {
            // ParseObject turns a missing or malformed Variables column into an empty object, so
            // the Slug fallback is used; that fallback is not normalised.
            var route = ParseObject(page.GetValueOrDefault("Variables")).Value<string>("route");
            return string.IsNullOrWhiteSpace(route)
                ? "/" + page.GetValueOrDefault("Slug")?.ToString()
                : NormalizePath(route);
        }

        internal static Dictionary<string, string>? MatchRoute(string route, string path)
        {
            // Empty parts are removed on both sides, so leading, trailing and doubled slashes do
            // not affect matching.
            var pattern = route.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var target = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < pattern.Length; i++)
            {
                var segment = pattern[i];
                // A braced segment captures the request segment under its inner name, and the
                // capture keys ignore case.
                var optional = segment.StartsWith('{') && segment.EndsWith('}');
                // A {*name} segment takes the rest of the path, unescapes each part, joins them
                // with slashes and ends matching at once; "/docs/{*rest}" against "/docs/a/b%20c"
                // gives rest = "a/b c", and against "/docs" it gives rest = "".
                if (optional && segment.StartsWith("{*"))
                {
                    values[segment[2..^1]] = string.Join('/', target.Skip(i).Select(Uri.UnescapeDataString));
                    return values;
                }
                // A request shorter than the pattern fails, because only the catch-all may match
                // nothing.
                if (i >= target.Length) return null;
                // Literal segments compare without case, so "/Blog/{id}" matches "/blog/42" with
                // id = "42".
                if (optional) values[segment[1..^1]] = Uri.UnescapeDataString(target[i]);
                else if (!string.Equals(segment, target[i], StringComparison.OrdinalIgnoreCase)) return null;
            }
            // Extra request segments make the match fail; a successful match with no placeholders
            // returns an empty dictionary, not null.
            return pattern.Length == target.Length ? values : null;
        }

        private async Task<List<Dictionary<string, object?>>> Query(string collection, List<DatabaseQuerySearchItem> parameters)
        {
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get()
                    .Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    Parameters = parameters,
                    SelectSettings = new SelectSettings { Page = -1, PageSize = -1 }
                }
            });
            // A failed action and an unexpected data shape both give an empty list, so callers see
            // the same result as for no rows.
            return result.Success ? result.Data as List<Dictionary<string, object?>> ?? new() : new();
        }

        private async Task<APIResult> Insert(string collection, Dictionary<string, object?> data, Guid userId) =>
            await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get()
                    .Provider().Database().InsertRecord,
                Data = new InsertRecordModel { Collection = collection, Data = data, UserId = userId }
            });

        // Saving a page row also brings its live version in line, unless syncLive
        // is off.
        private async Task<APIResult> Update(string collection, object id, Dictionary<string, object?> data, bool syncLive = true)
        {
            // Guid.Parse throws if the id's text is not a Guid.
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get()
                    .Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel { Collection = collection, Id = Guid.Parse(id.ToString()!), Data = data }
            });
            // Only successful updates to the pages collection call SyncLiveVersion, which gets the
            // same partial data that was just written.
            if (result.Success && syncLive && collection == "OBROVIK_APP_WEBSITE_STUDIO_PAGES")
                await SyncLiveVersion(id.ToString()!, data);
            return result;
        }

        /// <summary>
        /// The insert action's Data may be a Guid, a Guid string or a row dictionary; any other
        /// shape, or a failed result, gives null.
        /// </summary>
        private static object? InsertedId(APIResult result) => result.Success ? result.Data switch
        {
            Guid g => g,
            string s when Guid.TryParse(s, out var parsed) => parsed,
            Dictionary<string, object?> dict => dict.GetValueOrDefault("Id"),
            _ => null,
        } : null;

        /// <summary>
        /// Each filter builder makes one case-insensitive equality test on a single column.
        /// </summary>
        private static List<DatabaseQuerySearchItem> NameEquals(string name) => new()
        {
            new DatabaseQuerySearchItem { Name = "Name", Value = name, Condition = AttributeCondition.Equal, CaseSensitive = false }
        };

        private static List<DatabaseQuerySearchItem> SlugEquals(string slug) => new()
        {
            new DatabaseQuerySearchItem { Name = "Slug", Value = slug, Condition = AttributeCondition.Equal, CaseSensitive = false }
        };

        private static List<DatabaseQuerySearchItem> CodeEquals(string code) => new()
        {
            new DatabaseQuerySearchItem { Name = "Code", Value = code, Condition = AttributeCondition.Equal, CaseSensitive = false }
        };

        // ------------- values normalisation -------------

        private static bool IsTrue(object? value) => value switch
        {
            bool b => b,
            string s => bool.TryParse(s, out var b) && b,
            // Read the value, not the Newtonsoft runtime type name: support a
            // bool column that lands as a JValue.
            JValue jv => jv.Type == JTokenType.Boolean && jv.Value<bool>(),
            _ => false
        };

        // Id columns can come back as Guid or string in any mix; compare as text
        // so an authored link (a collection value is the related row's Id) isn't
        // missed over a casing or format difference.
        private static bool SameId(object? a, string? b) =>
            a != null && b != null && string.Equals(a.ToString(), b, StringComparison.OrdinalIgnoreCase);

        // Name/Slug columns may hold a non-string JToken; compare textually.
        private static bool SameText(object? a, string? b) =>
            a != null && b != null && string.Equals(a.ToString(), b, StringComparison.OrdinalIgnoreCase);

        private static JToken? ParseToken(object? value)
        {
            // Null, blank text and unparsable JSON all give null rather than throwing; an existing
            // JToken is returned unchanged.
            if (value is null) return null;
            if (value is JToken jt) return jt;
            var str = value.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(str)) return null;
            try { return JToken.Parse(str); } catch (Newtonsoft.Json.JsonException) { return null; }
        }

        /// <summary>
        /// Converts recursively into dictionaries, lists and primitive values so the result holds
        /// no Newtonsoft types; any other token kind becomes its text.
        /// </summary>
        private static object? ToClr(JToken? token) => token switch
        {
            JObject jo => jo.Properties().ToDictionary(p => p.Name, p => ToClr(p.Value)),
            JArray ja  => ja.Select(ToClr).ToList(),
            JValue jv  => jv.Value,
            not null   => token.ToString(),
            _          => null,
        };

        /// <summary>
        /// Any value that is not a JSON object, including an array, gives an empty object, so
        /// callers can read properties without null checks.
        /// </summary>
        private static JObject ParseObject(object? value) => ParseToken(value) as JObject ?? new JObject();

        /// <summary>
        /// Input that is not an array gives an empty list, and array items that are not strings are
        /// dropped.
        /// </summary>
        private static List<string> ParseStrings(object? value) =>
            (ParseToken(value) as JArray)?
                .Where(t => t.Type == JTokenType.String).Select(t => t.Value<string>()!).ToList()
            ?? new List<string>();

        // ------------- naming helpers -------------

        private static string Slugify(string text)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var ch in text.Trim().ToLowerInvariant())
            {
                // Letters and digits are kept in lower case, and each run of other characters
                // becomes one hyphen, never a leading one; "  Hello, World! " gives "hello-world",
                // and non-ASCII letters such as in "Café" are kept.
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
            }
            // A trailing hyphen is trimmed, and text with no letters or digits becomes "page".
            var slug = sb.ToString().Trim('-');
            return slug.Length > 0 ? slug : "page";
        }

        private static string Unique(string wanted, IEnumerable<string?> taken, string joiner = " ")
        {
            // Null entries are ignored and the comparison ignores case.
            var set = new HashSet<string>(taken.Where(t => t != null)!, StringComparer.OrdinalIgnoreCase);
            if (!set.Contains(wanted)) return wanted;
            // Numbering starts at 2; with "Home" and "home 2" taken, wanted "Home" gives "Home 3".
            for (var i = 2; ; i++)
            {
                var candidate = $"{wanted}{joiner}{i}";
                if (!set.Contains(candidate)) return candidate;
            }
        }

        // ------------- live serving -------------

        // Serves the home page to logged-out visitors, so it is anonymous.
        public async Task<APIResult> GetSplashScreen(object obj)
        {
            try
            {
                // A missing or blank splash id still gives a successful result, with Html set to
                // null.
                var pageId = await SplashPageId();
                var html = string.IsNullOrWhiteSpace(pageId) ? null : await RenderSplashPage(pageId);
                return SuccessCodes.Get().WebsiteStudioApp().DATA_LOADED
                    .GetAPIResult(new Dictionary<string, object?> { ["Html"] = html });
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Other exceptions are reported under the generic error code with their message.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        // Uses the cached branding while it is less than 30 seconds old.
        private async Task<string?> SplashPageId()
        {
            // A _brandCache entry less than 30 seconds old answers without any database call.
            if (_brandCache is { } cached && DateTime.UtcNow - cached.Item1 < TimeSpan.FromSeconds(30))
                return cached.Item2.Value<string>("SplashPageId");
            // EnsureBrandingCollection is awaited before the query; the branding row named "site"
            // supplies SplashPageId from its Values JSON.
            await EnsureBrandingCollection();
            var row = (await Query("OBROVIK_APP_WEBSITE_STUDIO_BRANDING", NameEquals("site"))).FirstOrDefault();
            return row == null ? null : ParseObject(row.GetValueOrDefault("Values")).Value<string>("SplashPageId");
        }

        // Renders a published page whose route has no parameters, and only if the
        // site resolves that route back to the same page.
        private async Task<string?> RenderSplashPage(string pageId)
        {
            // Every page is loaded with an empty filter and passed through WithLiveVersions before
            // matching; the match needs the Id to agree as text and IsDraft not to be true.
            var pages = await Query("OBROVIK_APP_WEBSITE_STUDIO_PAGES", new List<DatabaseQuerySearchItem>());
            var page = (await WithLiveVersions(pages)).FirstOrDefault(p =>
                SameId(p.GetValueOrDefault("Id"), pageId) && !IsTrue(p.GetValueOrDefault("IsDraft")));
            if (page == null) return null;
            var route = RouteOf(page);
            // A route with a brace placeholder is refused, since the splash has no request path to
            // fill it from.
            if (route.Contains('{')) return null;
            var site = await ResolveSite(route, null);
            // ResolveSite on that route must return this same page; if it returns another page,
            // nothing is rendered.
            if (site == null || !SameId(site.Page.GetValueOrDefault("Id"), pageId)) return null;
            // RedirectUrl is cleared so the document itself is rendered, with an empty JObject as
            // the third argument; any status other than 200 gives null.
            var (status, html) = await RenderDocument(site with { RedirectUrl = null }, route, new JObject());
            return status == 200 ? html : null;
        }

        public async Task<APIResult> GetTracking(object obj)
        {
            try
            {
                var code = SuccessCodes.Get().WebsiteStudioApp().DATA_LOADED;
                var tracking = await Tracking();
                // Tracking settings pass through ToClr, so the API returns plain dictionaries and
                // values; a null token gives null data.
                return code.GetAPIResult(ToClr(tracking));
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }
    }
}
