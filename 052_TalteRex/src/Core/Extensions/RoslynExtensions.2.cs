/*
 * Turns name-to-value dictionaries into instances of a runtime type by creating the object through
 * RoslynHelper.CreateInstance and setting one public property per dictionary key through
 * reflection.
 */
using System;
using System.Collections.Generic;

namespace TalteRex.Core.Extensions {

    public static class RoslynExtensions
    {
        public static dynamic ToObject(this IDictionary<string, dynamic> source, Type type)
        {
            var obj = TalteRex.Abstractions.Core.RoslynHelper.CreateInstance(type);
            foreach(var entry in source)
            {
                // Keys must match property names exactly, including case; a key with no matching
                // property makes GetProperty return null and SetValue throw, as does a value not
                // assignable to the property.
                type.GetProperty(entry.Key).SetValue(obj,entry.Value);
            }
            return obj;
        }

        public static List<dynamic> ToObjectList(this List<Dictionary<string, dynamic>> source, Type type)
        {
            var result = new List<dynamic>();
            foreach (var dataItem in source)
            {
                var obj = TalteRex.Abstractions.Core.RoslynHelper.CreateInstance(type);
                foreach (var entry in dataItem)
                {
                    type.GetProperty(entry.Key).SetValue(obj,entry.Value);
                }
                result.Add(obj);
            }
            return result;
        }
    }
}
