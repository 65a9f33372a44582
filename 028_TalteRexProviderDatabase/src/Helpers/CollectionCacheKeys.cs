/*
 * Builds string cache keys and version tokens for cached record queries and metadata. A
 * collection, and the meta schema, each have a version key whose stored value is a token from
 * NewVersionToken. That token is embedded in query and meta keys, so storing a new token makes
 * later lookups miss every older entry without deleting it. Query conditions pass through
 * Canonicalize and then Hash, so condition objects that differ only in property order, string
 * padding or letter case yield the same key.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalteRex.Provider.Database.Helpers;

/// <summary>
/// Cache layout for the Cached decorator. Three thin entry kinds (spec sec. 6):
/// per-collection record queries, per-collection meta, site-wide meta.
/// A data change bumps <see cref="CollectionVersionKey"/>, which orphans every
/// record-query key under that collection lazily.
/// </summary>
internal static class CollectionCacheKeys
{
    internal const string RecordsScope = "rec";
    internal const string MetaScope = "meta";
    internal const string MetaSchemaId = "schema";

    /// <summary>
    /// Eight random bytes give a 16-character lowercase hex token.
    /// </summary>
    internal static string NewVersionToken() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    /// <summary>
    /// The version key holds only the collection name, with no binding part.
    /// </summary>
    internal static string CollectionVersionKey(string collection) => $"ver:{RecordsScope}:{collection}";

    internal static string MetaSchemaVersionKey() => $"ver:{MetaScope}:{MetaSchemaId}";

    /// <summary>`{binding}:rec:{collection}:v_{version}:{conditionsHash}:{permDigest}` (spec sec. 6.5).</summary>
    internal static string CollectionQueryKey(string binding, string collection, string version, object? conditions, string permDigest)
        => $"{binding}:{RecordsScope}:{collection}:v_{version}:{Hash(Canonicalize(conditions))}:{permDigest}";

    /// <summary>Prefix shared by every record-query key of a collection (spec sec. 6.5).</summary>
    internal static string CollectionQueryPrefix(string binding, string collection)
        => $"{binding}:{RecordsScope}:{collection}:";

    /// <summary>`meta:{kind}[:{id}]:v_{version}` (spec sec. 6.6).</summary>
    internal static string MetaKey(string kind, string? id, string version)
        => string.IsNullOrWhiteSpace(id)
            ? $"{MetaScope}:{kind}:v_{version}"
            : $"{MetaScope}:{kind}:{id}:v_{version}";

    /// <summary>
    /// The literal "meta:" matches MetaScope, and keys built without an id also start with this
    /// prefix.
    /// </summary>
    internal static string MetaPrefix(string kind) => $"meta:{kind}:";

    /// <summary>
    /// A null input is hashed as the empty string. The result is always 64 lowercase hex
    /// characters.
    /// </summary>
    internal static string Hash(string raw)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw ?? ""))).ToLowerInvariant();

    /// <summary>
    /// Whitespace-normalized, key-order-independent canonical form of
    /// adjacent_conditions (spec sec. 6.5). Values are compared trimmed and
    /// lower-cased; nested objects/arrays are normalized recursively.
    /// </summary>
    internal static string Canonicalize(object? conditions)
    {
        if (conditions is null)
        {
            // A null argument yields the same text as a JSON null value, so both share one hash.
            return "null";
        }

        // A string argument is serialized as one JSON string, not parsed as JSON text. For
        // example, "{\"A\":1}" is hashed as the lower-cased string value, not as an object.
        JsonDocument document = conditions is string s
            ? JsonDocument.Parse(JsonSerializer.Serialize(s))
            : JsonDocument.Parse(JsonSerializer.Serialize(conditions));

        // The document is disposed only after WriteCanonical has copied everything into the
        // builder.
        using (document)
        {
            var builder = new StringBuilder();
            WriteCanonical(document.RootElement, builder);
            return builder.ToString();
        }
    }

    private static void WriteCanonical(JsonElement element, StringBuilder builder)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                builder.Append('{');
                var first = true;
                // An ordinal sort of property names removes key order. For example, {"b":1,"a":" X
                // "} and {"a":"x","b":1} both write {"a":"x","b":1}, and the resulting query key
                // looks like main:rec:orders:v_ab12:<hash>:<permDigest>.
                foreach (var property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    if (!first) builder.Append(',');
                    first = false;
                    builder.Append(JsonSerializer.Serialize(property.Name));
                    builder.Append(':');
                    WriteCanonical(property.Value, builder);
                }
                builder.Append('}');
                break;

            case JsonValueKind.Array:
                builder.Append('[');
                var firstItem = true;
                // Array order is kept, so [1,2] and [2,1] hash differently.
                foreach (var item in element.EnumerateArray())
                {
                    if (!firstItem) builder.Append(',');
                    firstItem = false;
                    WriteCanonical(item, builder);
                }
                builder.Append(']');
                break;

            case JsonValueKind.String:
                // Re-serializing the normalized value keeps quoting and escaping uniform
                // regardless of how the input escaped it.
                builder.Append(JsonSerializer.Serialize((element.GetString() ?? "").Trim().ToLowerInvariant()));
                break;

            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                builder.Append("null");
                break;

            default:
                // Numbers and true/false are copied as raw text, so 1 and 1.0 produce different
                // canonical forms.
                builder.Append(element.GetRawText());
                break;
        }
    }
}
