/*
 * Turns loosely typed payload values into typed ones. DeserializeListValue accepts only a List<>
 * instance and converts each item, keeping items already of T and round-tripping the rest through
 * System.Text.Json. DeserializeSingleValue tries Newtonsoft tokens, a direct type match,
 * JsonElement raw text and finally a JSON round trip, in that order. Both share lenient read
 * options, log failures to the console and return null or default rather than throwing.
 */
using System.Text.Json;
using Newtonsoft.Json.Linq;


namespace TalteRex.Abstractions.Core;

public class ActionHelper
{

    /// <summary>
    /// Null input, a non-List&lt;&gt; input such as an array, or an unexpected exception gives
    /// null; a list input gives a result list of the same length.
    /// </summary>
    public static List<T>? DeserializeListValue<T>(object? obj)
    {
        try
        {
            if (obj == null)
            {
                return null;
            }

            // If data is a generic List<> (as expected), handle it
            if (obj is System.Collections.IList dataList &&
                obj.GetType().IsGenericType &&
                obj.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                // Case-insensitive names let {"name":"x"} fill a Name property; trailing commas
                // and comments are tolerated when reading.
                JsonSerializerOptions options = new()
                {
                    PropertyNameCaseInsensitive = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                    AllowTrailingCommas = true,
                    ReadCommentHandling = JsonCommentHandling.Skip
                };

                List<T> inputs = [];

                foreach (var item in dataList)
                {
                    // Items already of type T are kept as the same instance, with no JSON round
                    // trip.
                    if (item is T typedItem)
                    {
                        inputs.Add(typedItem);
                        continue;
                    }

                    try
                    {
                        // Other items are serialized with default settings and read back as T,
                        // e.g. a Dictionary holding id 5 becomes a T whose Id is 5.
                        var deserializedItem = JsonSerializer.Deserialize<T>(
                            JsonSerializer.Serialize(item),
                            options
                        );
                        inputs.Add(deserializedItem!);
                    }
                    catch (Exception itemEx)
                    {
                        Console.WriteLine($"Deserialization error on list item: {itemEx.Message}");
                        // A failed item becomes default so later items keep their indexes; a JSON
                        // null item also ends up as null.
                        inputs.Add(default!); // Handle failed conversion safely
                    }
                }

                return inputs;
            }

            Console.WriteLine("Error: Input is not a generic List<>.");
            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"General deserialization error: {ex.Message}");
            return null;
        }
    }

    public static T? DeserializeSingleValue<T>(object? obj)
    {
        try
        {

            if (obj == null)
            {
                return default;
            }

            // JObject and JValue are converted with Newtonsoft's ToObject, so the System.Text.Json
            // options below do not apply to them.
            if (obj is JObject jObject)
            {
                return jObject.ToObject<T>();
            }
            else if (obj is JValue jValue)
            {
                return jValue.ToObject<T>();
            }
            // A list is not accepted as a single value
            if (obj is System.Collections.IList && obj.GetType().IsGenericType && obj.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                // Since this check comes before the type match, requesting a List type with a List
                // input still returns default.
                Console.WriteLine("Error: Expected single value, but got a list.");
                return default;
            }


            if (obj is T typedObj)
            {
                return typedObj;
            }

            JsonSerializerOptions options = new()
            {
                PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                AllowTrailingCommas = true,
                ReadCommentHandling = JsonCommentHandling.Skip
            };


            // Handle JSON elements (from HTTP response)
            if (obj is JsonElement jsonElement)
            {
                // Use GetRawText instead of GetString to get the raw JSON text
                return JsonSerializer.Deserialize<T>(jsonElement.GetRawText(), options);
            }

            // Handle Dictionary<string, object>
            if (obj is Dictionary<string, object> dictObj)
            {
                // First, let's check if the dictionary values might be JsonElements
                var debugDict = dictObj.ToDictionary(
                    kvp => kvp.Key,
                    kvp =>
                    {
                        if (kvp.Value is JsonElement element)
                        {
                            return JsonSerializer.Deserialize<object>(element.GetRawText(), options);
                        }
                        return kvp.Value;
                    }
                );
                // Try to deserialize from JSON string first
                return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(obj, options), options);
            }

            // Fallback to a straightforward JSON deserialization
            var deserializedObj = JsonSerializer.Deserialize<T>(
                            JsonSerializer.Serialize(obj),
                            options
                        );

            if (deserializedObj == null)
            {
                return default;
            }
            return deserializedObj;

        }
        catch (Exception ex)
        {
            // Every failure is logged and returns default, so callers cannot tell a failed
            // conversion from a null input.
            Console.WriteLine($"Deserialization error: {ex.Message}");
            return default;
        }
    }
}
