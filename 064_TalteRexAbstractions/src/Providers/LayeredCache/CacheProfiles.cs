/*
 * The tiers behind each CacheProfile (CacheProfiles.Get), the payload a cached query stores
 * (CachedQueryPayload) and the JSON form entries take in the distributed tier (CachePayloadSerializer).
 */
using System.Text.Json;

namespace TalteRex.Abstractions.Providers.LayeredCache;

/// <summary>One tier of a profile: its time to live (null: no expiry) and whether entries are invalidated by version keys.</summary>
public sealed class CacheTierSettings
{
    public TimeSpan? Ttl { get; init; }
    public bool UsesVersionInvalidation { get; init; }
}

/// <summary>The tiers a profile uses; a null tier is skipped.</summary>
public sealed class CacheProfileDefinition
{
    public CacheTierSettings? L1 { get; init; }
    public CacheTierSettings? L2 { get; init; }
}

public static class CacheProfiles
{
    /// <summary>The profile metadata entries (collection information, definitions) are stored under.</summary>
    public static CacheProfile MetaProfile => CacheProfile.Meta;

    private static readonly Dictionary<CacheProfile, CacheProfileDefinition> Definitions = new()
    {
        [CacheProfile.None] = new(),
        [CacheProfile.Disabled] = new(),
        [CacheProfile.Volatile] = new() { L1 = new() { Ttl = TimeSpan.FromSeconds(30) } },
        [CacheProfile.Standard] = new()
        {
            L1 = new() { Ttl = TimeSpan.FromMinutes(5), UsesVersionInvalidation = true },
            L2 = new() { Ttl = TimeSpan.FromMinutes(30), UsesVersionInvalidation = true }
        },
        [CacheProfile.Reference] = new()
        {
            L1 = new() { Ttl = TimeSpan.FromHours(1), UsesVersionInvalidation = true },
            L2 = new() { Ttl = TimeSpan.FromHours(12), UsesVersionInvalidation = true }
        },
        [CacheProfile.Meta] = new()
        {
            L1 = new() { Ttl = TimeSpan.FromMinutes(10), UsesVersionInvalidation = true },
            L2 = new() { Ttl = TimeSpan.FromHours(1), UsesVersionInvalidation = true }
        },
        [CacheProfile.Version] = new() { L1 = new(), L2 = new() }
    };

    public static CacheProfileDefinition Get(CacheProfile profile) =>
        Definitions.TryGetValue(profile, out var definition) ? definition : new CacheProfileDefinition();

    /// <summary>A profile name as stored in collection information, ignoring case; blank or unknown text is None.</summary>
    public static CacheProfile Parse(string? raw) =>
        Enum.TryParse(raw?.Trim(), true, out CacheProfile profile) && Enum.IsDefined(profile) ? profile : CacheProfile.None;
}

/// <summary>The rows and paging meta of one cached query.</summary>
public sealed class CachedQueryPayload
{
    public List<Dictionary<string, object?>> Records { get; set; } = [];
    public object? Meta { get; set; }

    public CachedQueryPayload() { }

    public CachedQueryPayload(object? records, object? meta)
    {
        Records = records switch
        {
            null => [],
            List<Dictionary<string, object?>> list => list,
            IEnumerable<IDictionary<string, object?>> rows => rows.Select(r => new Dictionary<string, object?>(r)).ToList(),
            _ => CachePayloadSerializer.Deserialize(CachePayloadSerializer.Serialize(records), true) ?? []
        };
        Meta = meta;
    }
}

/// <summary>
/// Typed entries are written as {"Type": runtime type name, "Value": json}; reading checks the envelope
/// and, when tolerant, also takes the plain JSON of the type.
/// </summary>
public static class CachePayloadSerializer
{
    /// <summary>
    /// Values of other types than JSON has (dates, ids, exact numbers, bytes) are written with
    /// their type, so a cached row reads back with the same values a fresh read gives.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { Converters = { new TypedValueConverter() } };

    public static string Serialize(object? value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Rows from JSON; with toClrValues each value becomes its stored type, or a string, number, bool, list, dictionary or null.</summary>
    public static List<Dictionary<string, object?>>? Deserialize(string json, bool toClrValues)
    {
        var rows = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(json);
        return rows?.Select(row => row.ToDictionary(kv => kv.Key, kv => toClrValues ? ToClr(kv.Value) : kv.Value)).ToList();
    }

    public static string SerializeTyped<T>(T value) =>
        JsonSerializer.Serialize(new Dictionary<string, object?> { ["Type"] = value?.GetType().FullName, ["Value"] = value }, Options);

    public static T? DeserializeTyped<T>(string json, bool tolerantOfPlainTypedJson)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("Type", out _) && root.TryGetProperty("Value", out var value))
        {
            return value.Deserialize<T>(Options);
        }

        return tolerantOfPlainTypedJson ? root.Deserialize<T>(Options) : default;
    }

    private static object? ToClr(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => element.EnumerateArray().Select(ToClr).ToList(),
        JsonValueKind.Object when element.TryGetProperty(TypedValueConverter.TypeKey, out var type)
            && element.TryGetProperty(TypedValueConverter.ValueKey, out var typed) => TypedValueConverter.Restore(type.GetString(), typed),
        JsonValueKind.Object => element.EnumerateObject().ToDictionary(p => p.Name, p => ToClr(p.Value)),
        _ => null
    };

    /// <summary>Writes {"$type": name, "$value": text} for the types below; reads it back.</summary>
    private sealed class TypedValueConverter : System.Text.Json.Serialization.JsonConverter<object>
    {
        internal const string TypeKey = "$type";
        internal const string ValueKey = "$value";

        public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            return ToClr(document.RootElement.Clone());
        }

        public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
        {
            string? type = value switch
            {
                DateTime => "DateTime",
                DateTimeOffset => "DateTimeOffset",
                Guid => "Guid",
                decimal => "Decimal",
                int => "Int32",
                short => "Int16",
                float => "Single",
                byte[] => "Bytes",
                TimeSpan => "TimeSpan",
                _ => null,
            };
            if (type is null)
            {
                JsonSerializer.Serialize(writer, value, value.GetType(), options);
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(TypeKey, type);
            writer.WritePropertyName(ValueKey);
            JsonSerializer.Serialize(writer, value, value.GetType());
            writer.WriteEndObject();
        }

        internal static object? Restore(string? type, JsonElement value) => type switch
        {
            "DateTime" => value.GetDateTime(),
            "DateTimeOffset" => value.GetDateTimeOffset(),
            "Guid" => value.GetGuid(),
            "Decimal" => value.GetDecimal(),
            "Int32" => value.GetInt32(),
            "Int16" => value.GetInt16(),
            "Single" => value.GetSingle(),
            "Bytes" => value.GetBytesFromBase64(),
            "TimeSpan" => value.Deserialize<TimeSpan>(),
            _ => ToClr(value),
        };
    }
}
