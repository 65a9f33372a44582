/*
 * Turns the loosely typed values the services receive into plain CLR values and scalars. ToElement
 * brings any input to a detached JsonElement, and ToClr walks that into dictionaries, lists,
 * strings, long or decimal numbers, booleans and null; Payload, ParseStored and Map build on this
 * pair. The row helpers reshape query results, and InsertedId and Count dig one value out of an
 * insert or count result. The scalar readers return a fallback or null on unreadable input, mostly
 * by parsing the text ToText produces.
 */
using TalteRex.App.GameStudio.Constants;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace TalteRex.App.GameStudio.Helpers;

// One place for the JSON value handling the services need: a query row comes back as
// System.Text.Json.JsonElement, a service method's own row build is a Dictionary, and a
// request body or a stored meta blob can be either. Convert.ToInt64 does not understand
// JsonElement, so every service reads values through these helpers.
public static class GsJson
{
	/// <summary>
	/// These are reading rules: names match in any case, trailing commas and comments are accepted,
	/// and quoted numbers such as "5" bind to numeric properties. No naming policy is set, so
	/// writing keeps CLR property names.
	/// </summary>
	public static readonly JsonSerializerOptions Options = new()
	{
		PropertyNameCaseInsensitive	= true,
		AllowTrailingCommas			= true,
		ReadCommentHandling			= JsonCommentHandling.Skip,
		NumberHandling				= JsonNumberHandling.AllowReadingFromString
	};

	/// <summary>
	/// Every case ends in Clone, so the element no longer depends on a JsonDocument that is never
	/// disposed here. Null becomes a JSON null element, not a default JsonElement, whose kind is
	/// Undefined.
	/// </summary>
	public static JsonElement ToElement(object obj)
	{
		switch(obj)
		{
			case null: return JsonDocument.Parse("null").RootElement.Clone();
			case JsonElement e: return e.Clone();
			case JsonDocument d: return d.RootElement.Clone();
			case Newtonsoft.Json.Linq.JToken t:
				// A JToken is round-tripped through text instead of being handed to
				// System.Text.Json's serializer.
				return JsonDocument.Parse(t.ToString(Newtonsoft.Json.Formatting.None)).RootElement.Clone();
			default: return JsonSerializer.SerializeToElement(obj, Options);
		}
	}

	// The top-level properties of an object as CLR values, keys compared case-insensitively;
	// anything that is not a JSON object gives an empty map.
	public static Dictionary<string, object> Payload(object obj)
	{
		var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		var element = ToElement(obj);
		if(element.ValueKind != JsonValueKind.Object) return result;

		foreach(var property in element.EnumerateObject()) result[property.Name] = ToClr(property.Value);
		return result;
	}

	/// <summary>
	/// Nested objects get an ordinal, case-sensitive Dictionary, unlike the top level that Payload
	/// and Map build, and a repeated property name keeps its last value.
	/// </summary>
	public static object ToClr(JsonElement element)
	{
		switch(element.ValueKind)
		{
			case JsonValueKind.Object:
				var map = new Dictionary<string, object>();
				foreach(var property in element.EnumerateObject()) map[property.Name] = ToClr(property.Value);
				return map;

			case JsonValueKind.Array:
				return element.EnumerateArray().Select(ToClr).ToList();

			case JsonValueKind.String:
				return element.GetString();

			case JsonValueKind.Number:
				// Whole numbers that fit stay long (42 gives 42L); fractions and values beyond
				// long range become decimal (4.5 gives 4.5m).
				return element.TryGetInt64(out var whole) ? whole : element.GetDecimal();

			case JsonValueKind.True:
				return true;

			case JsonValueKind.False:
				return false;

			default:
				return null;
		}
	}

	// ---- Stored JSON columns ----
	// A JSON column (a release's card, a wallet's codes, a rules blob...) is kept as text
	// and read back out here.
	public static object ParseStored(object value)
	{
		switch(value)
		{
			case null:
			case DBNull:
				return null;

			case JsonElement element:
				return ToClr(element);

			// The token goes through ToElement first, so it comes out as the same dictionary, list
			// and scalar types as a stored string would.
			case JToken token:
				return ToClr(ToElement(token));

			case string text:
			{
				if(string.IsNullOrWhiteSpace(text)) return null;

				try
				{
					// Bare scalars parse too: "42" gives 42L and "true" gives true.
					var element = JsonDocument.Parse(text).RootElement.Clone();

					// A value that comes back holding the inner JSON as an escaped
					// string is unwrapped one level more here.
					if(element.ValueKind == JsonValueKind.String)
					{
						var inner = element.GetString();
						// Example: stored text that parses to the string {"a":1} starts with a
						// brace, so it is parsed again into a map holding a = 1L, while a string
						// such as red is returned as is; only one extra level is unwrapped.
						if(!string.IsNullOrWhiteSpace(inner) && inner.TrimStart().StartsWith('{') || (!string.IsNullOrWhiteSpace(inner) && inner.TrimStart().StartsWith('[')))
							return ToClr(JsonDocument.Parse(inner).RootElement);
					}

					return ToClr(element);
				}
				catch
				{
					// Invalid JSON, including an inner string that fails its second parse, comes
					// back as the original text.
					return text;
				}
			}

			default:
				return value;
		}
	}

