/*
 * Reads, writes and deletes component secrets through a secrets provider that is looked up again
 * on every call, without any caching. While InitializationTempStore is active, every public
 * operation uses that temp store instead of the provider. Provider failures, missing providers and
 * exceptions are logged and returned as empty values or false, so callers cannot tell a missing
 * secret from a failed lookup.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Secrets;
using TalteRex.Core.Initialization;
using TalteRex.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Core.Stores;

internal class ComponentSecretStore
{
    /// <summary>
    /// The component code looked up in the registry when no ISecretsProvider is registered
    /// directly.
    /// </summary>
    private const string ProviderCode = "OBROVIK_PROVIDER_SECRETS";
    private readonly IServiceProvider? _services;

    public ComponentSecretStore(IServiceProvider? services = null)
    {
        _services = services;
    }

    /// <summary>
    /// The nullable return can only carry a null from the temp-store branch; the provider path
    /// gives an empty string for a missing provider, a failed result, null data or an exception.
    /// </summary>
    public async Task<string?> GetSecret(string code, string key)
    {
        if (InitializationTempStore.IsActive())
        {
            return InitializationTempStore.GetSecret(code, key);
        }

        try
        {
            // A missing provider is thrown here so that the catch below logs it and returns an
            // empty string.
            var provider = ResolveSecretsProvider()
                ?? throw new InvalidOperationException("Secrets provider is not available.");
            var result = await provider.GetSecret(new GetSecretRequestModel
            {
                ComponentCode = code,
                Key = key
            }).ConfigureAwait(false);
            if (result.Success)
            {
                return result.Data?.ToString() ?? string.Empty;
            }
            return string.Empty;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ComponentSecretStore] GetSecret failed: " + ex.Message);
            return string.Empty;
        }
    }

    public async Task<Dictionary<string, string>> GetSecretsByCode(string code)
    {
        if (InitializationTempStore.IsActive())
        {
            // During initialization the secrets come from the temp store, where SetSecret put them.
            return InitializationTempStore.GetSecretsByCode(code);
        }

        try
        {
            var provider = ResolveSecretsProvider()
                ?? throw new InvalidOperationException("Secrets provider is not available.");
            var result = await provider.GetSecretsByCode(new GetSecretsByCodeRequestModel
            {
                ComponentCode = code
            }).ConfigureAwait(false);
            // Only data that is a Dictionary<string, string> is returned; a failed result or any
            // other data shape gives an empty dictionary.
            if (result.Success && result.Data is Dictionary<string, string> data)
            {
                return data;
            }
            return new Dictionary<string, string>();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ComponentSecretStore] GetSecretsByCode failed: " + ex.Message);
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// During initialization the secret is kept only in the temp store, and the method reports
    /// success without calling the provider.
    /// </summary>
    public async Task<bool> SetSecret(string code, string key, string value)
    {
        if (InitializationTempStore.IsActive())
        {
            InitializationTempStore.SetSecret(code, key, value);
            return true;
        }

        var ok = await PersistToProvider(code, key, value).ConfigureAwait(false);
        return ok;
    }

    /// <summary>Persists directly to the secrets provider.</summary>
    internal Task<bool> PersistNow(string code, string key, string value)
    {
        // There is no temp-store check, so this writes to the provider even during initialization.
        return PersistToProvider(code, key, value);
    }

    public async Task<bool> DeleteSecret(string code, string key)
    {
        if (InitializationTempStore.IsActive())
        {
            InitializationTempStore.DeleteSecret(code, key);
            return true;
        }

        try
        {
            var provider = ResolveSecretsProvider()
                ?? throw new InvalidOperationException("Secrets provider is not available.");
            var result = await provider.DeleteSecret(new DeleteSecretRequestModel
            {
                ComponentCode = code,
                Key = key
            }).ConfigureAwait(false);
            // False covers both a provider that refused the delete and any exception, which the
            // catch below logs.
            return result.Success;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ComponentSecretStore] DeleteSecret failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns false instead of throwing when the provider is missing, reports a failure or throws.
    /// </summary>
    private async Task<bool> PersistToProvider(string code, string key, string value)
    {
        try
        {
            var provider = ResolveSecretsProvider();
            if (provider is null)
            {
                Console.WriteLine("[ComponentSecretStore] Secrets provider unavailable; skipped persist: " + code + "." + key);
                return false;
            }
            var result = await provider.SetSecret(new SetSecretRequestModel
            {
                ComponentCode = code,
                Key = key,
                Value = value
            }).ConfigureAwait(false);
            Console.WriteLine(
                $"[ComponentSecretStore] SetSecret {code}.{key} success={result.Success} code={result.ErrorCode} msg={result.Message} extra={result.AdditionalErrorInformation}"
            );
            return result.Success;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ComponentSecretStore] SetSecret failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns null when there is no service provider or when resolution throws, so callers need to
    /// handle only a null result and no exceptions.
    /// </summary>
    private ISecretsProvider? ResolveSecretsProvider()
    {
        if (_services is null)
        {
            return null;
        }

        try
        {
            // Prefer the DI-registered binding first.
            var service = _services.GetService<ISecretsProvider>();
            if (service is not null)
            {
                return service;
            }

            // Fallback: resolve from the component registry instance.
            var registry = _services.GetService<IComponentRegistry>();
            // A registry entry whose instance does not implement ISecretsProvider gives null.
            var instance = registry?.GetComponent(ProviderCode)?.ComponentInstance;
            return instance as ISecretsProvider;
        }
        catch
        {
            return null;
        }
    }
}
