/*
 * Describes one entity field's data type and constraints; both flags default to false, and the
 * reference defaults to null.
 */
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.Ecommerce.Constants;

public sealed record CommerceField(
    string Name,
    AttributeDataType Type,
    bool Required = false,
    bool Unique = false,
    string? ReferencesKey = null);
