/*
 * Names a foreign collection and the attribute pairs taken from it; it is the element type of the
 * AddForeignCollections parameters on IDatabaseStatements.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Providers.Database;

public class AddForeignCollections
{
    [JsonPropertyName("Name")] public string Name { get; set; } = null!;
    [JsonPropertyName("ForeignAttributes")] public List<AddForeignCollectionAttributes> ForeignAttributes { get; set; } = null!;
}
