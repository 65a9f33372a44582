/*
 * Picks the connection: a null or blank name maps to "platform", and any other name is trimmed.
 */
namespace TalteRex.Abstractions.Providers.Database;

public static class DatabaseConnectionNames
{
    public const string Platform = "platform";

    public static string Resolve(string? connectionName)
    {
        return string.IsNullOrWhiteSpace(connectionName) ? Platform : connectionName.Trim();
    }
}
