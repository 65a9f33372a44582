namespace TalteRex.Abstractions.Providers.Database;

/// <summary>Engine-specific helpers a database plugin hands to the provider, chiefly its data-type handler.</summary>
public interface IQueryHelper
{
    IDatabaseDataHandler DataType { get; }
}
