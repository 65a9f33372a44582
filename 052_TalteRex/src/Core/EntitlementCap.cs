/*
 * Narrows an organization's entitlement value to the licensed ceiling according to the value type.
 * Numbers take the lower value, with -1 meaning unlimited, and booleans combine with AND. Options
 * keep the earlier list entry, and a few list codes take a union or intersection of
 * comma-separated items. A null or unknown type returns the ceiling.
 */
using System.Globalization;

namespace TalteRex.Core;

internal static class EntitlementCap
{
    /// <summary>
    /// Allow-list codes: the capped list keeps only the items both sides permit, matched
    /// case-insensitively.
    /// </summary>
    private static readonly HashSet<string> IntersectionListCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "OBROVIK_ALLOWED_COMPONENTS",
        "OBROVIK_ALLOWED_ACTIONS"
    };

    /// <summary>
    /// Deny-list codes: the capped list keeps every item from either side.
    /// </summary>
    private static readonly HashSet<string> UnionListCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "OBROVIK_PROHIBITED_ACTIONS"
    };

    public static string Cap(
        string code,
        string value,
        string ceiling,
        string valueType,
        string options)
    {
        switch (valueType?.ToUpperInvariant())
        {
            case "INTEGER":
            case "NUMBER":
                // An unreadable value yields the ceiling, while an unreadable ceiling lets the
                // value through unchanged.
                if (!decimal.TryParse(
                        value,
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out var value0))
                    return ceiling;
                if (!decimal.TryParse(
                        ceiling,
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out var limit0))
                    return value;
                // A ceiling of -1 is unlimited, so the value passes. A value of -1, or one above
                // the ceiling, is capped. Example: "50" with ceiling "20" gives "20", and so does
                // "-1".
                if (limit0 == -1)
                    return value;
                return value0 == -1 || value0 > limit0 ? ceiling : value;

            case "BOOLEAN":
            {
                // false is absorbing: false or an unreadable value on either side gives false
                if (!bool.TryParse(value, out var value1) ||
                    !bool.TryParse(ceiling, out var limit1))
                    return "false";
                return value1 && limit1 ? "true" : "false";
            }
            case "OPTIONS":
            {
                // The list is ordered; keep whichever of the two comes first
                var order = (options ?? string.Empty)
                    .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .ToList();
                var valueIndex = order.FindIndex(t => t.Equals(value, StringComparison.OrdinalIgnoreCase));
                var limitIndex = order.FindIndex(t => t.Equals(ceiling, StringComparison.OrdinalIgnoreCase));
                // If the value or the ceiling is not in the list, or the list is empty, the
                // ceiling is returned. Example: options "basic, pro, enterprise", value "pro" and
                // ceiling "basic" give "basic", spelled as in the list.
                if (valueIndex >= 0 && limitIndex >= 0)
                    return order[Math.Min(valueIndex, limitIndex)];
                return ceiling;
            }
            // The union lists the value's items first, and Distinct keeps the first spelling.
            // Example: "A,B" with "b,C" gives "A,B,C".
            case "STRING":
                // A small set of codes names collections. Prohibitions combine.
                if (UnionListCodes.Contains(code))
                    return string.Join(",", Items(value).Concat(Items(ceiling))
                        .Distinct(StringComparer.OrdinalIgnoreCase));
                if (IntersectionListCodes.Contains(code))
                {
                    // An empty list yields to the other side.
                    var valueItems = Items(value);
                    var limitItems = Items(ceiling);
                    if (valueItems.Count == 0)
                        return ceiling;
                    if (limitItems.Count == 0)
                        return value;
                    // Keep only the items both sides allow.
                    var intersected = valueItems
                        .Where(i => limitItems.Contains(i, StringComparer.OrdinalIgnoreCase))
                        .ToList();
                    // Kept items have the value's spelling and order. If nothing is shared, the
                    // ceiling is returned instead of an empty list. Example: value "X,Y,Z" with
                    // ceiling "y,z" gives "Y,Z".
                    return intersected.Count > 0 ? string.Join(",", intersected) : ceiling;
                }
                // Any other string takes the ceiling.
                return ceiling;

            default:
                return ceiling;
        }
    }

    /// <summary>
    /// Splits on commas, trims each item and drops blanks, so "a, ,b" gives [a, b].
    /// </summary>
    private static List<string> Items(string value) =>
        value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
}
