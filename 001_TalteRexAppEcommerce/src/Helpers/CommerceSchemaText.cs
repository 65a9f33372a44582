/*
 * Builds JSON Schema 2020-12 objects and turns them into three things: TypeScript interface text,
 * a canonical key-sorted JSON string, and a copy whose properties are back in declared order.
 * Root, Type, Enum, Array and Object assemble schemas. ToTypeScript walks one through ObjectBody,
 * TypeOf and Single, which call each other for nested objects, arrays and unions, while Comment
 * and Literal supply trailing notes and literal types. Ordered depends on x-order numbers written
 * earlier by NumberProperties; without them it keeps each properties map in its existing order.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TalteRex.App.Ecommerce.Helpers;

/// <summary>
/// Schema construction and its two mechanical projections: TypeScript definitions and
/// canonical text.
/// </summary>
public static class CommerceSchemaText
{
    public const string Dialect = "https://json-schema.org/draft/2020-12/schema";

    // Leading digit is legal JSON Schema but not a legal TypeScript identifier.
    private static readonly Regex IdentifierPattern = new("^[A-Za-z_$][A-Za-z0-9_$]*$", RegexOptions.Compiled);
    /// <summary>
    /// Null or empty gives false. A property key that fails this check is emitted quoted instead,
    /// so 2nd is written as '2nd'.
    /// </summary>
    public static bool IsIdentifier(string name) => !string.IsNullOrEmpty(name) && IdentifierPattern.IsMatch(name);

    // ---------- construction --------------------------------------------------
    public static string Pascal(string text)
    {
        var sb = new System.Text.StringBuilder();
        // Splits on each run of characters other than ASCII letters and digits and drops empty
        // pieces, so "order-status line" gives OrderStatusLine and null gives "". Only the first
        // letter of each piece is raised, so "SKU code" gives SKUCode, and "2nd item" gets an
        // underscore prefix: _2ndItem.
        foreach (var part in System.Text.RegularExpressions.Regex.Split(text ?? "", "[^A-Za-z0-9]+").Where(p => p.Length > 0))
        {
            sb.Append(char.ToUpperInvariant(part[0])).Append(part.Substring(1));
        }
        var result = sb.ToString();
        return result.Length > 0 && char.IsDigit(result[0]) ? "_" + result : result;
    }

    /// <summary>A top-level definition: object schema, required fields listed once each.</summary>
    public static JsonObject Root(string name, string? description, JsonObject properties, IEnumerable<string> required, bool additionalProperties)
    {
        var schema = new JsonObject
        {
            ["$schema"] = Dialect,
            ["title"] = name,
        };
        if (!string.IsNullOrWhiteSpace(description)) schema["description"] = description;
        schema["type"] = "object";
        // The properties node becomes owned by the returned schema, and System.Text.Json rejects a
        // node that already has another parent.
        schema["properties"] = properties;
        // Distinct keeps the first occurrence of each name in order. An empty list leaves out
        // required entirely.
        var list = required.Distinct().ToList();
        if (list.Count > 0) schema["required"] = new JsonArray(list.Select(r => JsonValue.Create(r)).ToArray());
        schema["additionalProperties"] = additionalProperties;
        return schema;
    }

    public static JsonObject Type(string type, string? title = null)
    {
        var schema = new JsonObject();
        if (!string.IsNullOrWhiteSpace(title)) schema["title"] = title;
        schema["type"] = type;
        return schema;
    }

    public static JsonObject Enum(IEnumerable<string> values, string? title = null)
    {
        var schema = Type("string", title);
        // Duplicate values collapse, keeping first-seen order. An empty value list still writes an
        // empty enum, which TypeOf skips, rendering plain string.
        schema["enum"] = new JsonArray(values.Distinct().Select(v => JsonValue.Create(v)).ToArray());
        return schema;
    }

    public static JsonObject Array(JsonObject items, string? title = null)
    {
        var schema = Type("array", title);
        schema["items"] = items;
        return schema;
    }

    public static JsonObject Object(JsonObject properties, IEnumerable<string>? required = null, string? title = null)
    {
        var schema = Type("object", title);
        schema["properties"] = properties;
        // Unlike Root, required names are not deduplicated here. additionalProperties is fixed at
        // false, so ObjectBody emits no index signature for these objects.
        var list = (required ?? System.Array.Empty<string>()).ToList();
        if (list.Count > 0) schema["required"] = new JsonArray(list.Select(r => JsonValue.Create(r)).ToArray());
        schema["additionalProperties"] = false;
        return schema;
    }

    // ---------- TypeScript projection -----------------------------------------
    public static string ToTypeScript(string name, JsonObject schema)
    {
        var sb = new System.Text.StringBuilder();
        var description = Text(schema["description"]);
        if (description is not null) sb.Append("/** ").Append(description.Replace("*/", "* /")).Append(" */\n");
        sb.Append("interface ").Append(name).Append(' ');
        sb.Append(ObjectBody(schema, 0));
        return sb.ToString();
    }

    private static string ObjectBody(JsonObject schema, int depth)
    {
        // Fields sit one level deeper than the closing brace: at depth 0 fields get two spaces and
        // the brace none. A nested body at depth 1 gets four and two, so it lines up under its
        // field.
        var indent = new string(' ', (depth + 1) * 2);
        // Only non-blank string entries count as required. Without a required list, every field is
        // written optional with ?:.
        var required = new HashSet<string>((schema["required"] as JsonArray)?.Select(Text).Where(r => r is not null)!
                                           ?? Enumerable.Empty<string>())!;
        var sb = new System.Text.StringBuilder("{\n");

        if (schema["properties"] is JsonObject properties)
        {
            foreach (var (key, node) in properties)
            {
                // A property whose schema is not an object is treated as empty, which TypeOf
                // renders as unknown.
                var field = node as JsonObject ?? new JsonObject();
                var optional = IsIdentifier(key) ? key : Quote(key);
                sb.Append(indent).Append(optional).Append(required.Contains(key) ? ": " : "?: ").Append(TypeOf(field, depth + 1)).Append(';');
                var comment = Comment(key, field);
                if (comment is not null) sb.Append(" // ").Append(comment);
                sb.Append('\n');
            }
        }

        // A schema-valued additionalProperties yields a typed index signature, true yields
        // unknown, and false or absence yields none.
        if (schema["additionalProperties"] is JsonObject rest)
        {
            sb.Append(indent).Append("[key: string]: ").Append(TypeOf(rest, depth + 1)).Append(";\n");
        }
        else if (schema["additionalProperties"] is JsonValue open && open.TryGetValue<bool>(out var allowed) && allowed)
        {
            sb.Append(indent).Append("[key: string]: unknown; // keys not described above, e.g. from removed fields\n");
        }

        sb.Append(new string(' ', depth * 2)).Append('}');
        return sb.ToString();
    }

    private static string TypeOf(JsonObject schema, int depth)
    {
        // The first of $ref, const, enum, oneOf, anyOf and type that applies decides the whole
        // result.
        if (schema["$ref"] is { } reference)
        {
            var anchor = Text(reference);
            if (anchor is not null)
            {
                // The name is the text after the last slash, so #/$defs/Address gives Address, and
                // a ref with no slash is used whole. A name that is not an identifier becomes
                // unknown.
                var name = anchor[(anchor.LastIndexOf('/') + 1)..];
                return IsIdentifier(name) ? name : "unknown";
            }
        }

        if (schema["const"] is { } fixedValue) return Literal(fixedValue);

        if (schema["enum"] is JsonArray allowed && allowed.Count > 0)
        {
            return string.Join(" | ", allowed.Select(Literal));
        }

        foreach (var combinator in new[] { "oneOf", "anyOf" })
        {
            if (schema[combinator] is JsonArray alternatives && alternatives.Count > 0)
            {
                // Each alternative is parenthesised if it is itself a union, and identical
                // renderings are merged. oneOf wins when both combinators are present.
                return string.Join(" | ", alternatives.Select(o => o is JsonObject obj ? Wrap(TypeOf(obj, depth)) : "unknown").Distinct());
            }
        }

        if (schema["type"] is not { } typeNode) return "unknown";

        // type may itself be an array (e.g. ["string", "null"])
        if (typeNode is JsonArray types)
        {
            // For ["string", "null"] this gives string | null. A non-string entry passes null to
            // Single and becomes unknown.
            return string.Join(" | ", types.Select(t => Single(Text(t), schema, depth)).Distinct());
        }

        return Single(Text(typeNode), schema, depth);
    }

    /// <summary>
    /// Both integer and number map to number. An array's item type is wrapped, so ('a' | 'b')[]
    /// keeps the union inside the brackets. An object with properties is rendered as an inline
    /// body.
    /// </summary>
    private static string Single(string? type, JsonObject schema, int depth) => type switch
    {
        "string" => "string",
        "number" or "integer" => "number",
        "boolean" => "boolean",
        "null" => "null",
        "array" when schema["items"] is JsonObject items => Wrap(TypeOf(items, depth)) + "[]",
        "array" => "unknown[]",
        "object" when schema["properties"] is JsonObject => ObjectBody(schema, depth),
        "object" when schema["additionalProperties"] is JsonObject map => "Record<string, " + TypeOf(map, depth) + ">",
        "object" => "Record<string, unknown>",
        _ => "unknown",
    };

    /// <summary>
    /// Parentheses are added only for a bar at the top level, since a bar inside braces or angle
    /// brackets already binds correctly.
    /// </summary>
    private static string Wrap(string type) => HasTopLevelUnion(type) ? "(" + type + ")" : type;

    // A union bar counts only outside braces, brackets, quoted literals and line comments.
    private static bool HasTopLevelUnion(string type)
    {
        var depth = 0;
        var quoted = false;
        for (var i = 0; i < type.Length; i++)
        {
            var c = type[i];
            // Inside a quoted literal a backslash skips the next character, so 'it\'s' does not
            // end at the inner quote. A // field comment is skipped up to its newline, so
            // apostrophes or bars in a description are not read as type syntax.
            if (quoted) { if (c == '\\') i++; else if (c == '\'') quoted = false; }
            else if (c == '\'') quoted = true;
            else if (c == '/' && i + 1 < type.Length && type[i + 1] == '/') { while (i < type.Length && type[i] != '\n') i++; }
            else if (c == '{' || c == '(' || c == '<' || c == '[') depth++;
            else if (c == '}' || c == ')' || c == '>' || c == ']') depth--;
            else if (c == '|' && depth == 0) return true;
        }
        return false;
    }

    private static string? Comment(string key, JsonObject schema)
    {
        var parts = new List<string>();
        var title = Text(schema["title"]);
        // A title that only restates the key, ignoring spaces and case, is dropped unless a unit
        // needs it. Key unitPrice with title Unit Price gives no title, but with x-unit g it gives
        // Unit Price (g).
        if (title is not null && string.Equals(title.Replace(" ", ""), key.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) && Text(schema["x-unit"]) is null) title = null;
        var unit = Text(schema["x-unit"]);
        // The unit belongs with the title — "Step (1000)" is ambiguous, "Step (g)" is not.
        if (title is not null) parts.Add(unit is null ? title : title + " (" + unit + ")");
        else if (unit is not null) parts.Add(unit);

        // An array field takes its format from its items, so an array of dates is also marked ISO
        // date.
        var format = Text(schema["format"]) ?? Text((schema["items"] as JsonObject)?["format"]);
        // The bare key name hides semantics that only live here, so they surface here.
        switch (format)
        {
            case "date": parts.Add("ISO date"); break;
            case "date-time": parts.Add("ISO date-time"); break;
        }
        if (schema["x-filterable"] is JsonValue flagged && flagged.TryGetValue<bool>(out var filterable) && filterable) parts.Add("filterable");

        var description = Text(schema["description"]);
        if (description is not null && description != title) parts.Add(description);
        // Newlines become spaces because a newline would end the // comment and leave the rest as
        // broken TypeScript.
        return parts.Count == 0 ? null : string.Join(" — ", parts).Replace("\n", " ");
    }

    /// <summary>
    /// Strings become quoted literals and booleans become true or false. Other values, such as
    /// numbers, keep their JSON text, and a null node is the null type. Objects and arrays have no
    /// literal form and give unknown.
    /// </summary>
    private static string Literal(JsonNode? node) => node switch
    {
        null => "null",
        JsonValue v when v.TryGetValue<string>(out var s) => Quote(s),
        JsonValue v when v.TryGetValue<bool>(out var b) => b ? "true" : "false",
        JsonValue v => v.ToJsonString(),
        _ => "unknown",
    };

    /// <summary>
    /// Backslashes must be escaped before quotes; otherwise the backslash added for each quote
    /// would be doubled again. For example, it's becomes 'it\'s'.
    /// </summary>
    private static string Quote(string text) => "'" + text.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

    // ---------- searchable projection -----------------------------------------
    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text) ? text : null;

    /// <summary>
    /// Deterministic rendering of an instance — keys sorted, array order kept. It has to
    /// change if and only if the value changes, not if the node's internal ordering does.
    /// </summary>
    public static string Canonical(JsonNode? node) => Sorted(node)?.ToJsonString() ?? "null";

    private static JsonNode? Sorted(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject o:
                // Builds a new tree, leaving the input untouched. Keys sort ordinally, so
                // uppercase comes before lowercase, and array order is kept: {"b":1,"a":[2,1]}
                // becomes {"a":[2,1],"b":1}.
                return new JsonObject(o.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new KeyValuePair<string, JsonNode?>(p.Key, Sorted(p.Value))));
            case JsonArray a:
                return new JsonArray(a.Select(Sorted).ToArray());
            case JsonValue v:
                // Reparsing a leaf guarantees it is a standalone (unparented) node, which a
                // node still owned by its parent is not.
                return JsonNode.Parse(v.ToJsonString());
            default:
                return null;
        }
    }

    /// <summary>
    /// Annotates each named property with its declaration position (`x-order`), recursing
    /// through values and array items, so that field order within a schema's source can be
    /// restored by <see cref="Ordered"/>.
    /// </summary>
    public static void NumberProperties(JsonObject schema)
    {
        if (schema["properties"] is not JsonObject properties) return;
        // The index advances for every entry, including non-object ones, so x-order matches source
        // position even where a value gets no number.
        var index = 0;
        foreach (var (_, node) in properties)
        {
            if (node is JsonObject child)
            {
                child["x-order"] = index;
                NumberProperties(child);
                // Recursion reaches nested properties and array item schemas, but not oneOf or
                // additionalProperties. Running it again rewrites the same numbers.
                if (child["items"] is JsonObject items) NumberProperties(items);
            }
            index++;
        }
    }

    /// <summary>
    /// Returns a copy with every object's `properties` ordered by declared position
    /// (`x-order`, then original position). Everything else is copied in its existing
    /// key order.
    /// </summary>
    public static JsonNode? Ordered(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject o:
                var result = new JsonObject();
                foreach (var (key, value) in o)
                {
                    if (key == "properties" && value is JsonObject p)
                    {
                        // Entries without an integer x-order sort after all numbered ones, and
                        // ties keep source position. So b with x-order 1, a with 0 and unnumbered
                        // c come out as a, b, c. The x-order keys stay in the copy.
                        result[key] = new JsonObject(p.Select((pair, i) => new { pair, i })
                            .OrderBy(x => (x.pair.Value as JsonObject)?["x-order"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : int.MaxValue)
                            .ThenBy(x => x.i)
                            .Select(x => new KeyValuePair<string, JsonNode?>(x.pair.Key, Ordered(x.pair.Value))));
                    }
                    else
                    {
                        result[key] = Ordered(value);
                    }
                }
                return result;
            case JsonArray a:
                return new JsonArray(a.Select(Ordered).ToArray());
            case JsonValue v:
                return JsonNode.Parse(v.ToJsonString());
            default:
                return null;
        }
    }
}
