/*
 * Converts loosely typed JSON, provider and request values into plain .NET values and back.
 * CommerceJson turns JsonElement, JsonDocument, Newtonsoft JToken or any object into a
 * System.Text.Json element, a tree of dictionaries, lists and scalars, or a typed scalar with a
 * fallback. CommerceRecords builds on it: Coerce checks incoming columns against an entity's
 * fields and converts each one through TryConvert by its declared type, while Normalize parses
 * JSON columns back when rows are read. Rows flattens provider results into row dictionaries, and
 * Slugify and Codify derive URL slugs and uppercase codes from text.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Ecommerce.Constants;

namespace TalteRex.App.Ecommerce.Helpers;

/// <summary>Small, forgiving conversions between JSON input and database values.</summary>
public static class CommerceJson
{
    /// <summary>
    /// One options instance is shared by every call here. Property names match case-insensitively,
    /// trailing commas and comments are tolerated, and quoted numbers are accepted, so "2" reads
    /// into an int property.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
    };

    public static JsonElement ToElement(object? obj)
    {
        // Each branch returns a cloned element, so the result is not tied to the JsonDocument it
        // was parsed from.
        if (obj is null) return JsonDocument.Parse("null").RootElement.Clone();
        if (obj is JsonElement e) return e.Clone();
        if (obj is JsonDocument d) return d.RootElement.Clone();
        // A JToken goes through its compact JSON text rather than being serialised as an object
        // graph.
        if (obj is Newtonsoft.Json.Linq.JToken t)
            return JsonDocument.Parse(t.ToString(Newtonsoft.Json.Formatting.None)).RootElement.Clone();
        return JsonSerializer.SerializeToElement(obj, Options);
    }

    /// <summary>
    /// Returns default both for JSON null and on any deserialisation error, after logging the
    /// message, so callers cannot tell a bad payload from an absent one.
    /// </summary>
    public static T? Read<T>(object? obj)
    {
        try
        {
            var el = ToElement(obj);
            if (el.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return default;
            return JsonSerializer.Deserialize<T>(el, Options);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Commerce] Payload deserialisation failed for {typeof(T).Name}: {ex.Message}");
            return default;
        }
    }

    /// <summary>
    /// Converts a JSON element into plain C# (Dictionary/List/scalar) so it
    /// serialises cleanly into a response.
    /// </summary>
    public static object? ToClr(JsonElement element)
    {
        // Recurses through objects and arrays. A repeated property name in an object keeps its
        // last value.
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var obj = new Dictionary<string, object?>();
                foreach (var prop in element.EnumerateObject())
                    obj[prop.Name] = ToClr(prop.Value);
                return obj;
            case JsonValueKind.Array:
                return element.EnumerateArray().Select(ToClr).ToList();
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.Number:
                // Whole numbers that fit in a long come back as long, anything else as decimal,
                // e.g. 3 becomes 3L and 2.5 becomes 2.5m.
                return element.TryGetInt64(out var l) ? l : element.GetDecimal();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return null;
        }
    }

    /// <summary>
    /// Converts a stored value back into plain C#. Handles values that arrive as a
    /// JsonElement, a JToken, a JSON string, or a double-encoded string that itself
    /// contains JSON.
    /// </summary>
    public static object? ParseStored(object? value)
    {
        if (value is null) return null;
        if (value is JsonElement jsonElement) return ToClr(jsonElement);
        if (value is string s)
        {
            // Blank text means no value.
            if (string.IsNullOrWhiteSpace(s)) return null;
            try
            {
                // For stored text such as "\"{\\\"Height\\\":\\\"2\\\"}\"", the first parse gives
                // a JSON string whose content starts with "{", so it is parsed again into the
                // dictionary {Height: "2"}. Text that is not JSON at all, such as hello, fails the
                // parse, and the catch returns it unchanged.
                var parsed = JsonDocument.Parse(s).RootElement.Clone();
                // Double-encoded: the string held JSON, e.g. "{\"Height\":\"2\"}"
                if (parsed.ValueKind == JsonValueKind.String)
                {
                    var inner = parsed.GetString();
                    if (!string.IsNullOrWhiteSpace(inner) &&
                        (inner!.TrimStart().StartsWith("{") || inner.TrimStart().StartsWith("[")))
                        return ToClr(JsonDocument.Parse(inner).RootElement);
                }
                return ToClr(parsed);
            }
            catch { return s; }
        }
        // Some providers hand back a JToken rather than a string – convert it via JSON text.
        if (value is Newtonsoft.Json.Linq.JToken jt) return ToClr(ToElement(jt));
        // Any other type, such as numbers or DBNull, is returned as it is.
        return value;
    }

    /// <summary>Serialise a value to a JSON string.</summary>
    public static string Serialize(object value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Finds the first Guid in a provider's insert result. For a collection only the first item is
    /// examined, so ["a-guid", "other"] yields the first value, and an empty collection yields
    /// null.
    /// </summary>
    public static Guid? InsertedId(object? data)
    {
        switch (data)
        {
            case null: return null;
            case Guid g: return g;
            case string s when Guid.TryParse(s, out var parsed): return parsed;
            case JsonElement el: return InsertedId(ToClr(el));
            case System.Collections.IEnumerable enumerable when data is not string:
                foreach (var item in enumerable) return InsertedId(item);
                return null;
            default:
                return Guid.TryParse(data.ToString(), out var fromObject) ? fromObject : null;
        }
    }

    /// <summary>
    /// Returns the fallback for null or for text that does not parse. Text is parsed with the
    /// invariant culture and NumberStyles.Any, so "1,234.50" gives 1234.50.
    /// </summary>
    public static decimal ToDecimal(object? value, decimal fallback = 0)
    {
        switch (value)
        {
            case null: return fallback;
            case decimal d: return d;
            case double d: return (decimal)d;
            case float f: return (decimal)f;
            case int i: return i;
            case long l: return l;
            case JsonElement { ValueKind: JsonValueKind.Number } el: return el.GetDecimal();
            // A quoted JSON number such as "12.5" is unwrapped and parsed as text.
            case JsonElement { ValueKind: JsonValueKind.String } el: return ToDecimal(el.GetString(), fallback);
        }
        return decimal.TryParse(value.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Casts truncate toward zero. For text, "7.9" fails int.TryParse because its fraction is not
    /// zero, goes through ToDecimal to 7.9m and becomes 7. Unparsable text gives the fallback.
    /// </summary>
    public static int ToInt(object? value, int fallback = 0)
    {
        switch (value)
        {
            case null: return fallback;
            case int i: return i;
            case long l: return (int)l;
            case decimal d: return (int)d;
            case double d: return (int)d;
        }
        return int.TryParse(value.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : (int)ToDecimal(value, fallback);
    }

    /// <summary>
    /// Text must read "true" or "false" in any case. Values such as "1" or "yes" give the fallback.
    /// </summary>
    public static bool ToBool(object? value, bool fallback = false)
    {
        switch (value)
        {
            case null: return fallback;
            case bool b: return b;
            case JsonElement { ValueKind: JsonValueKind.True }: return true;
            case JsonElement { ValueKind: JsonValueKind.False }: return false;
        }
        return bool.TryParse(value.ToString(), out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Guid.Empty, either given directly or parsed from text, is treated the same as no id.
    /// </summary>
    public static Guid? ToGuid(object? value) => value switch
    {
        null => null,
        Guid g when g != Guid.Empty => g,
        Guid => null,
        var _ when Guid.TryParse(value.ToString(), out var parsed) && parsed != Guid.Empty => parsed,
        _ => null
    };

    /// <summary>
    /// A non-string JSON value is kept as its raw text, e.g. the number 5 becomes "5".
    /// Whitespace-only text becomes null, and other text is trimmed.
    /// </summary>
    public static string? ToText(object? value)
    {
        var text = value switch
        {
            JsonElement { ValueKind: JsonValueKind.String } el => el.GetString(),
            JsonElement { ValueKind: JsonValueKind.Null } => null,
            JsonElement el => el.GetRawText(),
            _ => value?.ToString()
        };
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
}

/// <summary>
/// Clean sparse entity rows: columns the entity doesn't define are dropped,
/// JSON columns come back as real C# objects, and server-maintained
/// columns are never overwritten by a caller.
/// </summary>
public static class CommerceRecords
{
    /// <summary>
    /// Keys in this set are matched case-insensitively and silently dropped by Coerce, so request
    /// data can never write them.
    /// </summary>
    private static readonly HashSet<string> SystemColumns = new(StringComparer.OrdinalIgnoreCase)
        { "Id", "CreatedBy", "CreatedDate", "CreatedOn", "ModifiedBy", "ModifiedDate", "ModifiedOn", "UpdatedBy", "UpdatedDate" };

    /// <summary>
    /// Convert request data (<see cref="JsonElement"/> values) into typed .NET values for the
    /// entity's columns, by its declared type – Guids as Guid, numbers as int or decimal,
    /// JSON columns as raw JSON text, dates as UTC, and so on. Unknown keys are dropped;
    /// names of fields whose value can't be converted are added to <paramref name="errors"/>.
    /// </summary>
    public static Dictionary<string, object?> Coerce(CommerceEntity entity, IDictionary<string, JsonElement>? data, List<string>? errors = null)
    {
        var result = new Dictionary<string, object?>();
        if (data is null) return result;
        foreach (var pair in data)
        {
            if (SystemColumns.Contains(pair.Key)) continue;
            // Field names match case-insensitively, and the result is keyed by the entity's own
            // spelling, so "price" is stored as "Price". Two keys that differ only in case leave
            // the later one.
            var field = entity.Fields.FirstOrDefault(f => string.Equals(f.Name, pair.Key, StringComparison.OrdinalIgnoreCase));
            if (field is null) continue;
            // A field that fails conversion is left out of the result, and its name is reported
            // only if an error list was passed in.
            if (!TryConvert(field.Type, pair.Value, out var converted))
                errors?.Add(field.Name);
            else
                result[field.Name] = converted;
        }
        return result;
    }

    public static bool TryConvert(AttributeDataType type, JsonElement value, out object? result)
    {
        result = null;
        // An explicit null succeeds with a null result for every type, so it clears the column
        // rather than counting as an error.
        if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return true;
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        switch (type)
        {
            case AttributeDataType.ShortText:
            case AttributeDataType.LongText:
                // A non-string value is stored as its raw JSON, so 42 becomes "42". Short text is
                // cut to 256 characters.
                result = value.ValueKind == JsonValueKind.String ? text : value.GetRawText();
                if (type == AttributeDataType.ShortText && result is string shortened && shortened.Length > 256)
                    result = shortened[..256];
                return true;
            case AttributeDataType.Json:
            case AttributeDataType.JsonArray:
                // A string that already holds valid JSON is stored as it is. Other text, such as
                // hello, is stored as the JSON string "\"hello\"", and blank text stores null.
                if (value.ValueKind == JsonValueKind.String)
                {
                    if (string.IsNullOrWhiteSpace(text)) return true;
                    try { System.Text.Json.JsonDocument.Parse(text); result = text; }
                    catch { result = JsonSerializer.Serialize(text); }
                }
                else result = value.GetRawText();
                return true;
            case AttributeDataType.Integer:
                if (value.ValueKind == JsonValueKind.Number)
                {
                    // Non-integral numbers round with Math.Round's default midpoint rule, so 2.5
                    // gives 2 and 3.5 gives 4. A value outside the int range fails.
                    if (value.TryGetInt32(out var i)) { result = i; return true; }
                    if (!value.TryGetDecimal(out var m) || Math.Round(m) < int.MinValue || Math.Round(m) > int.MaxValue) return false;
                    result = (int)Math.Round(m);
                    return true;
                }
                // For a non-string value text is null, so blank text succeeds as null, while a
                // bool, object or array fails here.
                if (string.IsNullOrWhiteSpace(text)) return value.ValueKind == JsonValueKind.String;
                // Numeric text is rounded the same way, so "12.6" gives 13.
                if (decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n)
                    && Math.Round(n) >= int.MinValue && Math.Round(n) <= int.MaxValue)
                {
                    result = (int)Math.Round(n);
                    return true;
                }
                return false;
            case AttributeDataType.Money:
            case AttributeDataType.Decimal:
            case AttributeDataType.Float:
                // Money, Decimal and Float are all held as decimal.
                if (value.ValueKind == JsonValueKind.Number) { result = value.GetDecimal(); return true; }
                if (string.IsNullOrWhiteSpace(text)) return value.ValueKind == JsonValueKind.String;
                if (decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d)) { result = d; return true; }
                return false;
            case AttributeDataType.Boolean:
                if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) { result = value.GetBoolean(); return true; }
                if (string.IsNullOrWhiteSpace(text)) return value.ValueKind == JsonValueKind.String;
                if (bool.TryParse(text, out var b)) { result = b; return true; }
                return false;
            case AttributeDataType.DateTime:
                // Only strings convert, so a numeric timestamp fails. Text without an offset is
                // taken as UTC, and "2024-01-01T10:00:00+02:00" becomes 08:00 UTC.
                if (string.IsNullOrWhiteSpace(text)) return value.ValueKind == JsonValueKind.String;
                if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
                {
                    result = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                    return true;
                }
                return false;
            case AttributeDataType.UniqueIdentifier:
                if (string.IsNullOrWhiteSpace(text)) return value.ValueKind == JsonValueKind.String;
                // An all-zero Guid is accepted but stored as null.
                if (Guid.TryParse(text, out var g)) { result = g == Guid.Empty ? null : g; return true; }
                return false;
            default:
                // Types without a case pass through as plain .NET values from ToClr.
                result = CommerceJson.ToClr(value);
                return true;
        }
    }

    /// <summary>Parse JSON columns back into objects so responses aren't double-encoded strings.</summary>
    public static Dictionary<string, object?> Normalize(CommerceEntity entity, Dictionary<string, object?> row)
    {
        // Every key in the row is kept, including ones the entity does not define. Only JSON-typed
        // columns are reparsed, and DBNull in any other column becomes null.
        var result = new Dictionary<string, object?>();
        foreach (var pair in row)
        {
            var field = entity.Field(pair.Key);
            result[pair.Key] = field is not null &&
                               field.Type is AttributeDataType.Json or AttributeDataType.JsonArray
                ? CommerceJson.ParseStored(pair.Value)
                : pair.Value is DBNull ? null : pair.Value;
        }
        return result;
    }

    /// <summary>
    /// Normalise any data-provider response into a flat list of row dictionaries:
    /// a single row becomes a one-item list, anything unrecognised an empty list.
    /// </summary>
    public static List<Dictionary<string, object?>> Rows(object? data) => data switch
    {
        null => new List<Dictionary<string, object?>>(),
        Dictionary<string, object?> d => new List<Dictionary<string, object?>> { d },
        IEnumerable<object> e => e.OfType<Dictionary<string, object?>>().ToList(),
        _ => new List<Dictionary<string, object?>>()
    };

    /// <summary>
    /// A missing key and a stored null both come back as null.
    /// </summary>
    public static object? Get(IDictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// A row without a usable id, or with an all-zero one, gives null.
    /// </summary>
    public static Guid? Id(IDictionary<string, object?> row)
        => CommerceJson.ToGuid(Get(row, "Id"));

    /// <summary>
    /// "Café Crème!" is lowercased and decomposed, so é becomes e plus a combining mark that is
    /// dropped, giving "cafe creme!". Runs of anything outside a-z and 0-9 become a single hyphen,
    /// which yields "cafe-creme" after trimming. Letters outside a-z vanish entirely, so the slug
    /// can be empty.
    /// </summary>
    public static string Slugify(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        var normalized = input.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var chars = new System.Text.StringBuilder();
        foreach (var c in normalized)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                chars.Append(c);
        var slug = Regex.Replace(chars.ToString(), "[^a-z0-9]+", "-").Trim('-');
        // Capped at 200 characters, with any hyphen left at the cut trimmed again.
        return slug.Length > 200 ? slug[..200].Trim('-') : slug;
    }

    /// <summary>
    /// Built on the slug, so "Café Crème" becomes "CAFE_CREME".
    /// </summary>
    public static string Codify(string? input) => Slugify(input).Replace('-', '_').ToUpperInvariant();
}
