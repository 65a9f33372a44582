/*
 * Keeps the instance's entitlement list and its other workspace values in memory for five minutes,
 * and reloads them when asked from one of three places. Every read goes through
 * IsInstanceCacheExpired and, when that reports expiry, through RefreshInstanceEntitlements. In
 * standalone mode the refresh asks the Cloud Console action and falls back to the local
 * entitlements file; otherwise it calls the registry API with the instance token. All three
 * sources feed the same JSON parsers, which split the payload into coded entitlement items and the
 * remaining top-level properties. An async-local flag marks the Cloud Console read, so calls made
 * back into this object during it answer from the values already held.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Internal;
using TalteRex.Core.Installation;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Core
{
    public partial class OBROVIKEntitlements : IHWSEntitlements
    {
        /// <summary>
        /// Supplies the instance id, the instance JWT and the registry base URL for the refresh
        /// outside standalone mode.
        /// </summary>
        private readonly TalteRexEnvironmentSnapshot _env;
        /// <summary>
        /// Each refresh replaces this list wholesale and never edits it in place, so a list already
        /// handed to a caller keeps its old contents.
        /// </summary>
        private List<OBROVIKEntitlementItem> _instanceEntitlements;
        /// <summary>
        /// Top-level properties of the last payload other than Entitlements, keyed without regard
        /// to case.
        /// </summary>
        private Dictionary<string, object> _instanceWorkspaceData;
        /// <summary>
        /// Null until a refresh records a date, which makes IsInstanceCacheExpired report expiry on
        /// the first call.
        /// </summary>
        private DateTime? _lastRefreshInstanceDate;
        /// <summary>
        /// Also used as the lifetime of a successfully read Organization plan catalogue.
        /// </summary>
        private readonly TimeSpan _cacheDuration = TimeSpan.FromMinutes(5);

        // Set on the task that is reading platform values from dorravel.workspace.cloud.console.
        // Read/process actions must return resolved caller values from that task; resolving the
        // caller again here would recursively ask Cloud Console for its own values.
        private static readonly AsyncLocal<bool> _readingCloudConsole = new AsyncLocal<bool>();

        // Cloud Console component that supplies the platform values — the same provider for an
        // Instance and for a Workspace Console, since only it knows its caller. Absent in a plain
        // instance gateway, whose values were installed as a snapshot instead.
        private const string CloudConsoleInstanceEntitlementsAction = "OBROVIK_APP_CLOUD_CONSOLE_GET_INSTANCE_ENTITLEMENTS";
        /// <summary>
        /// Null when constructed without services; then the Cloud Console read and every
        /// Organization layer are skipped.
        /// </summary>
        private readonly IServiceProvider? _services;

        /// <summary>
        /// Fields start empty, and no refresh date is set yet, so the first read of any value
        /// triggers a refresh.
        /// </summary>
        public OBROVIKEntitlements(TalteRexEnvironmentSnapshot env, IServiceProvider? services = null)
        {
            _env = env;
            _services = services;
            _instanceEntitlements = new List<OBROVIKEntitlementItem>();
            _instanceWorkspaceData = new Dictionary<string, object>();
            _lastRefreshInstanceDate = null;
            _userEntitlements = new List<OBROVIKEntitlementItem>();
        }

        /// <summary>
        /// Reports whether the held values must be reloaded before they are returned.
        /// </summary>
        private bool IsInstanceCacheExpired()
        {
            // While this instance is platform data it is the SOURCE of the values, not a
            // consumer of them. Expiring its cache in that window would send it to fetch
            // its own endpoint — itself again — which is the recursion the console endpoint
            // breaks. Keep the values it already has and answer from them.
            if (_readingCloudConsole.Value)
            {
                return false;
            }

            if (_lastRefreshInstanceDate.HasValue)
            {
                var elapsed = DateTime.UtcNow - (_lastRefreshInstanceDate);
                if (elapsed == null)
                    return false;
                // The comparison is strictly greater than five minutes: values refreshed four
                // minutes ago are served as held, and values refreshed six minutes ago trigger a
                // refresh.
                return elapsed > _cacheDuration;
            }
            // No refresh date has been recorded yet, or no refresh so far has recorded one, so the
            // values are reloaded.
            return true;
        }

        /// <summary>
        /// Writes the held entitlements to the console, one line each, tagged with the source they
        /// came from.
        /// </summary>
        private void LogInstalledEntitlements(string source)
        {
            if (_instanceEntitlements.Count == 0)
            {
                Console.WriteLine($"[OBROVIKEntitlements] {source}: no entitlements installed");
                return;
            }

            Console.WriteLine($"[OBROVIKEntitlements] {source}: {_instanceEntitlements.Count} entitlement(s) installed:");
            foreach (var e in _instanceEntitlements)
            {
                Console.WriteLine($"[OBROVIKEntitlements]   {e.Code} = {e.Value} ({e.Name})");
            }
        }

        /// <summary>
        /// Returns the held entitlement list, refreshing it first when the cache has expired; after
        /// a failed refresh this is the empty list that the refresh left behind.
        /// </summary>
        public async Task<List<OBROVIKEntitlementItem>> GetInstanceEntitlements()
        {
            var trace = System.Diagnostics.Stopwatch.StartNew();
            var needsRefresh = IsInstanceCacheExpired();
            if (needsRefresh)
            {
                Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.GetInstanceEntitlements cache MISS — refreshing");
                await RefreshInstanceEntitlements();
            }
            else
            {
                // Trace the cached entitlements
                Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.GetInstanceEntitlements cache HIT count={_instanceEntitlements.Count} lastRefresh={_lastRefreshInstanceDate:O}");
                LogInstalledEntitlements("cache HIT");
            }
            Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.GetInstanceEntitlements +{trace.ElapsedMilliseconds}ms TOTAL");
            // The field itself is returned, not a copy.
            return _instanceEntitlements;
        }

        /// <summary>
        /// Uses the same expiry check as the entitlement list, because one refresh fills both
        /// fields.
        /// </summary>
        public async Task<Dictionary<string, object>> GetInstanceWorkspaceData()
        {
            if (IsInstanceCacheExpired())
            {
                await RefreshInstanceEntitlements();
            }

            return _instanceWorkspaceData;
        }

        private List<OBROVIKEntitlementItem> _userEntitlements;

        /// <summary>
        /// Returns the list created in the constructor; nothing here adds to it.
        /// </summary>
        public List<OBROVIKEntitlementItem> GetUserEntitlements()
        {
            return _userEntitlements;
        }

        /// <summary>
        /// Reloads both fields from the source that applies. Exceptions are caught and leave both
        /// fields empty, so callers never see the failure itself.
        /// </summary>
        public async Task RefreshInstanceEntitlements()
        {
            var trace = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Standalone mode asks dorravel.workspace.cloud.console first and falls back
                // to the entitlements file.
                if (StandaloneMode.IsActive)
                {
                    // LoadCloudConsoleEntitlements fills both fields itself when it returns true.
                    // Only on false are the fields reset before the file is read, so nothing from
                    // an earlier load survives.
                    if (!await LoadCloudConsoleEntitlements())
                    {
                        _instanceEntitlements = new List<OBROVIKEntitlementItem>();
                        _instanceWorkspaceData = new Dictionary<string, object>();
                        LoadStandaloneEntitlements();
                    }
                    // Set whether the values came from Cloud Console, from the file or from
                    // nothing, so a missing file is not looked for again until five minutes pass.
                    _lastRefreshInstanceDate = DateTime.UtcNow;
                    return;
                }

                // Cleared before the request so that any early return or failure below leaves
                // empty values, not stale ones.
                _instanceEntitlements = new List<OBROVIKEntitlementItem>();
                _instanceWorkspaceData = new Dictionary<string, object>();
                var instanceId = _env.InstanceId;
                var obrovikToken = _env.InstanceJwt;

                if (string.IsNullOrWhiteSpace(instanceId) ||
                    string.IsNullOrWhiteSpace(obrovikToken))
                {
                    Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.RefreshInstanceEntitlements SKIP no instanceId/jwt +{trace.ElapsedMilliseconds}ms");
                    // Returns without recording a refresh date, so the next read tries again.
                    return;
                }

                var apiBaseUrl = RegistryEndpoint.BaseUrl(_env.ApiBaseUrl, "RefreshInstanceEntitlements");

                string url = apiBaseUrl + "/api/v1/instance/entitlements";

                Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.RefreshInstanceEntitlements HTTP GET {url}");
                // Uses a five-second timeout; a timeout surfaces as an exception and lands in the
                // catch below, leaving the values empty.
                using var http = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) };
                // The instance JWT is sent in this header rather than as a bearer token.
                http.DefaultRequestHeaders.Add("X-OBROVIK-Token", obrovikToken);

                var response = await http.GetAsync(url);
                var raw = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.RefreshInstanceEntitlements HTTP {(int)response.StatusCode} +{trace.ElapsedMilliseconds}ms");
                if (response.IsSuccessStatusCode)
                {
                    // The body is read as an APIResult envelope whose Data carries both the
                    // entitlements and the workspace values.
                    var wrap = JsonSerializer.Deserialize<APIResult>(raw);
                    if (wrap != null && wrap.Success && wrap.Data != null)
                    {
                        _instanceWorkspaceData = ParseWorkspaceData(wrap.Data);
                        _instanceEntitlements = ParseEntitlementsFromData(wrap.Data);
                        // The refresh date is recorded only here, after a successful and
                        // well-formed response. Any other outcome leaves it unchanged, so the next
                        // read refreshes again.
                        _lastRefreshInstanceDate = DateTime.UtcNow;
                        Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.RefreshInstanceEntitlements OK entitlements={_instanceEntitlements.Count} +{trace.ElapsedMilliseconds}ms TOTAL");
                        LogInstalledEntitlements("refresh OK");
                    }
                    else
                    {
                        Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.RefreshInstanceEntitlements API unsuccessful Success={wrap?.Success} Data={(wrap?.Data == null ? "null" : "present")} ErrorCode={wrap?.ErrorCode} +{trace.ElapsedMilliseconds}ms");
                        Console.WriteLine($"[OBROVIKEntitlements] API result unsuccessful — Success={wrap?.Success}, Data={(wrap?.Data == null ? "null" : "present")}, Message={wrap?.Message}, ErrorCode={wrap?.ErrorCode}");
                    }
                }
                else
                {
                    Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.RefreshInstanceEntitlements HTTP failed +{trace.ElapsedMilliseconds}ms");
                    Console.WriteLine($"[OBROVIKEntitlements] Request failed with non-success status code");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.RefreshInstanceEntitlements EXCEPTION {ex.GetType().Name}: {ex.Message} +{trace.ElapsedMilliseconds}ms");
                Console.WriteLine($"[OBROVIKEntitlements] RefreshInstanceEntitlements failed: {ex.Message}");
                // Any exception, including a timeout or malformed JSON, leaves both fields empty.
                _instanceEntitlements = new List<OBROVIKEntitlementItem>();
                _instanceWorkspaceData = new Dictionary<string, object>();
            }
        }

        public DateTime? GetLastRefreshInstanceDate()
        {
            return _lastRefreshInstanceDate;
        }

        /// <summary>
        /// Looks up one entitlement by code without regard to case, after refreshing if needed, and
        /// returns null when the code is absent. For example, "seats" matches an item stored as
        /// "SEATS".
        /// </summary>
        public async Task<OBROVIKEntitlementItem?> GetInstanceEntitlementByCode(string code)
        {
            if (IsInstanceCacheExpired())
            {
                await RefreshInstanceEntitlements();
            }

                
            return _instanceEntitlements
                .FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Platform values from dorravel.workspace.cloud.console — the same component in
        /// every place that runs a caller, so there is no environment to forget. Returns
        /// false when the component is not installed or reports nothing, and the caller falls
        /// back to entitlements.json (the pre-publish state, and where the console itself runs).
        /// </summary>
        private async Task<bool> LoadCloudConsoleEntitlements()
        {
            // Without a service provider no action can be dispatched.
            if (_services == null)
            {
                return false;
            }

            // The action must be registered under exactly this name; the comparison is
            // case-sensitive.
            var installed = ComponentStore.GetAllActions()
                .Any(a => a.Name == CloudConsoleInstanceEntitlementsAction);
            if (!installed)
            {
                return false;
            }

            // Set before dispatching, so that if the Cloud Console action calls back into this
            // object it gets the held values and no Organization layers instead of starting
            // another refresh. The finally block clears the flag on every path.
            _readingCloudConsole.Value = true;
            try
            {
                var dispatcher = _services.GetRequiredService<ICoreActionDispatcher>();
                // Dispatched as the core caller rather than as the current user.
                var wrap = await dispatcher.RunAction(
                    new ActionCallerContext(CallerType.Component, "OBROVIK_CORE"),
                    new TalteRexComponentActionRequest { Action = CloudConsoleInstanceEntitlementsAction }
                );

                if (!wrap.Success || wrap.Data == null)
                {
                    Console.WriteLine($"[OBROVIKEntitlements] Cloud Console values not read ({wrap.ErrorCode}) — using entitlements.json.");
                    return false;
                }

                // The action may return a JsonElement or any other object; another object is
                // serialized to a JsonElement so the same parsers apply.
                var element = wrap.Data is JsonElement element0
                    ? element0
                    : JsonSerializer.SerializeToElement(wrap.Data);
                // Both fields are replaced together, and only after the action succeeded.
                _instanceWorkspaceData = ParseWorkspaceObject(element);
                _instanceEntitlements = ParseEntitlementsFromJsonElement(element);
                LogInstalledEntitlements("Cloud Console");
                return true;
            }
            catch (Exception ex)
            {
                // A thrown exception is treated as nothing reported, and the caller falls back to
                // the file.
                Console.WriteLine($"[OBROVIKEntitlements] Cloud Console values not read: {ex.Message} — using entitlements.json.");
                return false;
            }
            finally
            {
                _readingCloudConsole.Value = false;
            }
        }

        /// <summary>
        /// Reads the entitlements file named by standalone mode. When the file is missing it
        /// returns without touching the fields, which the caller has already emptied.
        /// </summary>
        private void LoadStandaloneEntitlements()
        {
            var path = StandaloneMode.EntitlementsFile;
            if (path == null || !File.Exists(path))
            {
                // Absence reads as zero limits for everything: features and resources
                // are capped at their currently-enforced values and metered operations
                // refuse. Never an open allowance.
                Console.WriteLine($"[Standalone] WARNING: entitlements file not found ({path ?? "OBROVIK_SEED_DIR not set"}) — plan limits are not granted.");
                return;
            }

            try
            {
                // Trailing commas and comments are accepted, so a hand-edited file still parses.
                using var document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                });
                // The same root element feeds both parsers: its Entitlements array becomes the
                // items, and its other properties become workspace values.
                _instanceWorkspaceData = ParseWorkspaceObject(document.RootElement);
                _instanceEntitlements = ParseEntitlementsFromJsonElement(document.RootElement);
                Console.WriteLine($"[Standalone] Entitlements read from {path}: {_instanceEntitlements.Count} item(s).");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Standalone] WARNING: entitlements file {path} could not be read: {ex.Message} — plan limits are not granted.");
                _instanceEntitlements = new List<OBROVIKEntitlementItem>();
                _instanceWorkspaceData = new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Turns the API's Data into workspace values. A JsonElement is used directly; any other
        /// object is parsed from its ToString text, with "{}" when that is null.
        /// </summary>
        private static Dictionary<string, object> ParseWorkspaceData(object data)
        {
            if (data is JsonElement root)
            {
                return ParseWorkspaceObject(root);
            }

            using var document = JsonDocument.Parse(data.ToString() ?? "{}");
            return ParseWorkspaceObject(document.RootElement);
        }

        /// <summary>
        /// Copies every top-level property except Entitlements. The name match is exact, so a
        /// property spelled with different case is kept. A root that is not an object gives an
        /// empty dictionary.
        /// </summary>
        private static Dictionary<string, object> ParseWorkspaceObject(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return new Dictionary<string, object>();
            }

            var data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in element.EnumerateObject())
            {
                if (!prop.NameEquals("Entitlements"))
                {
                    // Because the dictionary ignores case, a later property whose name differs
                    // only in case overwrites the earlier one.
                    data[prop.Name] = ConvertJsonElement(prop.Value)!;
                }
            }
            return data;
        }

        /// <summary>
        /// Converts a JSON value into plain .NET values: objects become dictionaries, arrays become
        /// lists, and JSON null becomes null.
        /// </summary>
        private static object? ConvertJsonElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    // Nested dictionaries compare keys with case, unlike the top-level one.
                    var obj = new Dictionary<string, object?>();
                    foreach (var prop in element.EnumerateObject())
                    {
                        obj[prop.Name] = ConvertJsonElement(prop.Value);
                    }
                    return obj;
                case JsonValueKind.Array:
                    return element.EnumerateArray().Select(ConvertJsonElement).ToList();
                case JsonValueKind.String:
                    return element.GetString() ?? "";
                case JsonValueKind.Number:
                    // Whole numbers that fit in a long stay long, and others become double: 42
                    // gives 42L, while 2.5 and 1e30 give doubles.
                    if (element.TryGetInt64(out var l)) return l;
                    return element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                    return null;
                default:
                    return element.ToString();
            }
        }

        /// <summary>
        /// Uses the same split as ParseWorkspaceData: a JsonElement directly, anything else through
        /// its ToString text.
        /// </summary>
        private static List<OBROVIKEntitlementItem> ParseEntitlementsFromData(object data)
        {
            if (data is JsonElement element)
            {
                return ParseEntitlementsFromJsonElement(element);
            }

            using var document = JsonDocument.Parse(data.ToString() ?? "{}");
            return ParseEntitlementsFromJsonElement(document.RootElement);
        }

        /// <summary>
        /// Accepts a bare array, or an object holding the array under Entitlements, or under
        /// PlanEntitlements when Entitlements is absent. Property names must match exactly, and any
        /// other shape gives an empty list.
        /// </summary>
        private static List<OBROVIKEntitlementItem> ParseEntitlementsFromJsonElement(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Array)
            {
                return ParseEntitlementsArray(element);
            }

            if (element.ValueKind == JsonValueKind.Object)
            {
                if (element.TryGetProperty("Entitlements", out var entitlementsFromEntitlements))
                {
                    // Entitlements wins even when it is not an array; the result is then empty and
                    // PlanEntitlements is not consulted.
                    return ParseEntitlementsArray(entitlementsFromEntitlements);
                }

                if (element.TryGetProperty("PlanEntitlements", out var planEntitlements))
                {
                    return ParseEntitlementsArray(planEntitlements);
                }
            }

            return new List<OBROVIKEntitlementItem>();
        }

        /// <summary>
        /// Builds one item per array element that has a non-blank code; input that is not an array
        /// gives an empty list.
        /// </summary>
        private static List<OBROVIKEntitlementItem> ParseEntitlementsArray(JsonElement entitlements)
        {
            var list = new List<OBROVIKEntitlementItem>();

            if (entitlements.ValueKind != JsonValueKind.Array)
            {
                return list;
            }

            foreach (var entitlement in entitlements.EnumerateArray())
            {
                // Either spelling is accepted, with the first listed preferred. For example,
                // {"Code":"SEATS","EntitlementValue":25} gives code SEATS and value "25".
                var code = ReadStringProperty(entitlement, "EntitlementCode", "Code");
                var value = ReadStringProperty(entitlement, "EntitlementValue", "Value");
                var name = ReadStringProperty(entitlement, "Name", "EntitlementName");

                // Elements without a code are skipped. Duplicate codes are all kept, and lookups
                // by code return the first.
                if (!string.IsNullOrWhiteSpace(code))
                {
                    // A blank name falls back to the code, so every item has a name to show.
                    list.Add(new OBROVIKEntitlementItem
                    {
                        Code = code,
                        Value = value,
                        Name = string.IsNullOrWhiteSpace(name) ? code : name
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Returns the first named property that exists, as text, or an empty string when none
        /// exists. A property that is present but empty still wins over later names.
        /// </summary>
        private static string ReadStringProperty(JsonElement element, params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                if (!element.TryGetProperty(propertyName, out var property))
                {
                    continue;
                }

                // Numbers keep their raw text, so 10.50 stays "10.50"; booleans become "true" or
                // "false"; any other kind goes through ToString.
                return property.ValueKind switch
                {
                    JsonValueKind.String => property.GetString() ?? "",
                    JsonValueKind.Number => property.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => property.ToString()
                };
            }

            return "";
        }
    }
}
