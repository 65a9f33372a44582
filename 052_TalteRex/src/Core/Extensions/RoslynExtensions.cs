/*
 * Builds objects of a runtime type from dictionaries. It creates an instance through RoslynHelper,
 * then assigns each entry by reflection to the public property with the same name. ToObjectList
 * does this for each dictionary and keeps the input order.
 */
using System;
using System.Collections.Generic;
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Extensions
{
    public static class RoslynExtensions
    {
        public static object ToObject(this IDictionary<string, object> source, Type type)
        {
            var instance = RoslynHelper.CreateInstance(type);
            // Every key must name a public property of type, matched case-sensitively, and its
            // value must be assignable to that property.
            foreach (var kvp in source)
            {
                var property = type.GetProperty(kvp.Key);
                property!.SetValue(instance, kvp.Value);
            }
            return instance;
        }
        public static List<object> ToObjectList(this List<Dictionary<string, object>> source, Type type)
        {
            List<object> result = new List<object>();

            foreach (var item in source)
            {
                var instance = RoslynHelper.CreateInstance(type);
                foreach (var kvp in item)
                {
                    var property = type.GetProperty(kvp.Key);
                    property!.SetValue(instance, kvp.Value);
                }
                result.Add(instance);
            }

            return result;
        }
    }
}
