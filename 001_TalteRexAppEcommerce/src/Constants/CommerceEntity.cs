using System.Collections.Generic;
using System.Linq;

namespace TalteRex.App.Ecommerce.Constants;

public sealed record CommerceEntity(
    string Key,
    string Collection,
    IReadOnlyList<CommerceField> Fields)
{
    public CommerceField? Field(string name) => Fields.FirstOrDefault(f => f.Name == name);
}