	public static string Serialize(object value) => JsonSerializer.Serialize(value, Options);

	// ---- GetSqlData results ----
	// An array query comes back as a CLR List<Dictionary<string, object>>, everything else
	// as a single Dictionary; a service reads both as rows.
	public static List<Dictionary<string, object>> Rows(object data)
	{
		switch(data)
		{
			case null: return new();
			case Dictionary<string, object> single: return new() { single };
			// A List<Dictionary<string, object>> matches here through covariance; items that are
			// not such dictionaries are dropped.
			case IEnumerable<object> list: return list.OfType<Dictionary<string, object>>().ToList();
			default: return new();
		}
	}

	// Copies a row with case-sensitive keys, parsing the named JSON columns and turning
	// DBNull into null.
	public static Dictionary<string, object> Normalize(Dictionary<string, object> row, ISet<string> jsonColumns)
	{
		// Keys are compared ordinally, so a column is parsed only when its name matches a
		// jsonColumns entry exactly, case included.
		var result = new Dictionary<string, object>(StringComparer.Ordinal);
		foreach(var pair in row)
			result[pair.Key] = jsonColumns.Contains(pair.Key) ? ParseStored(pair.Value) : pair.Value is DBNull ? null : pair.Value;

		return result;
	}

	/// <summary>
	/// A missing key and a stored null both read as null.
	/// </summary>
	public static object Get(IDictionary<string, object> row, string key) => row.TryGetValue(key, out var value) ? value : null;

	// ---- Inserted ids ----
	// What an insert hands back differs: the generated id itself, a bare string, a
	// dictionary holding it under "Id", or an array of any of those (its first item is
	// read). Returns null when no GUID is in it.
	public static Guid? InsertedId(object data)
	{
		switch(data)
		{
			case null: return null;
			// Guid.Empty is returned as is here, whereas ToGuid turns it into null.
			case Guid id: return id;
			case string text: return Guid.TryParse(text, out var parsed) ? parsed : null;
			case JsonElement element: return InsertedId(ToClr(element));

			case IDictionary map when map.Contains("Id"):
				return InsertedId(map["Id"]);

			// Strings were matched earlier, so they are never walked as characters; only the first
			// item is read, and an empty sequence gives null.
			case IEnumerable sequence when data is not string:
				foreach(var item in sequence)
					return InsertedId(item);
				return null;

			default:
				return Guid.TryParse(data.ToString(), out var guid) ? guid : null;
		}
	}

	// What a count query hands back: a dictionary holding the count column (handlers
	// differ on its name), a list whose first item is read, or the number itself. A
	// dictionary without a count column gives 0.
	public static long Count(object data)
	{
		switch(data)
		{
			case null: return 0;
			case JsonElement element: return Count(ToClr(element));

			case IDictionary map:
				// The first name present wins, so a map holding both Count and total reads Count.
				// Example: {"total": "7"} reaches ToLong("7") and gives 7.
				foreach(var key in new[] { "Count", "count", "Total", "total" })
					if(map.Contains(key))
						return Count(map[key]);
				return 0;

			case IEnumerable sequence when data is not string:
				foreach(var item in sequence)
					return Count(item);
				return 0;

			default:
				// Strings land here because of the guard above: "12" gives 12, and unreadable text
				// gives 0.
				return ToLong(data);
		}
	}

	public static Guid? ToGuid(object value)
	{
		switch(value)
		{
			// Guid.Empty counts as absent on both paths, the same as null or text that does not
			// parse.
			case Guid guid: return guid == Guid.Empty ? null : guid;
			case null: return null;
			default: return Guid.TryParse(value.ToString(), out var parsed) && parsed != Guid.Empty ? parsed : null;
		}
	}

