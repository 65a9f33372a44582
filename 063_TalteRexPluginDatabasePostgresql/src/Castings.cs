/*
 * Helpers for turning Dapper's dynamic rows into plain dictionaries and for moving an object to
 * another type, either through a JSON round trip or through a plain reference cast.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TalteRex.Plugin.Database.Postgresql;

public static class Castings
{
    public static IEnumerable<T> GetDictionaryFromDapperDynamicIEnumerable<T>(IEnumerable<dynamic> data)
    {
        // The list of Dictionary<string, object?> is only cast, not converted, so T must be a type
        // every such dictionary already is, for example IDictionary<string, object?>; any other T
        // makes the cast throw.
        return CastObject<IEnumerable<T>>(
            data.Select(x=> {
                    IDictionary<string, object?> dictionary = x;
                    return dictionary.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }).ToList());
    }

    /// <summary>
    /// Serialize + deserialize through <c>System.Text.Json</c> with its default
    /// (case-sensitive) name matching.
    /// </summary>
    public static T? ConvertObject<T>(object M)
    where T : class
    {
        // Only members that the serializer writes and T can bind come through, so the result is a
        // new object with no shared references to M.
        return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(M));
    }

    /// <summary>
    /// A plain cast — returns the object itself, no conversion.
    /// </summary>
    public static T? CastObject<T>(object M)
    where T : class
    {
        return (T?)M;
    }
}
