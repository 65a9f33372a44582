/*
 * Declares hashing and hash validation; the provider calls are asynchronous while the plugin's
 * calls are synchronous, and both return APIResult.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Hash;

public interface IHashProvider
{
    Task<APIResult> Hash(object obj);
    Task<APIResult> Validate(object obj);
}

public interface IHashProviderPlugin
{
    APIResult Hash(string text, Dictionary<string, object>? options = null);
    APIResult Validate(string text, string hash, Dictionary<string, object>? options = null);
}
