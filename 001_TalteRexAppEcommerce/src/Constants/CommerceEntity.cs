/*
 * Holds an entity's key, collection name and ordered fields, and looks a field up by name.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalteRex.App.Ecommerce.Constants;

public sealed record CommerceEntity(
    string Key,
    string Collection,
    IReadOnlyList<CommerceField> Fields)
{
    public CommerceEntity(string key, string table, List<CommerceField> fields) : this(key, table, (IReadOnlyList<CommerceField>)fields) { }

    /// <summary>
    /// Exact, case-sensitive match: the first of any duplicates wins, and the result is null when
    /// absent.
    /// </summary>
    public CommerceField? Field(string name) => Fields.FirstOrDefault(f => f.Name == name);
}
