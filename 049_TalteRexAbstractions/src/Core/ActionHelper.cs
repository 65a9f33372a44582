/*
 * Converts loosely typed action arguments into typed values. The input may be a Newtonsoft JObject
 * or JValue, a System.Text.Json JsonElement, a dictionary, a list or a plain object. T is reached
 * directly by type check, through Newtonsoft's ToObject, or by serialising with default options
 * and deserialising with options that ignore case and accept comments and trailing commas. Neither
 * method throws: every error is written to the console and becomes null or default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace TalteRex.Abstractions.Core
{
  public class ActionHelper
  {
    /// <summary>
    /// Only a runtime List&lt;&gt; of any element type is converted; null gives null, not an empty
    /// list. Arrays, other IList types and single values are logged and also give null.
    /// </summary>
    public static List<T> DeserializeListValue<T>(object obj)
    {
      try
      {
        if (obj == null)
          return null;

        // Special case: if input is a generic List<>, convert it item by item
        if (obj is IList list && obj.GetType().IsGenericType &&
            obj.GetType().GetGenericTypeDefinition() == typeof(List<>))
        {

          // This handles both the case where the runtime type is exactly List<JsonElement>
          // and where runtime objects are JsonElements but the list is typed as something else
          var options = new JsonSerializerOptions
          {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            AllowTrailingCommas = true,
            ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip
          };

          var result = new List<T>();

          foreach (var item in list)
          {
            // Items already of type T are added as they are and skip the JSON round trip; when T
            // is object, this holds for every non-null item.
            if (item is T typedItem)
            {
              result.Add(typedItem);
              continue;
            }

            // Handle JsonElement objects or any other objects
            try
            {
              // Writing with default options and reading case-insensitively lets names match
              // across casing, so {"firstName":"A"} fills a FirstName property. A null item
              // serialises to "null" and comes back as default.
              var serialized = JsonSerializer.Serialize(item, (JsonSerializerOptions)null);
              var deserialized = JsonSerializer.Deserialize<T>(serialized, options);
              result.Add(deserialized);
            }
            catch (Exception ex)
            {
              Console.WriteLine($"Deserialization error on list item: {ex.Message}");
              // A failed item becomes default in its slot instead of being dropped, so the result
              // keeps the input's count and order.
              result.Add(default);
            }
          }

          return result;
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

    /// <summary>
    /// The order of checks matters. Newtonsoft tokens are handled first, then a List&lt;&gt; is
    /// rejected, then a value already of type T is returned. Only after that does any
    /// System.Text.Json round trip happen.
    /// </summary>
    public static T DeserializeSingleValue<T>(object obj)
    {
      try
      {
        if (obj == null)
          return default;

        // Handle JObject case explicitly (Newtonsoft)
        if (obj is JObject jObject)
          return jObject.ToObject<T>();

        // Handle JValue case explicitly (Newtonsoft)
        if (obj is JValue jValue)
          return jValue.ToObject<T>();

        // Check if it's a list (which shouldn't happen for single object)
        if (obj is IList && obj.GetType().IsGenericType &&
            obj.GetType().GetGenericTypeDefinition() == typeof(List<>))
        {
          Console.WriteLine("Error: Expected single value, but got a list.");
          return default;
        }

        // If already of T, return it directly
        if (obj is T typedValue)
          return typedValue;

        // Standard System.Text.Json deserialization
        var options = new JsonSerializerOptions
        {
          PropertyNameCaseInsensitive = true,
          DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
          AllowTrailingCommas = true,
          ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip
        };

        // Direct handling for JsonElement 
        if (obj is JsonElement jElement)
        {
          // GetRawText returns the element's JSON as written, which is read straight into T.
          return JsonSerializer.Deserialize<T>(jElement.GetRawText(), options);
        }

        // Special handling for dictionary from form data
        if (obj is Dictionary<string, object> dict)
        {
          // Pre-process any JsonElements in the dictionary to handle nested objects
          var processedDict = dict.ToDictionary(
              kvp => kvp.Key,
              kvp => kvp.Value is JsonElement element
                  ? JsonSerializer.Deserialize<object>(element.GetRawText(), options)
                  : kvp.Value
          );

          // The dictionary is serialised and read back as T, so its keys fill T's properties
          // regardless of case: {"name":"x"} sets Name.
          return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(obj, options), options);
        }

        // For all other object types, fallback to serialization then deserialization
        return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(obj, (JsonSerializerOptions)null), options) ?? default;
      }
      catch (Exception ex)
      {
        // Malformed JSON and type mismatches both end here as default. Callers therefore can't
        // tell a failed conversion from a null or zero input.
        Console.WriteLine($"Deserialization error: {ex.Message}");
        return default;
      }
    }
  }
}
