/*
 * Checks a dictionary against a schema whose values are either a type name or a nested schema, and
 * returns the first mismatch as an error result. ValidateData walks the schema, recursing into
 * nested schemas, and IsValidType checks one key against one type name. Keys present in the data
 * but absent from the schema are never inspected.
 */
using System.Collections.Generic;
using TalteRex.Abstractions.Core;

public class DataValidator
{
    /// <summary>
    /// Checks schema entries in order and stops at the first failure. Entries that are neither a
    /// nested dictionary nor a string are skipped. Example: schema
    /// {"name":"string","meta":{"age":"int"}} passes for {"name":"x","meta":{"age":5}} but fails on
    /// "meta" if "meta" is missing. A nested schema applied to a value that is not a dictionary
    /// fails on its first string entry; an empty nested schema always passes.
    /// </summary>
    public static APIResult ValidateData(object data, object dataSchema)
    {
        if (data == null)
        {
            return ErrorCodes.Get().Core().DATA_VALIDATION_ERROR.GetAPIResult("Data is null");
        }
        if (dataSchema is not Dictionary<string, object> schema)
        {
            return ErrorCodes.Get().Core().DATA_VALIDATION_ERROR.GetAPIResult("Invalid schema format");
        }
        foreach (var schemaItem in schema)
        {
            var key = schemaItem.Key;
            var schemaValue = schemaItem.Value;
            if (schemaValue is Dictionary<string, object> nestedSchema)
            {
                if (data is Dictionary<string, object> dataDictionary && dataDictionary.ContainsKey(key))
                {
                    var nestedValidationResult = ValidateData(dataDictionary[key], nestedSchema);
                    if (!nestedValidationResult.Success)
                    {
                        return nestedValidationResult;
                    }
                }
                else
                {
                    return ErrorCodes.Get().Core().DATA_VALIDATION_ERROR.GetAPIResult($"Missing key: {key}");
                }
            }
            else if (schemaValue is string expectedType && !IsValidType(data, key, expectedType))
            {
                return ErrorCodes.Get().Core().DATA_VALIDATION_ERROR.GetAPIResult($"Invalid data type for key: {key}");
            }
        }

        return ErrorCodes.Get().Core().SUCCESS.GetAPIResult("");
    }

    private static bool IsValidType(object data, string key, string expectedType)
    {
        // A missing key or non-dictionary data returns false, so the caller reports it as an
        // invalid type rather than a missing key.
        if (data is Dictionary<string, object> dataDictionary && dataDictionary.ContainsKey(key))
        {
            var value = dataDictionary[key];
            // Matching uses exact runtime types. For example, 5L fails "int", and unknown type
            // names always fail.
            return expectedType switch
            {
                "string" => value is string,
                "int" => value is int,
                "bool" => value is bool,
                "List<string>" => value is List<string>,
                _ => false
            };
        }

        return false;
    }
}
