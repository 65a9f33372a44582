/*
 * Declares storage of named keys. The plugin saves a key as name, type and payload strings with
 * optional string metadata, and gets or deletes it by name alone.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Key.Store;

public interface IKeyStoreProvider
{
    Task<APIResult> SaveKey(object obj);
    Task<APIResult> GetKey(object obj);
    Task<APIResult> DeleteKey(object obj);
    Task<APIResult> ListKeys();
}

public interface IKeyStoreProviderPlugin
{
    Task<APIResult> SaveKey(string name, string type, string payload, Dictionary<string, string>? metadata = null);
    Task<APIResult> GetKey(string name);
    Task<APIResult> DeleteKey(string name);
    Task<APIResult> ListKeys();
}
