/*
 * Routes component secret reads, writes and deletes either to an in-memory initialization store or
 * to a secrets provider found through the service container. While InitializationTempStore reports
 * active, GetSecret, SetSecret, GetSecretsByCode and DeleteSecret use that store. Otherwise each
 * call resolves the provider again,
 * preferring a direct ISecretsProvider registration over the registry component under
 * ProviderCode. Failures never escape: they are written to the console and turned into an empty
 * string, an empty map or false.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Secrets;
using TalteRex.Core.Initialization;
using TalteRex.Core.Interfaces;

namespace TalteRex.Core.Stores;

/// <summary>
/// Reads and writes secrets through the Secrets provider.
/// </summary>
internal class ComponentSecretStore
{
    /// <summary>
    /// Registry code used only as the fallback lookup when no ISecretsProvider is registered
    /// directly.
    /// </summary>
    private const string ProviderCode = "OBROVIK_PROVIDER_SECRETS";

    /// <summary>
    /// Optional; when null, ResolveSecretsProvider always returns null, so provider reads yield
    /// empty results and writes and deletes return false.
    /// </summary>
    private readonly IServiceProvider? _services;

    public ComponentSecretStore(IServiceProvider? services = null)
    {
        _services = services;
    }

    /// <summary>
    /// Returns the secret value as text, with an empty string standing for a missing provider, an
    /// unsuccessful result, null data or any exception.
    /// </summary>
    public async Task<string> GetSecret(string code, string key)
    {
        // While initialization is active, secrets are read from the in-memory temp store.
        if (InitializationTempStore.IsActive())
        {
            return InitializationTempStore.GetSecret(code, key);
        }

        try
        {
            // A missing provider is thrown here so that the catch below logs it and returns the
            // same empty string as any other failure.
            var provider = ResolveSecretsProvider() ?? throw new InvalidOperationException("Secrets provider is not available.");
            var result = await provider.GetSecret(new GetSecretRequestModel { ComponentCode = code, Key = key }).ConfigureAwait(false);
            // A successful result with null Data also gives an empty string.
            return result.Success ? result.Data?.ToString() ?? "" : "";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ComponentSecretStore] GetSecret failed: {ex.Message}");
            return "";
        }
    }

    /// <summary>
    /// Loads all secrets of a component from the Secrets provider in one shot.
    /// Returns an empty dictionary on failure; while initialization is active, the secrets set in
    /// the initialization store.
    /// </summary>
    public async Task<Dictionary<string, string>> GetSecretsByCode(string code)
    {
        if (InitializationTempStore.IsActive())
        {
            return InitializationTempStore.GetSecretsByCode(code);
        }

        try
        {
            var provider = ResolveSecretsProvider() ?? throw new InvalidOperationException("Secrets provider is not available.");
            var result = await provider.GetSecretsByCode(new GetSecretsByCodeRequestModel { ComponentCode = code }).ConfigureAwait(false);
            // Only a Dictionary<string, string> payload is returned as is; a successful result of
            // any other shape gives an empty map.
            if (result.Success && result.Data is Dictionary<string, string> map)
            {
                return map;
            }
            return new Dictionary<string, string>();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ComponentSecretStore] GetSecretsByCode failed: {ex.Message}");
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Returns true once the temp store is seeded during initialization, without touching the
    /// provider; otherwise returns the provider's success flag.
    /// </summary>
    public async Task<bool> SetSecret(string code, string key, string value)
    {
        // While initialization is active, seed the in-memory temp store instead of the provider.
        if (InitializationTempStore.IsActive())
        {
            InitializationTempStore.SetSecret(code, key, value);
            return true;
        }

        return await PersistToProvider(code, key, value).ConfigureAwait(false);
    }

    /// <summary>
    /// Persists directly to the provider, bypassing the temp store.
    /// </summary>
    internal Task<bool> PersistNow(string code, string key, string value)
        => PersistToProvider(code, key, value);

    /// <summary>
    /// While initialization is active, removes the entry seeded in the temp store, like SetSecret;
    /// otherwise returns the provider's success flag.
    /// </summary>
    public async Task<bool> DeleteSecret(string code, string key)
    {
        if (InitializationTempStore.IsActive())
        {
            InitializationTempStore.DeleteSecret(code, key);
            return true;
        }

        try
        {
            var provider = ResolveSecretsProvider() ?? throw new InvalidOperationException("Secrets provider is not available.");
            var result = await provider.DeleteSecret(new DeleteSecretRequestModel { ComponentCode = code, Key = key }).ConfigureAwait(false);
            return result.Success;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ComponentSecretStore] DeleteSecret failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Shared by SetSecret and PersistNow; a missing provider is logged and returns false instead
    /// of throwing.
    /// </summary>
    private async Task<bool> PersistToProvider(string code, string key, string value)
    {
        try
        {
            var provider = ResolveSecretsProvider();

            if (provider is null)
            {
                Console.WriteLine($"[ComponentSecretStore] Secrets provider unavailable; skipped persist: {code}.{key}");
                return false;
            }

            var result = await provider.SetSecret(new SetSecretRequestModel { ComponentCode = code, Key = key, Value = value }).ConfigureAwait(false);
            // Logs the success flag and error details of every write, whether it succeeded or not.
            Console.WriteLine($"[ComponentSecretStore] SetSecret {code}.{key} success={result.Success} code={result.ErrorCode} msg={result.Message} extra={result.AdditionalErrorInformation}");
            return result.Success;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ComponentSecretStore] SetSecret failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Resolves the provider on every call rather than caching it, so each call sees the
    /// container's current registrations.
    /// </summary>
    private ISecretsProvider? ResolveSecretsProvider()
    {
        if (_services is null)
        {
            return null;
        }

        try
        {
            var direct = _services.GetService(typeof(ISecretsProvider)) as ISecretsProvider;
            if (direct is not null)
            {
                return direct;
            }

            // Fallback: the registry's component under ProviderCode, used only if its
            // ComponentInstance implements ISecretsProvider.
            var registry = _services.GetService(typeof(IComponentRegistry)) as IComponentRegistry;
            return registry?.GetComponent(ProviderCode)?.ComponentInstance as ISecretsProvider;
        }
        catch
        {
            // Any exception from the container or registry is treated as no provider.
            return null;
        }
    }
}
