using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using TalteRex.Abstractions.Providers.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using JsonSerializer = System.Text.Json.JsonSerializer;

namespace TalteRex.App.Meridian.Helpers
{
    // -----------------------------------------------------------------
    //  Request payloads and database rows may arrive as Newtonsoft.Json
    //  tokens, System.Text.Json elements or plain CLR values.  These
    //  conversions bring them all to one shape at the boundary.
    // -----------------------------------------------------------------
    public static class MeridianJson
    {
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas         = true,
            ReadCommentHandling         = JsonCommentHandling.Skip,
            NumberHandling              = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
        };

        // Reads a payload into a model.  A JsonElement passes through untouched;
        // anything else -- a JToken or a CLR object -- goes through JSON first.
        // A payload that does not convert is logged and read as default, never thrown.
        public static T Read<T>(object obj)
        {
            try
            {
                var element = ToElement(obj);
                if (element.ValueKind == JsonValueKind.Null || element.ValueKind == JsonValueKind.Undefined) return default;

                return JsonSerializer.Deserialize<T>(element, Options);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Meridian] Payload deserialisation failed for " + typeof(T).Name + ": " + ex.Message);
                return default;
            }
        }

        // Any payload -> JsonElement.  A JToken is re-parsed from its text rather
        // than converted with JToken.ToObject, which cannot build a JsonElement.
        public static JsonElement ToElement(object obj)
        {
            switch (obj)
            {
                case null:        return JsonSerializer.SerializeToElement((object)null);
                case JsonElement e:    return e.Clone();
                case JsonDocument d:   return d.RootElement.Clone();
                case JToken token:
                {
                    using var document = JsonDocument.Parse(token.ToString(Formatting.None));
                    return document.RootElement.Clone();
                }
                default:               return JsonSerializer.SerializeToElement(obj, Options);
            }
        }

        // JsonElement from either serialiser -> CLR object graph.
        public static object ToClr(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var dict = new Dictionary<string, object>();
                    foreach (var prop in element.EnumerateObject()) dict[prop.Name] = ToClr(prop.Value);
                    return dict;

                case JsonValueKind.Array:
                    return element.EnumerateArray().Select(ToClr).ToList();

                case JsonValueKind.String:     return element.GetString();
                case JsonValueKind.Number:     return element.TryGetInt64(out var l) ? (decimal)l : element.GetDecimal();
                case JsonValueKind.True:       return true;
                case JsonValueKind.False:      return false;
                default:                       return null;
            }
        }

        // DB values out: jsonb columns can come back as JSON wrappers,
        // serialised JSON strings, or real scalars. Normalise everything to CLR primitives.
        public static object ParseStored(object value)
        {
            switch (value)
            {
                case null:                       return null;
                case DBNull:                     return null;
                case JsonElement e:                   return ToClr(e);
                case JToken token:               return ToClr(ToElement(token));
                case string s:
                {
                    if (string.IsNullOrWhiteSpace(s)) return null;
                    try
                    {
                        using var parsed = JsonDocument.Parse(s);
                        var doc = parsed.RootElement.Clone();

                        // If the whole thing is a JSON-encoded string, unwrap it once more
                        if (doc.ValueKind == JsonValueKind.String)
                        {
                            var inner = doc.GetString();
                            if (!string.IsNullOrWhiteSpace(inner) && (inner.TrimStart().StartsWith("{") || inner.TrimStart().StartsWith("[")))
                            {
                                using var innerDoc = JsonDocument.Parse(inner);
                                return ToClr(innerDoc.RootElement);
                            }
                        }

                        return ToClr(doc);
                    }
                    catch
                    {
                        return s;
                    }
                }
                default:                         return value;
            }
        }

        public static string Serialize(object value)
        {
            return JsonSerializer.Serialize(value, Options);
        }

        // Normalise a SELECT result to a list of plain dictionaries.
        // Abstractions may hand back a single dictionary or a list.
        public static List<Dictionary<string, object>> Rows(object data)
        {
            switch (data)
            {
                case null:
                    return new List<Dictionary<string, object>>();

                case Dictionary<string, object> single:
                    return new List<Dictionary<string, object>> { single };

                case IEnumerable<object> list:
                    return list.OfType<Dictionary<string, object>>().ToList();

                default:
                    return new List<Dictionary<string, object>>();
            }
        }

        public static Dictionary<string, object> Normalize(Dictionary<string, object> row, ISet<string> jsonColumns)
        {
            var output = new Dictionary<string, object>();

            foreach (var kvp in row)
            {
                output[kvp.Key] = jsonColumns.Contains(kvp.Key)
                    ? ParseStored(kvp.Value)
                    : (kvp.Value is DBNull ? null : kvp.Value);
            }

            return output;
        }

        public static object Get(IDictionary<string, object> row, string key)
        {
            return row.TryGetValue(key, out var value) ? value : null;
        }

        // ----- INSERT result as an id -----
        //
        // The host may return the inserted row's key field as a raw string in
        // `result.Data`, so a string is read as the id itself rather than
        // enumerated as a collection.
        public static Guid? InsertedId(object data)
        {
            switch (data)
            {
                case null:               return null;
                case Guid guid:          return guid;
                case string text:        return Guid.TryParse(text, out var parsed) ? parsed : (Guid?)null;
                case JsonElement json:   return InsertedId(ToClr(json));
                case IDictionary<string, object> row: return InsertedId(Get(row, "Id"));
            }

            // A list/array of rows -- take the first identifier in it.
            if (data is System.Collections.IEnumerable rows && !(data is string))
            {
                foreach (var row in rows)
                    return InsertedId(row);

                return null;
            }

            // Anything else (a table name, a number) is not an identifier.
            return Guid.TryParse(data.ToString(), out var fallback) ? fallback : (Guid?)null;
        }

        public static Guid? ToGuid(object value)
        {
            if (value is Guid g) return g == Guid.Empty ? null : g;
            return Guid.TryParse(value?.ToString(), out var parsed) && parsed != Guid.Empty ? parsed : (Guid?)null;
        }

        public static string ToText(object value)
        {
            var text = value is JsonElement e
                ? (e.ValueKind == JsonValueKind.String ? e.GetString() : (e.ValueKind == JsonValueKind.Null ? null : e.GetRawText()))
                : value?.ToString();

            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        public static int ToInt(object value, int fallback = 0)
        {
            switch (value)
            {
                case int i:     return i;
                case long l:    return (int)l;
                case decimal d: return d > int.MinValue - 1m && d < int.MaxValue + 1m ? (int)d : fallback;
                case double db: return (int)db;
                default:        return decimal.TryParse(value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) && parsed > int.MinValue - 1m && parsed < int.MaxValue + 1m ? (int)parsed : fallback;
            }
        }

        public static bool ToBool(object value, bool fallback = false)
        {
            return value is bool b ? b : (bool.TryParse(value?.ToString(), out var parsed) ? parsed : fallback);
        }

        public static DateTime? ToDate(object value)
        {
            switch (value)
            {
                case null:               return null;
                case DateTime date:      return date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date.ToUniversalTime();
                case DateTimeOffset o:   return o.UtcDateTime;
            }

            var text = ToText(value);
            return text != null && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                : (DateTime?)null;
        }

        // Convert an arbitrary payload value to the declared Abstractions dataType.
        // Returns false when the value cannot honour the declared type, so the caller
        // never writes a wrong-typed value.
        public static bool TryConvert(AttributeDataType type, JsonElement value, out object result)
        {
            result = null;
            if (value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined) return true;

            var text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;

            switch (type)
            {
                case AttributeDataType.ShortText:
                case AttributeDataType.LongText:
                    result = value.ValueKind == JsonValueKind.String ? text : value.GetRawText();
                    if (type == AttributeDataType.ShortText && result is string s && s.Length > 256) result = s.Substring(0, 256);
                    return true;

                case AttributeDataType.Json:
                    if (value.ValueKind == JsonValueKind.String)
                    {
                        // Keep it valid JSON so the jsonb column stays queryable
                        if (string.IsNullOrWhiteSpace(text)) return true;
                        try { JsonDocument.Parse(text); result = text; }
                        catch { result = JsonSerializer.Serialize(text); }
                        return true;
                    }
                    result = value.GetRawText();
                    return true;

                case AttributeDataType.Integer:
                    if (value.ValueKind == JsonValueKind.Number)
                    {
                        if (value.TryGetInt32(out var i)) { result = i; return true; }
                        if (!value.TryGetDecimal(out var n) || Math.Round(n) < int.MinValue || Math.Round(n) > int.MaxValue) return false;
                        result = (int)Math.Round(n);
                        return true;
                    }
                    if (string.IsNullOrWhiteSpace(text)) return value.ValueKind == JsonValueKind.String;
                    if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) && Math.Round(d) >= int.MinValue && Math.Round(d) <= int.MaxValue)
                    {
                        result = (int)Math.Round(d);
                        return true;
                    }
                    return false;

                case AttributeDataType.Boolean:
                    if (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False) { result = value.GetBoolean(); return true; }
                    if (bool.TryParse(text, out var b)) { result = b; return true; }
                    return string.IsNullOrWhiteSpace(text) && value.ValueKind == JsonValueKind.String;

                case AttributeDataType.DateTime:
                    if (string.IsNullOrWhiteSpace(text)) return value.ValueKind == JsonValueKind.String;
                    if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                    {
                        result = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                        return true;
                    }
                    return false;

                case AttributeDataType.UniqueIdentifier:
                    if (string.IsNullOrWhiteSpace(text)) return value.ValueKind == JsonValueKind.String;
                    if (Guid.TryParse(text, out var g))
                    {
                        result = g == Guid.Empty ? (object)null : g;
                        return true;
                    }
                    return false;

                default:
                    // Unknown/None: fall back to a CLR graph
                    result = ToClr(value);
                    return true;
            }
        }

        // ----- model reply parsing -----
        //
        // Model output is advisory and can never be trusted: it may interleave
        // explanation around the object or wrap it in Markdown fences.  The first
        // object-shaped span of the reply is taken.
        //
        // Returns null when the reply contains no usable object.
        public static JsonElement? ExtractObject(string reply)
        {
            if (string.IsNullOrWhiteSpace(reply)) return null;

            var start = reply.IndexOf('{');
            var end   = reply.LastIndexOf('}');
            if (start < 0 || end <= start) return null;

            try
            {
                var reader = new Utf8JsonReader(System.Text.Encoding.UTF8.GetBytes(reply.Substring(start)));
                using var document = JsonDocument.ParseValue(ref reader);
                var element = document.RootElement.Clone();
                return element.ValueKind == JsonValueKind.Object ? (JsonElement?)element : null;
            }
            catch (System.Text.Json.JsonException) { return null; }
        }

        // Safe property access: a missing key, a JSON null and the wrong type all
        // read as null, so callers never have to inspect what a model returned.
        public static string Prop(JsonElement element, string name)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                    return property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()?.Trim() : null;
            }

            return null;
        }

        // The named array from a parsed reply, or an empty list -- never null.
        public static List<JsonElement> Array(JsonElement element, string name)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind == JsonValueKind.Array)
                    return property.Value.EnumerateArray().ToList();
            }

            return new List<JsonElement>();
        }
    }
}
