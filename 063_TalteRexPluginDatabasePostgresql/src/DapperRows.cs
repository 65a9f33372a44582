/*
 * Copies each untyped Dapper row into a new Dictionary keyed by column name, and returns the rows
 * as a list, so the input is enumerated once, when the method is called.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalteRex.Plugin.Database.Postgresql;

// Dapper returns untyped rows whose runtime type implements
// IDictionary<string,object>; each row is copied into a plain Dictionary.
internal static class DapperRows
{
    public static IEnumerable<Dictionary<string, object?>> ToDictionaries(IEnumerable<object> rows)
    {
        return rows.Select(row =>
        {
            var dict = (IDictionary<string, object?>)row;
            return dict.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }).ToList();
    }
}
