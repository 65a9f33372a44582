using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Providers.Database
{
    public class AddForeignCollectionAttributes
    {
        [JsonPropertyName("ForeignName")]
        public string? ForeignName { get; set; }

        [JsonPropertyName("OutputName")]
        public string? OutputName { get; set; }
    }

    public class AddForeignCollections
    {
        [JsonPropertyName("Name")]
        public string? Name { get; set; }

        [JsonPropertyName("ForeignAttributes")]
        public List<AddForeignCollectionAttributes>? ForeignAttributes { get; set; }
    }

    public class AttributesDefinition
    {
        [JsonPropertyName("Name")]
        public string? Name { get; set; }

        [JsonPropertyName("Attributes")]
        public List<AttributeInfo>? Attributes { get; set; }

        [JsonPropertyName("Descriptions")]
        public List<Dictionary<string, string>>? Descriptions { get; set; }
    }

    public class CollectionIndex
    {
        [JsonPropertyName("Name")]
        public string? Name { get; set; }

        [JsonPropertyName("IsUnique")]
        public bool IsUnique { get; set; }

        [JsonPropertyName("Descending")]
        public List<string>? Descending { get; set; }

        [JsonPropertyName("Attributes")]
        public List<string> Attributes { get; set; } = [];
    }

#if false // repeat: the build takes SetCollectionUserAccessModel from 049_TalteRexAbstractions/src/Providers/Database/KnownModels.cs
    public class SetCollectionUserAccessModel
    {
        public string Collection { get; set; } = string.Empty;
        public string UserAccess { get; set; } = "None";
    }
#endif
}
