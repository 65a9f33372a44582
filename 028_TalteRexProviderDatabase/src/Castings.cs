/*
 * Turns query rows and arbitrary objects into typed shapes by a direct cast or a JSON round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TalteRex.Provider.Database
{
    public static class Castings
    {
        public static IEnumerable<T> GetDictionaryFromDapperDynamicIEnumerable<T>(IEnumerable<Object> data)
        {
            // Rows become Dictionary<string, object> copies; the list casts only when T fits that
            // type, otherwise InvalidCastException.
            return CastObject<IEnumerable<T>>(data.Select(x =>(IDictionary<string,Object>)x).Select(x => x.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)).ToList());
        }

        public static T ConvertObject<T>(Object M) where T : class
        {
            // Only what System.Text.Json serializes survives the round trip.
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(M))!;
        }

        public static T CastObject<T>(Object M) where T : class
        {
            return (T)M;
        }
    }
}
