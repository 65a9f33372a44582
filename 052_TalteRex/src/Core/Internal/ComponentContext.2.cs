/*
 * Builds the facade one component uses to reach the runtime. The constructor registers the
 * instance with ComponentContextRegistry and then builds the sub-contexts (HTTP, environment,
 * config, storage, actions, cache and workspace management). Most of them receive VerifyContext as
 * a callback, and so do this class's own public methods. Each guarded call therefore first checks
 * that this exact instance is still registered, and throws SecurityException once it is not. The
 * cache context is built last because it depends on the actions and environment contexts.
 */
using System.Security;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Logging;
using TalteRex.Core.Protocols;
using TalteRex.Core.Stores;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TalteRex.Core.Internal;

internal sealed class ComponentContext : IComponentContext
{
    public string ComponentCode { get; }

    /// <summary>
    /// Config keys this component may read, compared case-insensitively. The same set instance is
    /// handed to ComponentConfigContext.
    /// </summary>
    private readonly HashSet<string> _allowedParamters;

    private readonly IServiceProvider _componentServiceProvider;

    private readonly ComponentConfigStore _configStore;
    private readonly TalteRexComponentPermissions _permissions;
    private readonly ITalteRexContext _talteRexContext;
    /// <summary>
    /// Caller identity marking dispatched actions as coming from an extension with this component
    /// code. It is shared with the actions context.
    /// </summary>
    private readonly ActionCallerContext _currentCallerContext;
    private readonly TalteRexEnvironmentSnapshot _environmentSnapshot;

    public IComponentEnvironmentContext Environment { get; }
    public IComponentHttpClient Http { get; }
    public IComponentStorageContext Storage { get; }
    public IComponentConfigContext Config { get; }
    public IComponentActionsContext Actions { get; }
    public IComponentCacheContext Cache { get; }
    public IManageWorkspace ManageWorkspace { get; }
    internal bool CanManageWorkspace => _permissions.CAN_MANAGE_WORKSPACE;
    /// <summary>
    /// A new id for every instance. The registry tracks this id rather than the component code, so
    /// two contexts for the same component are told apart.
    /// </summary>
    internal Guid RuntimeInstanceId { get; } = Guid.NewGuid();

    internal ComponentContext(
        string componentCode,
        IEnumerable<string> allowedConfigKeys,
        TalteRexComponentPermissions permissions,
        IServiceProvider componentServiceProvider,
        IServiceProvider globalServiceProvider,
        ICoreActionDispatcher dispatcher,
        IHWSEntitlements obrovikEntitlements,
        ITalteRexContext talteRexContext
    )
    {
        ComponentCode = componentCode;
        // Keys that differ only by case collapse into one entry.
        _allowedParamters = allowedConfigKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _componentServiceProvider = componentServiceProvider;
        _permissions = permissions;
        _talteRexContext = talteRexContext;
        _currentCallerContext = new ActionCallerContext(CallerType.Extension, componentCode);

        // Registration happens before any sub-context receives VerifyContext, so checks made
        // through them can pass from the start. Removing the id from the registry makes every call
        // that runs VerifyContext throw.
        ComponentContextRegistry.Register(this);

        ManageWorkspace = new ManageWorkspace(
            this,
            globalServiceProvider,
            talteRexContext
        );
        // GetRequiredService throws if the type is not registered, so a missing snapshot,
        // accessor, store or dispatcher fails construction outright.
        _environmentSnapshot = globalServiceProvider.GetRequiredService<
            TalteRexEnvironmentSnapshot
        >();
        var httpContextAccessor = globalServiceProvider.GetRequiredService<
            IHttpContextAccessor
        >();
        Http = new ComponentHttpClient(
            componentCode,
            permissions,
            _environmentSnapshot,
            httpContextAccessor,
            VerifyContext
        );
        Environment = new ComponentEnvironmentContext(
            componentCode,
            talteRexContext,
            permissions
        );
        _configStore = globalServiceProvider.GetRequiredService<ComponentConfigStore>();
        var secretStore = globalServiceProvider.GetRequiredService<ComponentSecretStore>();
        Config = new ComponentConfigContext(componentCode, _allowedParamters, _configStore, secretStore, VerifyContext);
        Storage = new ComponentStorageContext(
            componentCode,
            permissions,
            obrovikEntitlements,
            VerifyContext
        );
        var webhookDispatcher = globalServiceProvider.GetRequiredService<WebhookDispatcher>();
        Actions = new ComponentActionsContext(
            componentCode,
            dispatcher,
            webhookDispatcher,
            _currentCallerContext,
            VerifyContext
        );
        // GetService returns null when no logger factory is registered, in which case the cache
        // context receives a null logger.
        var logger = globalServiceProvider.GetService<ILoggerFactory>()?.CreateLogger("ComponentCache");
        // This must stay after the assignments to Actions and Environment. Moving it earlier would
        // pass null for both.
        Cache = new ComponentCacheContext(
            componentCode,
            Actions,
            Environment,
            httpContextAccessor,
            IsProviderAvailable,
            VerifyContext,
            logger
        );
    }

