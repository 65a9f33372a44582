/*
 * Evaluates policy component conditions. Matches requires every condition's attribute to be
 * present in the value dictionary and to pass Compare with its operator. Compare supports "=",
 * "!=" and comma-list "includes". Includes also writes its inputs, split items and result to the
 * console on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalteRex.Plugin.Authorization.AccessManager.Models;

namespace TalteRex.Plugin.Authorization.AccessManager.Helpers;
public static class PolicyHelper
{
    // True when the component has conditions and each one holds for the named values.
    public static bool Matches(List<PolicyComponentValue> attributes, Dictionary<string, string> values)
    {
        // Values missing from the dictionary fail the condition, and the key lookup uses whatever
        // comparer the caller's dictionary was created with.
        return attributes.Count > 0 && attributes.All(a =>
            values.TryGetValue(a.Attribute, out var actual) && Compare(actual, a.Operator, a.Value));
    }

    public static bool Compare(string val1, string op, string val2)
    {
        // A null on either side fails every operator, including "!=", so a missing value never
        // counts as different.
        if (val1 == null || val2 == null)
        {
            return false;
        }

        // Equality ignores case, and any operator other than the three listed returns false.
        return op switch 
        { 
            "=" => string.Equals(val1, val2, StringComparison.OrdinalIgnoreCase), 
            "!=" => !string.Equals(val1, val2, StringComparison.OrdinalIgnoreCase), 
            "includes" => Includes(val1, val2), 
            _ => false 
        };
    }

    private static bool Includes(string val1, string val2)
    {
        // Debug 1: Show the raw input strings
        Console.WriteLine("===== INCLUDES DEBUG START =====");
        Console.WriteLine($"Raw val1 (LEFT - context): {val1}");
        Console.WriteLine($"Raw val2 (RIGHT - policy): {val2}");

        // Debug 2: Split, trim, lowercase and list left-side items
        var leftItems = val1
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim().ToLowerInvariant())
            .ToList();

        Console.WriteLine("LEFT values:");
        foreach (var item in leftItems)
        {
            Console.WriteLine($"  LEFT ITEM: '{item}'");
        }

        // Debug 3: Same for right side
        var rightItems = val2
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim().ToLowerInvariant())
            .ToList();

        Console.WriteLine("RIGHT values:");
        foreach (var item in rightItems)
        {
            Console.WriteLine($"  RIGHT ITEM: '{item}'");
        }

        // Debug 4: Loop through each left item and check if it matches
        bool result = false;

        // Both sides were split on commas, trimmed and lowercased, and the result is true as soon
        // as any left item appears on the right. Example: "Admin, Editor" against "editor,viewer"
        // gives true, and an empty left side gives false.
        foreach (var left in leftItems)
        {
            Console.WriteLine($"Checking LEFT '{left}' against RIGHT...");

            bool hasMatch = rightItems.Contains(left);

            Console.WriteLine($"  -> Match found? {hasMatch}");

            if (hasMatch)
            {
                result = true;
                Console.WriteLine("  -> EARLY MATCH FOUND, breaking loop");
                break;
            }
        }

        // Debug 5: Final result
        Console.WriteLine($"FINAL RESULT: {result}");
        Console.WriteLine("===== INCLUDES DEBUG END =====");

        return result;
    }
}
