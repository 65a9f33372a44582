/*
 * Converts values between the storage and CRUD row shape and plain CLR values. ToElement first
 * turns any raw object into a cloned JsonElement. ToClr then turns that element into dictionaries,
 * lists, strings, decimals, bools or null, so no JsonElement survives into a row that is
 * serialised again. ParseStored and Normalize apply this to stored JSON columns, Rows and
 * InsertedId flatten CRUD results, and the To* accessors coerce single column values using the
 * invariant culture and a fallback. TryConvert checks incoming JSON against a declared attribute
 * type before it is written. ExtractObject, Prop and Array read a JSON object out of free
 * assistant text without throwing on a bad field.
 */
using TalteRex.Abstractions.Providers.Database;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace TalteRex.App.AdsManager.Helpers;

/// <summary>
/// Conversions between the workspace CRUD contract — where one row is an
/// <c>IDictionary&lt;string,object&gt;</c> and JSON columns surface as
/// <c>JsonElement</c> — and plain CLR values. Keeping this in one place means
/// the services never have to guess which shape a stored value arrives in.
/// </summary>
public static class AdsManagerJson
{
    /// <summary>
    /// ToElement, Read and Serialize all use these options, so values are read and written under
    /// the same rules. Property names match case-insensitively, so a payload key "adAccountId"
    /// binds to a property named AdAccountId.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        // Providers sometimes hand a number back as text; accept either shape.
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
    };

    // ------------------------------------------------------------------
    // raw -> JsonElement
    // ------------------------------------------------------------------

    /// <summary>
    /// Normalises anything a provider or the pipeline might hand over into a
    /// <see cref="JsonElement"/>: a <c>JsonElement</c> (possibly a
    /// <c>JsonDocument.RootElement</c> that must be cloned out of its
    /// document's lifetime), a <c>JsonDocument</c>, a Newtonsoft token
    /// (<c>JToken</c>), or an already-plain CLR object.
    /// </summary>
    public static JsonElement ToElement(object? obj)
    {
        // Every branch returns a clone, so the result stays usable after any source JsonDocument
        // is disposed. The null case gives an element of kind Null rather than a default element
        // of kind Undefined. A JToken goes through its compact text and is parsed again; any other
        // object is serialised with Options.
        return obj switch
        {
            null => JsonDocument.Parse("null").RootElement.Clone(),
            JsonElement element => element.Clone(),
            // The serializer can't see a JsonDocument's RootElement, so take it directly.
            JsonDocument document => document.RootElement.Clone(),
            Newtonsoft.Json.Linq.JToken jtoken => JsonDocument.Parse(jtoken.ToString(Newtonsoft.Json.Formatting.None)).RootElement.Clone(),
            _ => JsonSerializer.SerializeToElement(obj, Options),
        };
    }

    /// <summary>
    /// Deserialises a CRUD payload into a typed instance. Returns the type's
    /// default — never throws — when the value is missing or malformed, so a
    /// bad row degrades to a validation error instead of a 500.
    /// </summary>
    public static T? Read<T>(object? obj)
    {
        try
        {
            // ToElement can throw for an object the serializer cannot handle; that lands in the
            // catch below along with deserialisation errors.
            var element = ToElement(obj);
            // A null and a missing value both give default, so Read<int> on null returns 0 and not
            // an error.
            if (element.ValueKind == JsonValueKind.Null || element.ValueKind == JsonValueKind.Undefined)
            {
                return default;
            }

            // Because of AllowReadingFromString, a payload {"Count":"12"} fills an int Count with
            // 12, while {"Count":"abc"} throws and falls to the catch.
            return JsonSerializer.Deserialize<T>(element, Options);
        }
        catch (Exception exception)
        {
            // The message goes only to the console; the caller gets the same default as for a
            // missing value, so it cannot tell the two cases apart.
            Console.WriteLine($"[AdsManager] Payload deserialisation failed for {typeof(T).Name}: {exception.Message}");
            return default;
        }
    }

    // ------------------------------------------------------------------
    // JsonElement -> CLR
    // ------------------------------------------------------------------

    /// <summary>
    /// Recursively converts a <see cref="JsonElement"/> to plain CLR
    /// primitives: <see cref="Dictionary{String,Object}"/>, <see cref="List{T}"/>,
    /// <c>string</c>, <c>decimal</c>, <c>bool</c>, or <c>null</c>.
    ///
    /// CRITICAL: CRUD handlers run pipeline data through <c>JsonSerializer.Serialize(pipelineData)</c>.
    /// If a <c>JsonElement</c> leaks through the pipeline it gets serialised as
    /// <c>ValueKind</c>/<c>GetStrings</c>/… reflection garbage instead of the actual
    /// value. Every row this extension emits must therefore be free of
    /// <c>JsonElement</c> — normalise the whole tree here, not the columns we think
    /// will be JSON.
    /// </summary>
    public static object? ToClr(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // If a property name appears twice, the later value wins, because the indexer
                // overwrites the earlier one.
                var dict = new Dictionary<string, object?>();
                foreach (var prop in element.EnumerateObject())
                    dict[prop.Name] = ToClr(prop.Value);
                return dict;

            case JsonValueKind.Array:
                // Each item is converted through ToClr again, so a nested array becomes a
                // List<object?> that holds further lists.
                return element.EnumerateArray().Select(ToClr).ToList();

            case JsonValueKind.String:
                return element.GetString();

            case JsonValueKind.Number:
                // Every number becomes a decimal: 42 passes TryGetInt64 and becomes 42m, while 1.5
                // fails it and is read by GetDecimal as 1.5m. Callers therefore never see a long
                // or a double from this method.
                return element.TryGetInt64(out long n) ? (decimal)n : element.GetDecimal();

            case JsonValueKind.True:  return true;
            case JsonValueKind.False: return false;

            default:
                // Null, and Undefined from a default element, both map to null.
                return null;
        }
    }

    /// <summary>
    /// Normalises a raw column value read back from storage into a
    /// CLR-primitive shape.  Stores that persist JSON natively (SQL Server,
    /// PostgreSQL) hand objects to the provider, while JSON-file stores hand
    /// raw JSON text — this method makes both interchangeable at the service
    /// layer.
    ///
    /// After this call every nested value is a plain CLR primitive
    /// (Dictionary/List/string/decimal/bool/null), which can safely cross
    /// into the CRUD pipeline's JsonData without leaking
    /// System.Text.Json.JsonElement objects.
    /// </summary>
    public static object? ParseStored(object? value)
    {
        switch (value)
        {
            case null:
            // DBNull is how a provider marks a database NULL, and it is handled the same as null.
            case DBNull:
                return null;

            // Parse back from a workspace element or Newtonsoft token.
            case JsonElement element:
                // The provider has already parsed this value, so it only needs converting to CLR
                // values.
                return ToClr(element);

            case Newtonsoft.Json.Linq.JToken jtoken:
                // A Newtonsoft token is turned into a JsonElement first, so values from both
                // libraries end up in the same ToClr shape.
                return ToClr(ToElement(jtoken));

            case string text:
                // Blank or whitespace-only text is stored as null, not as an empty string.
                if (string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }

                try
                {
                    // Text such as {"a":1} becomes a dictionary holding a = 1m, the text 42
                    // becomes 42m, and the text true becomes the bool true.
                    using var document = JsonDocument.Parse(text);
                    var parsed = document.RootElement.Clone();
                    // A column accidentally written twice ("\"{...}\"") parses
                    // to a JSON *string*, not an object. Unwrap it once to
                    // reach the real value.
                    if (parsed.ValueKind == JsonValueKind.String)
                    {
                        var inner = parsed.GetString();
                        if (!string.IsNullOrWhiteSpace(inner) &&
                            (inner!.TrimStart().StartsWith("{") || inner.TrimStart().StartsWith("[")))
                        {
                            // Only one level is unwrapped. If the inner text is not valid JSON,
                            // this Parse throws and the catch returns the original outer text
                            // unchanged; for example "\"{bad\"" comes back as written.
                            return ToClr(JsonDocument.Parse(inner).RootElement);
                        }
                    }

                    // A JSON string that does not start with { or [ comes back unquoted, so the
                    // stored text "\"hello\"" gives hello.
                    return ToClr(parsed);
                }
                catch
                {
                    // Plain scalars (or text the provider handed over unquoted) aren't JSON.
                    return text;
                }

            default:
                // Any other value, such as a number or a DateTime the provider typed itself, is
                // returned as is.
                return value;
        }
    }

    /// <summary>
    /// Writes with the shared Options. Property names keep their CLR casing, which Read accepts
    /// because it matches names case-insensitively.
    /// </summary>
    public static string Serialize(object? value)
        => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Normalises a stored row: JSON columns are parsed and every nested value
    /// is recursively converted to plain CLR primitives (never
    /// <see cref="JsonElement"/>), and <c>DBNull</c> becomes <c>null</c>.
    /// This prevents the CRUD pipeline from serialising JsonElement reflection
    /// garbage when it re-serialises the row.
    /// </summary>
    public static Dictionary<string, object?> Normalize(
        Dictionary<string, object?> row,
        ISet<string> jsonColumns)
    {
        // Builds a new dictionary and leaves the caller's row unchanged. Only keys found in
        // jsonColumns, using that set's own comparer, are parsed, so a text column that happens to
        // hold "{...}" stays a string.
        var result = new Dictionary<string, object?>();
        foreach (var kvp in row)
        {
            result[kvp.Key] = jsonColumns.Contains(kvp.Key)
                ? ParseStored(kvp.Value)
                : kvp.Value is System.DBNull ? null : kvp.Value;
        }
        return result;
    }

    /// <summary>
    /// A missing key and a stored null both give null, so callers cannot tell them apart.
    /// </summary>
    public static object? Get(IDictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var value) ? value : null;

    // ------------------------------------------------------------------
    // CLR -> typed accessors
    // ------------------------------------------------------------------

    /// <summary>
    /// Rows come back from CRUD in two shapes: a single dictionary, or a list
    /// of dictionaries. Callers shouldn't have to care which.
    /// </summary>
    public static List<Dictionary<string, object?>> Rows(object? data)
    {
        // A List<Dictionary<string, object?>> also matches the IEnumerable<object?> case through
        // covariance. From a list, only dictionary items are kept. Any other shape, including a
        // JsonElement, gives an empty list rather than throwing.
        return data switch
        {
            null => new List<Dictionary<string, object?>>(),
            Dictionary<string, object?> single => new List<Dictionary<string, object?>> { single },
            IEnumerable<object?> list => list.OfType<Dictionary<string, object?>>().ToList(),
            _ => new List<Dictionary<string, object?>>(),
        };
    }

    // An insert reports its new id as a Guid, a string, a JSON element, or a
    // list whose first item holds it.
    public static Guid? InsertedId(object? data)
    {
        // The id is resolved recursively: a JsonElement is converted by ToClr and tried again, so
        // a JSON string reaches the string case and a JSON array reaches the list branch.
        switch (data)
        {
            case null:
                return null;
            case Guid g:
                return g;
            case string s:
                return Guid.TryParse(s, out var fromString) ? fromString : null;
            case JsonElement element:
                return InsertedId(ToClr(element));
        }
        // Only the first item of a list is examined, whatever it holds. An empty list gives null.
        if (data is System.Collections.IEnumerable list && data is not string)
        {
            foreach (var item in list)
            {
                return InsertedId(item);
            }
            return null;
        }
        // Any other value is tried through its ToString, so a dictionary or a number gives null
        // unless its text parses as a Guid.
        return Guid.TryParse(data.ToString(), out var guid) ? guid : null;
    }

    /// <summary>
    /// Guid comes back as a string from every provider. Returns null for
    /// missing or empty values so callers can do simple null checks.
    /// </summary>
    public static Guid? ToGuid(object? value)
    {
        if (value is Guid guid)
        {
            // The empty Guid is treated as missing here and in the parsed branch below, so callers
            // only need a null check.
            return guid == Guid.Empty ? null : guid;
        }

        return value != null && Guid.TryParse(value.ToString(), out var parsed) && parsed != Guid.Empty
            ? parsed
            : null;
    }

    /// <summary>True when the id is missing or the empty Guid, as a request to create.</summary>
    public static bool IsZeroGuid(Guid? value) => ToGuid(value) is null;

    /// <summary>
    /// Trimmed string, or null when empty. JSON ids and check values are
    /// normalised through this so a stray space never decides which id wins.
    /// </summary>
    public static string? ToText(object? value)
    {
        // A JSON string gives its unquoted value, while any other JSON kind gives its raw text, so
        // the number 12 becomes "12" and an object becomes its JSON text.
        var text = value switch
        {
            null => null,
            JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
            JsonElement e when e.ValueKind == JsonValueKind.Null => null,
            JsonElement e => e.GetRawText(),
            _ => value.ToString(),
        };

        // Text that is only whitespace, such as "   ", becomes null; other text is trimmed at both
        // ends, so " abc " gives "abc".
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// The fallback path parses value.ToString() directly with NumberStyles.Any, so "1,234.5"
    /// parses to 1234.5 and is truncated to 1234. Fractions are cut toward zero, so 2.9 gives 2 and
    /// -2.9 gives -2. Null or text that cannot be parsed returns fallback.
    /// </summary>
    public static int ToInt(object? value, int fallback = 0)
    {
        return value switch
        {
            int i => i,
            long l => (int)l,
            decimal d => d > int.MinValue - 1m && d < int.MaxValue + 1m ? (int)d : fallback,
            double d => (int)d,
            _ => decimal.TryParse(value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
                 && parsed > int.MinValue - 1m && parsed < int.MaxValue + 1m
                ? (int)parsed
                : fallback,
        };
    }

    /// <summary>
    /// Text goes through ToText first, so a JSON string element "15" is unquoted and gives 15.
    /// Fractions are truncated toward zero, as in ToInt.
    /// </summary>
    public static long ToLong(this object? value, long fallback = 0)
    {
        return value switch
        {
            long l => l,
            int i => i,
            decimal d => (long)d,
            double d => (long)d,
            _ => decimal.TryParse(ToText(value), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
                ? (long)parsed
                : fallback,
        };
    }

    /// <summary>
    /// Parses through ToText with the invariant culture, so "1,250.50" reads as 1250.50, and blank
    /// text or null gives fallback.
    /// </summary>
    public static decimal ToDecimal(this object? value, decimal fallback = 0)
    {
        return value switch
        {
            decimal d => d,
            long l => l,
            int i => i,
            double d => (decimal)d,
            float f => (decimal)f,
            _ => decimal.TryParse(ToText(value), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : fallback,
        };
    }

    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any letter case with surrounding whitespace, but
    /// not "1" or "yes"; those give fallback.
    /// </summary>
    public static bool ToBool(object? value, bool fallback = false)
    {
        return value switch
        {
            bool b => b,
            _ => bool.TryParse(value?.ToString(), out var parsed) ? parsed : fallback,
        };
    }

    public static DateTime? ToDate(this object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case DateTime dt:
                // A DateTime of Unspecified kind is taken to be UTC already and is not shifted,
                // while a Local one is converted, so every result has Kind Utc.
                return dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime();
            case DateTimeOffset dto:
                return dto.UtcDateTime;
        }

        // Text without an offset, such as "10:00", is read as UTC. Text with an offset is shifted
        // to UTC, so 10:00+02:00 becomes 08:00.
        var text = ToText(value);
        return text != null &&
               DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
            : null;
    }

    /// <summary>
    /// Coerces a raw JSON value to the type declared in an entity attribute.
    /// Returns false if the value can't be represented — the caller turns
    /// that into a validation error.
    ///
    /// Every case matches <see cref="TalteRex.Abstractions.Providers.Database.AttributeDataType"/>:
    /// 0 Integer, 1 Guid, 5 Bool, 7 Date, 8 Json, 11 TinyString, 12 String.
    /// </summary>
    public static bool TryConvert(TalteRex.Abstractions.Providers.Database.AttributeDataType type, JsonElement value, out object? result)
    {
        // A JSON null or a missing value is accepted and stored as null, whatever the declared
        // type.
        result = null;
        if (value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined)
        {
            return true;
        }

        // text is set only for JSON strings. For numbers, bools, objects and arrays it stays null,
        // which the cases below use to tell a blank string apart from a value that is not a
        // string.
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        switch (type)
        {
            // TinyString is clipped to 256 characters.
            case TalteRex.Abstractions.Providers.Database.AttributeDataType.LongText:
            case TalteRex.Abstractions.Providers.Database.AttributeDataType.ShortText:
                // Serialise non-string scalars (DB version numbers etc.) rather
                // than calling GetString() on a number kind, which CoreCLR does
                // NOT convert — it throws InvalidOperationException.
                result = value.ValueKind == JsonValueKind.String ? text : value.GetRawText();
                // The clip counts UTF-16 code units, so a 300-character value keeps its first 256.
                if (type == TalteRex.Abstractions.Providers.Database.AttributeDataType.ShortText &&
                    result is string clipped && clipped.Length > 256)
                {
                    result = clipped[..256];
                }
                return true;

            case TalteRex.Abstractions.Providers.Database.AttributeDataType.Json:
                if (value.ValueKind == JsonValueKind.String)
                {
                    // A string in a JSON column is either a pre-serialised
                    // document (store as-is) or a plain value (wrap into JSON
                    // so the column never holds a bare unquoted fragment).
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        // A blank string in a JSON column is accepted and stored as null.
                        return true;
                    }
                    try
                    {
                        // A string that parses as JSON, such as {"a":1} or 42, is stored as that
                        // text. One that does not, such as hello, is stored as the quoted JSON
                        // string "hello".
                        JsonDocument.Parse(text);
                        result = text;
                    }
                    catch
                    {
                        result = JsonSerializer.Serialize(text);
                    }
                    return true;
                }
                // Objects, arrays, numbers and bools are stored as their raw JSON text.
                result = value.GetRawText();
                return true;

            case TalteRex.Abstractions.Providers.Database.AttributeDataType.Integer:
                if (value.ValueKind == JsonValueKind.Number)
                {
                    // Fractions use Math.Round's default rounding to even, so 2.5 gives 2 and 3.5
                    // gives 4.
                    var rounded = value.TryGetInt32(out var integer) ? integer : Math.Round(value.GetDecimal());
                    if (rounded < int.MinValue || rounded > int.MaxValue)
                    {
                        return false;
                    }
                    result = (int)rounded;
                    return true;
                }
                if (string.IsNullOrWhiteSpace(text))
                {
                    // A blank string is accepted as null. A bool, object or array also reaches
                    // this point with text null, and is rejected.
                    return value.ValueKind == JsonValueKind.String;
                }
                // A numeric string such as "7.5" is parsed with the invariant culture and rounded
                // the same way, giving 8.
                if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) &&
                    Math.Round(number) >= int.MinValue && Math.Round(number) <= int.MaxValue)
                {
                    result = (int)Math.Round(number);
                    return true;
                }
                return false;

            case TalteRex.Abstractions.Providers.Database.AttributeDataType.Boolean:
                if (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
                {
                    result = value.GetBoolean();
                    return true;
                }
                // Strings such as "True" or "false" are accepted in any letter case; "1" or "yes"
                // fall through.
                if (bool.TryParse(text, out var parsedBool))
                {
                    result = parsedBool;
                    return true;
                }
                // Only a blank string passes, as null; a number, object or array returns false.
                return string.IsNullOrWhiteSpace(text) && value.ValueKind == JsonValueKind.String;

            case TalteRex.Abstractions.Providers.Database.AttributeDataType.DateTime:
                // A value that is not a string, such as a number, has no text and is rejected
                // here.
                if (string.IsNullOrWhiteSpace(text))
                {
                    return value.ValueKind == JsonValueKind.String;
                }
                // Parsing matches ToDate: text without an offset is read as UTC, and text with an
                // offset is shifted to UTC.
                if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedDate))
                {
                    result = DateTime.SpecifyKind(parsedDate, DateTimeKind.Utc);
                    return true;
                }
                return false;

            case TalteRex.Abstractions.Providers.Database.AttributeDataType.UniqueIdentifier:
                if (string.IsNullOrWhiteSpace(text))
                {
                    return value.ValueKind == JsonValueKind.String;
                }
                if (System.Guid.TryParse(text, out var guid))
                {
                    // A well-formed but empty Guid is accepted and stored as null, matching
                    // ToGuid.
                    result = guid == System.Guid.Empty ? null : guid;
                    return true;
                }
                return false;

            default:
                // Any other declared type takes the value in its plain CLR form, so nothing is
                // rejected for those types.
                result = ToClr(value);
                return true;
        }
    }

    // ------------------------------------------------------------------
    // AI assistant responses
    // ------------------------------------------------------------------

    /// <summary>
    /// Finds the top-level JSON object in an assistant reply and returns it as
    /// a <see cref="JsonElement"/> without deserialising it, so a bad *field*
    /// cannot throw. Returns null when the reply holds no JSON object.
    /// </summary>
    public static JsonElement? ExtractObject(string reply)
    {
        if (string.IsNullOrWhiteSpace(reply))
        {
            return null;
        }

        var start = reply.IndexOf('{');
        var end = reply.LastIndexOf('}');
        // The candidate runs from the first { to the last }. In "Sure: {\"a\":1} thanks" only
        // {"a":1} is parsed, but a reply holding two separate objects spans both, fails to parse
        // and gives null.
        if (start < 0 || end <= start)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(reply.Substring(start, end - start + 1));
            var element = document.RootElement.Clone();
            return element.ValueKind == JsonValueKind.Object ? element : null;
        }
        catch (JsonException)
        {
            // Only JsonException is caught, which is what Parse raises for malformed text.
            return null;
        }
    }

    /// <summary>
    /// Reads one top-level string property, ignoring case. Any other shape —
    /// null, a number, an array — is treated as absent rather than thrown on.
    /// </summary>
    public static string? Prop(this JsonElement element, string name)
    {
        // element must be an object, since EnumerateObject throws for any other kind. The first
        // property whose name matches decides the result, even when it is not a string, so a later
        // string property with the same name is never read.
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()?.Trim()
                    : null;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads one top-level array property as a list of elements, ignoring case.
    /// Missing or non-array values yield an empty list.
    /// </summary>
    public static List<JsonElement> Array(JsonElement element, string name)
    {
        foreach (var property in element.EnumerateObject())
        {
            // Unlike Prop, a property with a matching name that is not an array is skipped and the
            // search goes on, so a later matching array can still be returned.
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) &&
                property.Value.ValueKind == JsonValueKind.Array)
            {
                return property.Value.EnumerateArray().ToList();
            }
        }

        return new List<JsonElement>();
    }
}