    /// <summary>
    /// Compares against the registry by RuntimeInstanceId, so a context object that was never
    /// registered, or has been removed, fails here.
    /// </summary>
    private void VerifyContext()
    {
        if (!ComponentContextRegistry.IsActive(this))
            throw new SecurityException(
                $"Forged context detected for component '{ComponentCode}'"
            );
    }

    public List<TalteRexComponentAction> GetAllActions()
    {
        VerifyContext();
        return ComponentStore.GetAllActions();
    }

    public List<TalteRexComponentExtension> GetAllExtensions()
    {
        VerifyContext();
        return ComponentStore.GetAllExtensions();
    }

    /// <summary>
    /// Keeps only plugins whose GetProvider equals ComponentCode exactly, using ordinal,
    /// case-sensitive string equality. An empty result throws instead of returning an empty list.
    /// </summary>
    public List<ITalteRexPlugin> GetProviderPlugins()
    {
        VerifyContext();
        var plugins = _componentServiceProvider
            .GetServices<ITalteRexPlugin>()
            .Where(p => p.GetProvider() == ComponentCode)
            .ToList();

        if (plugins == null || !plugins.Any())
        {
            throw new InvalidOperationException(
                $"No plugins found for provider '{ComponentCode}'"
            );
        }

        return plugins;
    }

    public ITalteRexPlugin? GetProviderDefaultPlugin()
    {
        VerifyContext();

        // For ComponentCode "ABC" the key is "ABC_DEFAULT_PLUGIN".
        var key = $"{ComponentCode}_DEFAULT_PLUGIN";

        // A missing config value becomes the literal text "null", which is then compared against
        // plugin codes.
        var defaultValue = _configStore.PeekConfig(ComponentCode, key)?.ToString() ?? "null";

        var plugins = _componentServiceProvider
            .GetServices<ITalteRexPlugin>()
            ?.ToList() ?? new List<ITalteRexPlugin>();

        // Searches every registered plugin, not only this provider's, and returns the first whose
        // GetCode matches exactly, or null.
        return plugins.FirstOrDefault(x => x.GetCode() == defaultValue);
    }

    public bool IsProviderAvailable(TalteRexProviderType providerType)
    {
        VerifyContext();

        // The provider code is built from the enum name upper-cased, so a value named Storage is
        // looked up as "OBROVIK_PROVIDER_STORAGE", compared case-insensitively.
        var providerCode = $"OBROVIK_PROVIDER_{providerType.ToString().ToUpper()}";

        // Returns true only when a provider with this code exists and at least one plugin names it
        // as its provider. Both comparisons ignore case.
        var provider = _componentServiceProvider
            .GetServices<ITalteRexProvider>()
            .FirstOrDefault(p =>
                string.Equals(
                    p.GetCode(),
                    providerCode,
                    StringComparison.OrdinalIgnoreCase
                )
            );

        if (provider == null)
            return false;

        return _componentServiceProvider
            .GetServices<ITalteRexPlugin>()
            .Any(p =>
                string.Equals(
                    p.GetProvider(),
                    providerCode,
                    StringComparison.OrdinalIgnoreCase
                )
            );
    }

    public TalteRexComponentCollection GetAllComponents()
    {
        VerifyContext();
        // Without CAN_ACCESS_ALL_COMPONENTS the caller gets an empty collection rather than an
        // exception.
        if (!_permissions.CAN_ACCESS_ALL_COMPONENTS)
            return new TalteRexComponentCollection();

        return TalteRexComponentsHelper.GetComponentsCollection();
    }

    /// <summary>
    /// Pages through the versions endpoint 100 at a time. With 250 versions it requests offsets 0,
    /// 100 and 200; the third page holds 50, which is below the limit, so the loop stops. With
    /// exactly 200 versions, a third request at offset 200 returns an empty page and ends the loop.
    /// </summary>
    public async Task<List<PackageVersion>> GetVersions()
    {
        VerifyContext();
        var jsonOptions = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        var versions = new List<PackageVersion>();
        using var client = new HttpClient();

        int offset = 0;
        const int limit = 100;

        while (true)
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"{Environment.ApiBaseUrl}/api/v1/packages/dorravel/{ComponentCode}/versions?channel={Environment.ChannelOverride}&limit={limit}&offset={offset}"
            );
            // The instance token header is sent only when the snapshot holds a non-blank value.
            if (!string.IsNullOrWhiteSpace(_environmentSnapshot.InstanceJwt))
                request.Headers.TryAddWithoutValidation("X-OBROVIK-Token", _environmentSnapshot.InstanceJwt);

            using var response = await client.SendAsync(request);
            // Any non-success page throws, and pages already collected are discarded.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Failed to fetch versions. Status: {(int)response.StatusCode}");

            var body = await response.Content.ReadAsStringAsync();
            // A null body or null Data counts as an empty page, which also ends the loop.
            var page = System.Text.Json.JsonSerializer.Deserialize<PackageVersionsResponse>(body, jsonOptions)?.Data ?? new List<PackageVersion>();

            versions.AddRange(page);

            if (page.Count < limit)
                break;

            offset += limit;
        }

        return versions;
    }
}
