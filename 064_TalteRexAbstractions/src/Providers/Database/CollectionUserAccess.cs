/*
 * Decides what access a setting grants on a named collection. Resolve first checks the name
 * against a fixed list of protected prefixes and forces None on a match. Otherwise it maps the raw
 * setting through Normalize to one of the three canonical values.
 */
namespace TalteRex.Abstractions.Providers.Database;

public static class CollectionUserAccess
{
    public const string None = "None";
    public const string Read = "Read";
    public const string ReadWrite = "ReadWrite";

    /// <summary>
    /// Matching is a case-insensitive prefix test, so any collection whose name merely begins with
    /// one of these is locked, for example "obrovik_core_logs".
    /// </summary>
    private static readonly string[] ProtectedPrefixes =
    [
        "OBROVIK_CORE_",
        "OBROVIK_PROVIDER_AUTHENTICATION_",
        "OBROVIK_PLUGIN_AUTHENTICATION_",
        "OBROVIK_PROVIDER_AUTHORIZATION_",
        "OBROVIK_PLUGIN_AUTHORIZATION_",
        "OBROVIK_PROVIDER_DATABASE_",
        "OBROVIK_PLUGIN_DATABASE_",
        "OBROVIK_PROVIDER_SECRETS_",
        "OBROVIK_PLUGIN_SECRETS_",
        "OBROVIK_PROVIDER_KEY_STORE_",
        "OBROVIK_PLUGIN_KEY_STORE_",
        "OBROVIK_PROVIDER_PAYMENT_GATEWAY_",
        "OBROVIK_PLUGIN_PAYMENT_GATEWAY_",
        "OBROVIK_APP_DIGITAL_WALLET_"
    ];

    /// <summary>
    /// Null, blank or unrecognised input falls back to None, so a typo never widens access; "
    /// readwrite " becomes "ReadWrite".
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.Equals(value?.Trim(), Read, StringComparison.OrdinalIgnoreCase))
        {
            return Read;
        }

        if (string.Equals(value?.Trim(), ReadWrite, StringComparison.OrdinalIgnoreCase))
        {
            return ReadWrite;
        }

        return None;
    }

    public static bool IsProtected(string? collection)
    {
        return !string.IsNullOrWhiteSpace(collection)
            && ProtectedPrefixes.Any(prefix => collection.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    public static string Resolve(string? collection, string? value)
    {
        return IsProtected(collection) ? None : Normalize(value);
    }
}
