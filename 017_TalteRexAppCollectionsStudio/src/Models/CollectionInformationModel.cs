/*
 * Holds the fields of a collection information record and builds one from a loosely typed
 * dictionary, turning each value into a string.
 */
using System;
using System.Collections.Generic;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Collections.Studio.Models
{
    public class CollectionInformationModel
    {
        public Guid Id { get; set; }
        public string Collection { get; set; } = "";
        public string Label { get; set; } = "";
        public string? Icon { get; set; }
        public string? Tags { get; set; }
        public string? I18n { get; set; }
        public string? LookupAttribute { get; set; }
        public string? Cache { get; set; }
        public string? ExcludeAttributesInGet { get; set; }
        public string? Component { get; set; }
        public string? Binding { get; set; }
        public string? UserAccess { get; set; }

        public static CollectionInformationModel FromDictionary(Dictionary<string, object> dict)
        {
            // Returns null when the key is absent or its value is null; otherwise returns the
            // value's ToString result, so an int 5 becomes "5". The lookup follows the
            // dictionary's own key comparer.
            string? Val(string key)
            {
                if (!dict.TryGetValue(key, out object? v)) return null;
                return v?.ToString();
            }

            // Id falls back to Guid.Empty when it is missing or unparsable, so "abc" gives
            // Guid.Empty. Collection and Label fall back to empty strings, and keys not listed
            // here are ignored.
            return new CollectionInformationModel
            {
                Id = Guid.TryParse(Val("Id"), out Guid id) ? id : Guid.Empty,
                Collection = Val("Collection") ?? "",
                Label = Val("Label") ?? "",
                Icon = Val("Icon"),
                Tags = Val("Tags"),
                I18n = Val("I18n"),
                LookupAttribute = Val("LookupAttribute"),
                Cache = Val("Cache"),
                ExcludeAttributesInGet = Val("ExcludeAttributesInGet"),
                Component = Val("Component"),
                Binding = Val("Binding"),
                UserAccess = Val("UserAccess")
            };
        }
    }
}
