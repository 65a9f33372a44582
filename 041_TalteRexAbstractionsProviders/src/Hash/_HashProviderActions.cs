/*
 * Action strings for creating and checking hashes, handed out as a new instance on each
 * ProviderActions.Hash() call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Hash;

public class HashProviderActions
{
    public string Hash = "OBROVIK_PROVIDER_HASH_HASH";
    public string Validate = "OBROVIK_PROVIDER_HASH_VALIDATE";
}

public static class HashProviderActionsExtension
{
    public static HashProviderActions Hash(this ProviderActions ev) => new();
}
