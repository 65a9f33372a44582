using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.Ecommerce.Constants;

public sealed record CommerceField(
    string Name,
    AttributeDataType Type,
    bool IsRequired,
    bool IsUnique,
    string? ForeignEntity);
