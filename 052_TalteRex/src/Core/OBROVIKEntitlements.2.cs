/*
 * Fetches an instance's entitlement list and its workspace fields from an HTTP API and keeps both
 * in memory for five minutes. GetInstanceEntitlements, GetInstanceWorkspaceData and
 * GetInstanceEntitlementByCode each check the cache age and call RefreshInstanceEntitlements when
 * it has expired, so all three share one timestamp. A refresh clears both caches and sends a GET
 * with the instance JWT in a header. On a successful APIResult it parses the same Data payload
 * twice: once into a dictionary of plain .NET values and once into OBROVIKEntitlementItem records.
 * Only a fully successful refresh sets the timestamp, so after a failure the next read tries
 * again.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Core;

public class OBROVIKEntitlements(TalteRexEnvironmentSnapshot env) : IHWSEntitlements
{
    private readonly TalteRexEnvironmentSnapshot _env = env;
    /// <summary>
    /// Lifetime for both instance caches, measured from the last successful refresh.
    /// </summary>
    private readonly TimeSpan _cacheDuration = TimeSpan.FromMinutes(5);

    private System.Collections.Generic.List<OBROVIKEntitlementItem> _instanceEntitlements = [];
    private System.Collections.Generic.Dictionary<string, object?> _instanceWorkspaceData = [];
    private System.Collections.Generic.List<OBROVIKEntitlementItem> _userEntitlements = [];
    /// <summary>
    /// Stays null until a refresh completes, which makes IsInstanceCacheExpired report true.
    /// </summary>
    private DateTime? _lastRefreshInstanceDate = null;

    /// <summary>
    /// Expiry is strict: after a refresh at 10:00:00, a read at exactly 10:05:00 is a hit and one
    /// at 10:05:01 is a miss; a null timestamp short-circuits to expired.
    /// </summary>
    private bool IsInstanceCacheExpired()
    {
        return !_lastRefreshInstanceDate.HasValue
            || DateTime.UtcNow - _lastRefreshInstanceDate > _cacheDuration;
    }

    private void LogInstalledEntitlements(string source)
    {
        if (_instanceEntitlements.Count == 0)
        {
            Console.WriteLine($"[OBROVIKEntitlements] {source}: no entitlements installed");
            return;
        }

        Console.WriteLine($"[OBROVIKEntitlements] {source}: {_instanceEntitlements.Count} entitlement(s) installed:");
        foreach (OBROVIKEntitlementItem e in _instanceEntitlements)
        {
            Console.WriteLine($"[OBROVIKEntitlements]   {e.Code} = {e.Value} ({e.Name})");
        }
    }

    /// <summary>
    /// Returns the field's list itself rather than a copy; a refresh assigns a new list to the
    /// field instead of changing the one already handed out.
    /// </summary>
    public async Task<List<OBROVIKEntitlementItem>> GetInstanceEntitlements()
    {
        var trace = System.Diagnostics.Stopwatch.StartNew();
        var cacheExpired = IsInstanceCacheExpired();
        if (cacheExpired)
        {
            Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.GetInstanceEntitlements cache MISS — refreshing");
            await RefreshInstanceEntitlements();
        }
        else
        {
            Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.GetInstanceEntitlements cache HIT count={_instanceEntitlements.Count} lastRefresh={_lastRefreshInstanceDate:O}");
            LogInstalledEntitlements("cache HIT");
        }

        Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.GetInstanceEntitlements +{trace.ElapsedMilliseconds}ms TOTAL");
        return _instanceEntitlements;
    }

    /// <summary>
    /// Shares the entitlement cache timestamp, so a call here can refresh the entitlement list as a
    /// side effect, and the reverse.
    /// </summary>
    public async Task<System.Collections.Generic.Dictionary<string, object?>> GetInstanceWorkspaceData()
    {
        if (IsInstanceCacheExpired())
        {
            await RefreshInstanceEntitlements();
        }
        return _instanceWorkspaceData;
    }

    public List<OBROVIKEntitlementItem> GetUserEntitlements()
    {
        return _userEntitlements;
    }

    public async Task RefreshInstanceEntitlements()
    {
        var trace = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Both caches are emptied first so that the early returns below leave empty results,
            // not data from an earlier refresh.
            _instanceEntitlements = [];
            _instanceWorkspaceData = [];

            string instanceId = _env.InstanceId;
            string instanceJwt = _env.InstanceJwt;

            // With no instance id or JWT there is nothing to request; the timestamp is left
            // unchanged, so each later read tries again.
            if (string.IsNullOrWhiteSpace(instanceId)
                || string.IsNullOrWhiteSpace(instanceJwt))
            {
                Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.RefreshInstanceEntitlements SKIP no instanceId/jwt +{trace.ElapsedMilliseconds}ms");
                return;
            }

            string url = _env.ApiBaseUrl + "/api/v1/instance/entitlements";
            Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.RefreshInstanceEntitlements HTTP GET {url}");

            // A new client is made for each refresh; when the 5-second timeout runs out, the
            // request throws, and the catch below handles it.
            using var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(5)
            };

            http.DefaultRequestHeaders.Add("X-OBROVIK-Token", instanceJwt);

            var response = await http.GetAsync(url);
            var json = await response.Content.ReadAsStringAsync();

            Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.RefreshInstanceEntitlements HTTP {(int)response.StatusCode} +{trace.ElapsedMilliseconds}ms");

            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.RefreshInstanceEntitlements HTTP failed +{trace.ElapsedMilliseconds}ms");
                Console.WriteLine($"[OBROVIKEntitlements] Request failed with non-success status code");
                return;
            }

            // A malformed body makes Deserialize throw, which ends in the catch block with empty
            // caches.
            var result = System.Text.Json.JsonSerializer.Deserialize<APIResult>(json);

            if (result == null || !result.Success || result.Data == null)
            {
                Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.RefreshInstanceEntitlements API unsuccessful Success={result?.Success} Data={(result?.Data == null ? "null" : "present")} ErrorCode={result?.ErrorCode} +{trace.ElapsedMilliseconds}ms");
                Console.WriteLine($"[OBROVIKEntitlements] API result unsuccessful — Success={result?.Success}, Data={(result?.Data == null ? "null" : "present")}, Message={result?.Message}, ErrorCode={result?.ErrorCode}");
                return;
            }

            // Both parses read the same Data value; the timestamp is set only after both succeed,
            // so a throw in either leaves the cache expired.
            _instanceWorkspaceData = ParseWorkspaceData(result.Data);
            _instanceEntitlements = ParseEntitlementsFromData(result.Data);
            _lastRefreshInstanceDate = DateTime.UtcNow;
            Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.RefreshInstanceEntitlements OK entitlements={_instanceEntitlements.Count} +{trace.ElapsedMilliseconds}ms TOTAL");

            LogInstalledEntitlements("refresh OK");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AuthTrace] OBROVIKEntitlements.RefreshInstanceEntitlements EXCEPTION {ex.GetType().Name}: {ex.Message} +{trace.ElapsedMilliseconds}ms");
            Console.WriteLine($"[OBROVIKEntitlements] RefreshInstanceEntitlements failed: {ex.Message}");
            // The caches are cleared again because the exception may come after
            // _instanceWorkspaceData was already assigned from this response.
            _instanceEntitlements = [];
            _instanceWorkspaceData = [];
        }
    }

    public DateTime? GetLastRefreshInstanceDate()
    {
        return _lastRefreshInstanceDate;
    }

    /// <summary>
    /// Matches codes without regard to case and returns the first match when codes repeat, or null
    /// when none match.
    /// </summary>
    public async Task<OBROVIKEntitlementItem?> GetInstanceEntitlementByCode(string code)
    {
        if (IsInstanceCacheExpired())
        {
            await RefreshInstanceEntitlements();
        }

        return _instanceEntitlements.FirstOrDefault(x =>
            x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// When System.Text.Json deserializes into an object-typed property it yields a JsonElement;
    /// any other type is turned back into JSON text and parsed, and a null ToString result becomes
    /// an empty object.
    /// </summary>
    private static Dictionary<string, object?> ParseWorkspaceData(object data)
    {
        if (data is System.Text.Json.JsonElement element)
        {
            return ParseWorkspaceObject(element);
        }

        using var doc = System.Text.Json.JsonDocument.Parse(data.ToString() ?? "{}");
        return ParseWorkspaceObject(doc.RootElement);
    }

    /// <summary>
    /// Only a JSON object produces entries; top-level keys are looked up without regard to case,
    /// but nested dictionaries built by ConvertJsonObject use the default case-sensitive comparer.
    /// </summary>
    private static Dictionary<string, object?> ParseWorkspaceObject(System.Text.Json.JsonElement element)
    {
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return [];
        }

        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in element.EnumerateObject())
        {
            // Entitlements are parsed separately
            if (p.NameEquals("Entitlements"))
            {
                continue;
            }
            result[p.Name] = ConvertJsonElement(p.Value);
        }
        return result;
    }

    /// <summary>
    /// Recursively maps JSON to .NET values: 42 becomes a long, while 1.5 or 1e20 (too large for
    /// Int64) become doubles; arrays become List&lt;object?&gt; and objects become dictionaries.
    /// </summary>
    private static object? ConvertJsonElement(System.Text.Json.JsonElement element)
    {
        return element.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Object => ConvertJsonObject(element),
            System.Text.Json.JsonValueKind.Array => element.EnumerateArray()
                .Select(ConvertJsonElement).ToList(),
            System.Text.Json.JsonValueKind.String => element.GetString() ?? "",
            System.Text.Json.JsonValueKind.Number => element.TryGetInt64(out var l)
                ? (object)l : element.GetDouble(),
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Null => null,
            _ => element.ToString()
        };
    }

    /// <summary>
    /// If a JSON object repeats a key, the later value overwrites the earlier one.
    /// </summary>
    private static Dictionary<string, object?> ConvertJsonObject(System.Text.Json.JsonElement element)
    {
        var result = new Dictionary<string, object?>();
        foreach (var p in element.EnumerateObject())
        {
            result[p.Name] = ConvertJsonElement(p.Value);
        }
        return result;
    }

    private static List<OBROVIKEntitlementItem> ParseEntitlementsFromData(object data)
    {
        if (data is System.Text.Json.JsonElement element)
        {
            return ParseEntitlementsFromJsonElement(element);
        }

        using var doc = System.Text.Json.JsonDocument.Parse(data.ToString() ?? "{}");
        return ParseEntitlementsFromJsonElement(doc.RootElement);
    }

    /// <summary>
    /// Accepts either a bare array or an object holding "Entitlements" or else "PlanEntitlements";
    /// if both are present, "Entitlements" wins, and any other shape gives an empty list.
    /// </summary>
    private static List<OBROVIKEntitlementItem> ParseEntitlementsFromJsonElement(System.Text.Json.JsonElement element)
    {
        if (element.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            return ParseEntitlementsArray(element);
        }

        if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (element.TryGetProperty("Entitlements", out var entitlements))
            {
                return ParseEntitlementsArray(entitlements);
            }

            if (element.TryGetProperty("PlanEntitlements", out var planEntitlements))
            {
                return ParseEntitlementsArray(planEntitlements);
            }
        }

        return [];
    }

    private static List<OBROVIKEntitlementItem> ParseEntitlementsArray(System.Text.Json.JsonElement entitlements)
    {
        var result = new List<OBROVIKEntitlementItem>();

        // A present but non-array value, such as null, gives an empty list rather than an error.
        if (entitlements.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return result;
        }

        foreach (System.Text.Json.JsonElement item in entitlements.EnumerateArray())
        {
            // Each field accepts two spellings and checks them in the order given, so
            // "EntitlementCode" takes priority over "Code".
            string code = ReadStringProperty(item, "EntitlementCode", "Code");
            string value = ReadStringProperty(item, "EntitlementValue", "Value");
            string name = ReadStringProperty(item, "Name", "EntitlementName");

            // Items without a code are dropped. For example, {"Code":"seats","Value":10} yields
            // Code "seats", Value "10" and Name "seats", because a missing name falls back to the
            // code.
            if (!string.IsNullOrWhiteSpace(code))
            {
                result.Add(new OBROVIKEntitlementItem
                {
                    Code = code,
                    Value = value,
                    Name = string.IsNullOrWhiteSpace(name) ? code : name,
                });
            }
        }

        return result;
    }

    /// <summary>
    /// The first property name that exists decides the result, even when its value is null. Calling
    /// TryGetProperty on an array item that is not an object throws, and
    /// RefreshInstanceEntitlements catches that and ends with empty caches.
    /// </summary>
    private static string ReadStringProperty(System.Text.Json.JsonElement element, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
        {
            if (element.TryGetProperty(name, out var prop))
            {
                return prop.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.String => prop.GetString() ?? "",
                    System.Text.Json.JsonValueKind.Number => prop.GetRawText(),
                    System.Text.Json.JsonValueKind.True => "true",
                    System.Text.Json.JsonValueKind.False => "false",
                    _ => prop.ToString(),
                };
            }
        }

        return "";
    }
}
