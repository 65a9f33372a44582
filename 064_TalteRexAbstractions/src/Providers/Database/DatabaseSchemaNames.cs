/*
 * Chooses a schema for a collection. A non-blank binding wins after trimming; otherwise names
 * beginning "OBROVIK_" go to "system", and all others, blank included, go to "default".
 */
namespace TalteRex.Abstractions.Providers.Database;

public static class DatabaseSchemaNames
{
    public const string System = "system";
    public const string Default = "default";
    public const string Extensions = "extensions";

    public static string Resolve(string? collectionName, string? binding = null)
    {
        if (!string.IsNullOrWhiteSpace(binding))
        {
            return binding.Trim();
        }

        return !string.IsNullOrWhiteSpace(collectionName) && collectionName.StartsWith("OBROVIK_", StringComparison.OrdinalIgnoreCase)
            ? System
            : Default;
    }
}
