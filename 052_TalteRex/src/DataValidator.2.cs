/*
 * Checks an object tree of string-keyed dictionaries against a schema of the same shape and
 * returns an APIResult. A nested dictionary in the schema means recurse into the matching data
 * entry. A string names the type its value must have. The first failure is returned, and a schema
 * that is empty or has only other value types succeeds.
 */
using TalteRex.Abstractions.Core;

public class DataValidator
{
    public static APIResult ValidateData(object data, object dataSchema)
    {
        if (data == null)
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()).DATA_VALIDATION_ERROR.GetAPIResult("Data is null");

        if (dataSchema is not Dictionary<string, object> schema)
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()).DATA_VALIDATION_ERROR.GetAPIResult("Invalid schema format");

        foreach (var item in schema)
        {
            var key = item.Key;
            var value = item.Value;

            // For example, with schema {"meta": {"age": "int"}}, the data must hold a "meta"
            // dictionary whose "age" is an int.
            if (value is Dictionary<string, object> nestedSchema)
            {
                if (data is not Dictionary<string, object> dataDictionary || !dataDictionary.ContainsKey(key))
                    return CoreErrorCodeExtension.Core(ErrorCodes.Get()).DATA_VALIDATION_ERROR.GetAPIResult($"Missing key: {key}");

                var nestedResult = ValidateData(dataDictionary[key], nestedSchema);
                if (!nestedResult.Success)
                    return nestedResult;
            }
            else if (value is string expectedType)
            {
                // Schema values that are neither dictionaries nor strings fall through both
                // branches and are not checked.
                if (!IsValidType(data, key, expectedType))
                    return CoreErrorCodeExtension.Core(ErrorCodes.Get()).DATA_VALIDATION_ERROR.GetAPIResult($"Invalid data type for key: {key}");
            }
        }

        return CoreErrorCodeExtension.Core(ErrorCodes.Get()).SUCCESS.GetAPIResult("");
    }

    private static bool IsValidType(object data, string key, string expectedType)
    {
        // A missing key fails the check in the same way as a wrong type.
        if (data is not Dictionary<string, object> dataDictionary || !dataDictionary.ContainsKey(key))
            return false;

        var value = dataDictionary[key];

        // Only these exact type names are recognised, and any other name fails. The checks use
        // exact runtime types, so a long fails "int" and an array of strings fails "List<string>".
        return expectedType switch
        {
            "string" => value is string,
            "int" => value is int,
            "bool" => value is bool,
            "List<string>" => value is List<string>,
            _ => false
        };
    }
}
