/*
 * Holds a shared pool limit and the names of two built-in collections, both starting with
 * protected prefixes.
 */
namespace TalteRex.Abstractions.Providers.Database;

public class DatabaseConstants
{
    public const int MaxPoolSize = 2;
}

public class DatabaseProviderConstants
{
    public const string Users = "OBROVIK_PROVIDER_AUTHENTICATION_USERS";
    public const string CollectionInformation = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION";
}
