/*
 * Wraps a stored row in a case-insensitive dictionary and reads its columns through tolerant
 * accessors. Each typed getter goes through the indexer, which unwraps `JsonElement` scalars
 * before the value is converted or parsed with the invariant culture. A missing column, a JSON
 * null and unparsable text therefore all end up as the getter's default of null, 0 or false.
 * `GetOpaque` reads the raw entry instead, so that structured JSON can be rebuilt rather than
 * flattened to text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace TalteRex.App.Captain.Password.Services;

/// <summary>
/// Case-insensitive, populator-independent view of a stored record. Rows may arrive as
/// <c>System.Text.Json.JsonElement</c> wrappers around scalars, so a direct cast such as
/// <c>(Guid)record["Id"]</c> would throw <c>InvalidCastException</c>. Every scalar therefore
/// goes through these tolerant accessors, which unwrap the value first and finish with
/// <c>Convert</c>/<c>Parse</c> — never a direct cast.
/// </summary>
internal sealed class CaptainPasswordRecord {
    private readonly Dictionary<string, object> _values;

    public CaptainPasswordRecord(Dictionary<string, object> values) {
        // The copy with `OrdinalIgnoreCase` makes "id" and "Id" the same column. A source
        // dictionary holding two keys that differ only in case makes this constructor throw
        // `ArgumentException`.
        _values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The record id, or <see cref="Guid.Empty"/> when absent/unparsable.</summary>
    public Guid Id => GetGuid("Id") ?? Guid.Empty;

    /// <summary>Raw (unwrapped) value, or <c>null</c> when the column is absent/NULL.</summary>
    public object this[string key] =>
        _values.TryGetValue(key, out var value) ? Unwrap(value) : null;

    public string GetString(string key) {
        var value = this[key];
        return value is null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public Guid? GetGuid(string key) {
        var value = this[key];
        // Text in any format `Guid.TryParse` accepts is also read. Null turns into empty text and
        // yields null, as does anything else that fails to parse.
        if (value is Guid g) return g;
        return Guid.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var parsed)
            ? parsed
            : null;
    }

    public int GetInt(string key) {
        var value = this[key];
        if (value is int i) return i;
        // A long is narrowed only inside the int range. For example, 3000000000L falls through to
        // the parse below, fails and yields 0.
        if (value is long l && l >= int.MinValue && l <= int.MaxValue) return (int)l;
        // Numbers from JSON arrive here as raw text, so "42" parses to 42. "42.5" or an
        // out-of-range value returns 0 rather than throwing.
        return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;
    }

    public bool GetBool(string key) {
        var value = this[key];
        if (value is bool b) return b;
        // Only "true" or "false", in any case, count. Text such as "1" or "yes" reads as false.
        return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var parsed) && parsed;
    }

    /// <summary>Normalizes to UTC: a value that arrives Unspecified is treated as UTC and a
    /// Local value is converted.</summary>
    public DateTime? GetDate(string key) {
        var value = this[key];
        var date = value switch {
            DateTime d => d,
            DateTimeOffset o => o.UtcDateTime,
            _ => DateTime.TryParse(
                    Convert.ToString(value, CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var parsed)
                ? (DateTime?)parsed
                : null,
        };
        if (date is null) return null;
        return date.Value.Kind switch {
            DateTimeKind.Utc => date.Value,
            DateTimeKind.Local => date.Value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(date.Value, DateTimeKind.Utc),
        };
    }

    /// <summary>Reads an opaque-object field. A <c>JsonElement</c> that wraps an object or array
    /// is deserialized into the equivalent CLR graph; text that looks like a JSON object or array
    /// is parsed the same way (falling back to the text itself when it does not parse). Any other
    /// value is returned as stored.</summary>
    public object GetOpaque(string key) {
        if (!_values.TryGetValue(key, out var raw) || raw is null) return null;

        if (raw is JsonElement element) {
            if (element.ValueKind is JsonValueKind.Object or JsonValueKind.Array) {
                return JsonSerializer.Deserialize<object>(element.GetRawText());
            }
            // A scalar element is unwrapped so that a JSON string still reaches the text check
            // below, while a number becomes its raw text.
            raw = Unwrap(element);
        }

        if (raw is string text) {
            var trimmed = text.TrimStart();
            // Only text whose first non-blank character is '{' or '[' is tried as JSON. For
            // example, "abc" is returned as stored.
            if (trimmed.StartsWith('{') || trimmed.StartsWith('[')) {
                try {
                    return JsonSerializer.Deserialize<object>(text);
                } catch (JsonException) {
                    // Malformed JSON-like text such as "{oops" is handed back verbatim, so a bad
                    // stored value never fails the read.
                    return text;
                }
            }
        }

        return raw;
    }

    /// <summary>
    /// Numbers come back as their raw text rather than a CLR number, so the typed getters must
    /// parse them. Objects and arrays also come back as raw JSON text.
    /// </summary>
    private static object Unwrap(object value) {
        if (value is not JsonElement element) return value;
        return element.ValueKind switch {
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.String => element.GetString(),
            _ => element.GetRawText(), // structural values
        };
    }
}
