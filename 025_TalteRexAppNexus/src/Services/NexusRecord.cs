/*
 * Wraps one database row held as a name-to-value map and reads typed values from it. Each getter
 * goes through the indexer, which unwraps JSON elements into plain values. Conversions never
 * throw: a missing key, a null or an unparseable value gives null, or false for booleans.
 */
using System.Globalization;
using System.Text.Json;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Nexus.Services;

/// <summary>An untyped view over a single record, with safe conversions.</summary>
internal sealed class NexusRecord
{
    private readonly Dictionary<string, object?> _values;

    public NexusRecord(Dictionary<string, object?> values)
    {
        // Copies the map with a case-insensitive comparer, so "id" and "Id" find the same entry.
        // Input keys that differ only by case make this constructor throw.
        _values = new Dictionary<string, object?>(values, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing or unparseable id gives Guid.Empty rather than null.
    /// </summary>
    public Guid Id => GetGuid("Id") ?? Guid.Empty;

    /// <summary>
    /// A missing key and a JSON null both come back as null.
    /// </summary>
    public object? this[string key] => _values.TryGetValue(key, out object? value) ? Unwrap(value) : null;

    public string? GetString(string key)
    {
        object? value = this[key];
        return value is null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public Guid? GetGuid(string key)
    {
        object? value = this[key];
        return value switch
        {
            Guid guid => guid,
            _ => Guid.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out Guid parsed) ? parsed : null,
        };
    }

    public bool GetBool(string key)
    {
        object? value = this[key];
        // Only a real true or the text "true" in any casing gives true. A missing key, a JSON
        // number 1 or any other text gives false.
        return value is bool b ? b : (bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out bool parsed) && parsed);
    }

    public DateTime? GetDate(string key)
    {
        object? value = this[key];
        DateTime? dt = value switch
        {
            DateTime datetime => datetime,
            DateTimeOffset offset => offset.UtcDateTime,
            _ => DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime parsed) ? parsed : null,
        };

        // Normalize to UTC; an unspecified kind is treated as UTC.
        if (!dt.HasValue)
        {
            return null;
        }

        // An unspecified kind is relabelled as UTC without shifting the clock value. A local time
        // is converted.
        return dt.Value.Kind switch
        {
            DateTimeKind.Utc => dt.Value,
            DateTimeKind.Local => dt.Value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(dt.Value, DateTimeKind.Utc),
        };
    }

    private static object? Unwrap(object? value)
    {
        if (value is not JsonElement element)
        {
            return value;
        }

        // Numbers stay as their raw text, for example "42", so the string, Guid and date readers
        // parse them from text. Objects and arrays also come back as raw JSON text.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => element.GetRawText(),
        };
    }
}
