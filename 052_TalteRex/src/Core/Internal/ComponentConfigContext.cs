/*
 * A component's configuration and secrets. A component reads and writes its own keys freely; keys
 * of another component only when its manifest's ALLOWED_CONFIG_KEYS names them (or "*").
 */
using TalteRex.Abstractions.Core;
using TalteRex.Core.Stores;

namespace TalteRex.Core.Internal;

/// <summary>
/// Every get or set first passes EnsureAllowed, which runs verifyContext and then lets the call
/// reach the config or secret store only for the component's own code, a "*" entry, or a key named
/// in allowedConfigKeys.
/// </summary>
internal sealed class ComponentConfigContext(
    string componentCode,
    HashSet<string> allowedConfigKeys,
    ComponentConfigStore configStore,
    ComponentSecretStore secretStore,
    Action verifyContext) : IComponentConfigContext
{
    public async Task<object> GetConfig(string code, string key)
    {
        EnsureAllowed(code, key, ErrorCodes.Get().Core().FAILED_TO_GET_CONFIGURATION);
        return await configStore.GetConfig(code, key);
    }

    public Task SetConfig(string code, string key, object value)
    {
        EnsureAllowed(code, key, ErrorCodes.Get().Core().FAILED_TO_SET_CONFIGURATION);
        return configStore.SetConfig(code, key, value);
    }

    public Task<string> GetSecret(string code, string key)
    {
        // Secrets reuse the configuration error codes, so a refused secret read and a refused
        // config read carry the same code.
        EnsureAllowed(code, key, ErrorCodes.Get().Core().FAILED_TO_GET_CONFIGURATION);
        return secretStore.GetSecret(code, key);
    }

    public Task<bool> SetSecret(string code, string key, string value)
    {
        EnsureAllowed(code, key, ErrorCodes.Get().Core().FAILED_TO_SET_CONFIGURATION);
        return secretStore.SetSecret(code, key, value);
    }

    private void EnsureAllowed(string code, string key, ErrorCode refusal)
    {
        verifyContext();
        // Own code matches ignoring case, so "Foo" passes for component "FOO"; the key test
        // ignores the code entirely, so a listed key is open under every other component's code.
        if (string.Equals(code, componentCode, StringComparison.OrdinalIgnoreCase)
            || allowedConfigKeys.Contains("*")
            || allowedConfigKeys.Contains(key))
        {
            return;
        }

        // The refusal names the calling component and the code:key pair it asked for.
        throw new TalteRexException(refusal.WithAdditionalInformation($"{componentCode} may not use {code}:{key}"));
    }
}
