/*
 * Converts between objects and string-keyed dictionaries by reflection: ToObject fills a new T
 * from dictionary entries, while AsDictionary and AsDictionaryList read property values into
 * dictionaries keyed by property name.
 */
using System.Reflection;

namespace TalteRex.Abstractions.Core;
public static class ObjectExtensions
{
    public static T ToObject<T>(IDictionary<string, object> source)
        where T : class, new()
    {
        var someObject = new T();
        var someObjectType = someObject.GetType();

        // Each key must match a public property name of T exactly, case included; values are
        // assigned as-is with no parsing, so a string "5" for an int property fails.
        foreach (var item in source)
        {
            someObjectType
                .GetProperty(item.Key)!
                .SetValue(someObject, item.Value, null);
        }

        return someObject;
    }


    public static Dictionary<string, object> AsDictionary(
        this object source,
        BindingFlags bindingAttr = BindingFlags.DeclaredOnly |
                                   BindingFlags.Public |
                                   BindingFlags.Instance)
    {
        // The default flags take only public instance properties declared on the runtime type
        // itself, so inherited ones are left out.
        return source.GetType().GetProperties(bindingAttr).ToDictionary
        (
            propInfo => propInfo.Name,
            propInfo => propInfo.GetValue(source, null)!
        );
    }

    public static List<Dictionary<string, object>> AsDictionaryList(
        this List<object> source,
        Type type,
        BindingFlags bindingAttr = BindingFlags.DeclaredOnly |
                                   BindingFlags.Public |
                                   BindingFlags.Instance)
    {
        List<Dictionary<string, object>> list = [];
        foreach (object? data in source)
        {
            // Properties come from the given type, not each item's runtime type, so every item
            // must be an instance of that type.
            PropertyInfo[] properties = type.GetProperties(bindingAttr);
            Dictionary<string, object> d = properties.ToDictionary
            (
                propInfo => propInfo.Name,
                propInfo => propInfo.GetValue(data, null)!
            );

            list.Add(d);
        }

        return list;
    }
}
