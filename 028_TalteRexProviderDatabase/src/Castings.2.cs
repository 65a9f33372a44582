/*
 * Helpers that reshape loosely typed data: Dapper dynamic rows become dictionaries, and objects
 * are converted through a JSON round trip or a direct cast.
 */
using System.Dynamic;
using System.Text.Encodings;
using System.Text.Json;
using System.Web;

namespace TalteRex.Provider.Database
{
    public static class Castings
    {
        public static IEnumerable<T> GetDictionaryFromDapperDynamicIEnumerable<T>(IEnumerable<dynamic> data)
        {

            // Each row is copied into a new Dictionary and the list is returned through a plain
            // reference cast, not a conversion.
            return CastObject<IEnumerable<T>>(
                data.Select(x => (IDictionary<string, object>)x)
                    .Select(x => x.ToDictionary(kvp => kvp.Key, kvp => kvp.Value))
                    .ToList()
            );
        }

        /// <summary>
        /// Serializes to JSON and deserializes as T, so values carry over by System.Text.Json
        /// member-name matching.
        /// </summary>
        public static T? ConvertObject<T>(object M) where T : class
		=> JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(M));
		
		public static T CastObject<T>(object M) where T : class
        => (T)M;
    }
}