	// ---- Scalar casting ----
	// A row value holds whatever the table returned: a CLR number, a JSON string, or an
	// element. `Convert.ToInt64` insists on an IConvertible, so every service reads rows
	// through these instead of Convert.ToInt64/ToInt32 directly.
	public static string ToText(object value)
	{
		string text;

		// JsonElement is checked first: a string element yields its unquoted value, JSON null
		// yields null, and other kinds yield raw JSON. Numbers, dates and GUIDs use the invariant
		// culture, so 1.5 reads "1.5".
		switch(value)
		{
			case JsonElement element: text = element.ValueKind == JsonValueKind.String ? element.GetString() : element.ValueKind == JsonValueKind.Null ? null : element.GetRawText(); break;
			case IFormattable formattable: text = formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture); break;
			case null: text = null; break;
			default: text = value.ToString(); break;
		}

		// Blank text becomes null and the rest is trimmed, so "  7 " reads as "7".
		return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
	}

	/// <summary>
	/// Out-of-range values clamp, and fractions are cut toward zero: 3000000000L gives
	/// int.MaxValue, and 7.9m gives 7.
	/// </summary>
	public static int ToInt(object value, int fallback = 0)
	{
		switch(value)
		{
			case int number: return number;
			case long number: return number > int.MaxValue ? int.MaxValue : number < int.MinValue ? int.MinValue : (int)number;
			case decimal number: return (int)Math.Clamp(number, int.MinValue, int.MaxValue);
			case double number: return (int)Math.Clamp(number, int.MinValue, int.MaxValue);
			// NumberStyles.Any also takes thousands separators, exponents and currency signs, so
			// "1,234.9" gives 1234 and "1e3" gives 1000.
			default: return decimal.TryParse(ToText(value), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? (int)Math.Clamp(parsed, int.MinValue, int.MaxValue) : fallback;
		}
	}

	public static long ToLong(object value, long fallback = 0)
	{
		switch(value)
		{
			case long number: return number;
			case int number: return number;
			case decimal number: return (long)Math.Clamp(number, long.MinValue, long.MaxValue);
			case double number: return number >= long.MaxValue ? long.MaxValue : number <= long.MinValue ? long.MinValue : (long)number;
			default: return decimal.TryParse(ToText(value), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? (long)Math.Clamp(parsed, long.MinValue, long.MaxValue) : fallback;
		}
	}

	// NULL until a caller chooses what an absent number means: a score a game never
	// sent must not be indistinguishable from a score of 0.
	public static decimal? ToDecimal(object value)
	{
		switch(value)
		{
			case decimal number: return number;
			case long number: return number;
			case int number: return number;
			case double number: return double.IsFinite(number) ? (decimal)number : null;
			case float number: return float.IsFinite(number) ? (decimal)number : null;
			// NumberStyles.Number takes signs, separators and a decimal point but no exponent, so
			// "1e3" gives null here while ToLong reads 1000.
			default: return decimal.TryParse(ToText(value), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
		}
	}

	public static bool ToBool(object value, bool fallback = false)
	{
		switch(value)
		{
			case bool flag: return flag;
			case null: return fallback;
			// Only "true" or "false" in any case parse, so "1" or "yes" return fallback.
			default: return bool.TryParse(value.ToString(), out var parsed) ? parsed : fallback;
		}
	}

	// Date columns surface as DateTime or as text depending on the engine: anything else
	// is read as a timestamp, and UTC is assumed for values that carry no offset or kind.
	public static DateTime? ToDate(object value)
	{
		switch(value)
		{
			case null: return null;
			// An Unspecified DateTime keeps its clock values and is only labelled UTC; a Local one
			// is converted first.
			case DateTime date: return DateTime.SpecifyKind(date.Kind == DateTimeKind.Unspecified ? date : date.ToUniversalTime(), DateTimeKind.Utc);
			case DateTimeOffset offset: return offset.UtcDateTime;

			default:
				var text = ToText(value);
				// Text with an offset is shifted to UTC, and text without one is read as UTC
				// already.
				return text != null && DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed) ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc) : null;
		}
	}

	// The map out of a JSON column, keys compared case-insensitively.
	public static Dictionary<string, object> Map(object value)
	{
		var map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		// Only an object yields entries; arrays, scalars and invalid text give an empty map, and
		// nested maps keep case-sensitive keys.
		if(ParseStored(value) is IDictionary<string, object> inner) foreach(var pair in inner) map[pair.Key] = pair.Value;
		return map;
	}

	/// <summary>
	/// Cuts toward zero with no separators or decimals: 1234.9 gives "1234", and -2.7 gives "-2".
	/// </summary>
	public static string ScoreText(decimal score) => decimal.Truncate(score).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>The row reader in the form row.Get(key).</summary>
public static class GsJsonExtensions
{
	public static object Get(this IDictionary<string, object> row, string key) => GsJson.Get(row, key);
}
