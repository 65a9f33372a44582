/*
 * Builds the guarded runtime context handed to one installed component. It first registers itself
 * in ComponentContextRegistry, then creates each sub-context (HTTP, environment, config, storage,
 * actions, cache, realtime, data scope, workspace management) from services resolved out of the
 * global provider. Most sub-contexts receive VerifyContext as a delegate, so each of their guarded
 * calls first checks that this instance is still registered. The context's own methods follow the
 * same rule and then look up actions, extensions, plugins, providers, components or package
 * versions. Plugin lookups use the component's own service provider, and provider checks fall back
 * to the global one.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Core.Stores;
using TalteRex.Core.Protocols;
using Microsoft.AspNetCore.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TalteRex.Core.Installation;

namespace TalteRex.Core.Internal;

internal sealed class ComponentContext : IComponentContext
{
    /// <summary>
    /// Config keys this component may read, compared ignoring case, so FOO and foo name the same
    /// key.
    /// </summary>
    private readonly HashSet<string> _allowedConfigKeys;
    private readonly IServiceProvider _componentServiceProvider;
    private readonly ComponentConfigStore _configStore;
    private readonly TalteRexComponentPermissions _permissions;
    private readonly ITalteRexContext _talteRexContext;
    /// <summary>
    /// Caller identity attached to every action this component dispatches through Actions.
    /// </summary>
    private readonly ActionCallerContext _currentCallerContext;
    private readonly TalteRexEnvironmentSnapshot _environmentSnapshot;

    // Unique per-instance token. The security boundary for context forgery:
    // all sub-contexts hold a reference to this instance and verify it is
    // currently active before exposing any data.
    internal Guid RuntimeInstanceId { get; } = Guid.NewGuid();

    private readonly IServiceProvider _globalServiceProvider;

    public string ComponentCode { get; }
    public IComponentEnvironmentContext Environment { get; }
    public IComponentHttpClient Http { get; }
    public IComponentStorageContext Storage { get; }
    public IComponentConfigContext Config { get; }
    public IComponentActionsContext Actions { get; }
    public IComponentCacheContext Cache { get; }
    public IComponentRealtimeContext Realtime { get; }
    public IComponentDataScopeContext DataScope { get; }
    public IManageWorkspace ManageWorkspace { get; }

    internal bool CanManageWorkspace => _permissions.CAN_MANAGE_WORKSPACE;

    /// <summary>
    /// Registration happens before any sub-context is built, so the VerifyContext delegate handed
    /// to each one passes from the start. Order matters further down: Actions and Environment must
    /// exist before Cache, which takes both.
    /// </summary>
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
        _allowedConfigKeys = allowedConfigKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _componentServiceProvider = componentServiceProvider;
        _globalServiceProvider = globalServiceProvider;
        _permissions = permissions;
        _talteRexContext = talteRexContext;
        _currentCallerContext = new ActionCallerContext(CallerType.Component, componentCode);

        // Register so any forged context will fail VerifyContext() on use
        ComponentContextRegistry.Register(this);

        ManageWorkspace = new ManageWorkspace(this, globalServiceProvider, talteRexContext);

        // The same snapshot feeds the HTTP client and supplies the instance token that GetVersions
        // sends.
        var snapshot = globalServiceProvider.GetRequiredService<TalteRexEnvironmentSnapshot>();
        _environmentSnapshot = snapshot;
        var httpContextAccessor = globalServiceProvider.GetRequiredService<IHttpContextAccessor>();
        Http = new ComponentHttpClient(componentCode, permissions, snapshot, httpContextAccessor, VerifyContext);

        // Built from the workspace context and this component's permissions only; it takes no
        // VerifyContext delegate.
        Environment = new ComponentEnvironmentContext(componentCode, talteRexContext, permissions);

        _configStore = globalServiceProvider.GetRequiredService<ComponentConfigStore>();
        var secretStore = globalServiceProvider.GetRequiredService<ComponentSecretStore>();
        // Receives the case-insensitive allowed-key set together with both the config and secret
        // stores.
        Config = new ComponentConfigContext(componentCode, _allowedConfigKeys, _configStore, secretStore, VerifyContext);
        Storage = new ComponentStorageContext(componentCode, permissions, obrovikEntitlements, VerifyContext);

        var webhookDispatcher = globalServiceProvider.GetRequiredService<WebhookDispatcher>();
        Actions = new ComponentActionsContext(componentCode, dispatcher, webhookDispatcher, _currentCallerContext, VerifyContext);

        // The logger factory is optional here; when none is registered the cache gets a null
        // logger.
        var cacheLoggerFactory = globalServiceProvider.GetService<ILoggerFactory>();
        var cacheLogger = cacheLoggerFactory?.CreateLogger("ComponentCache");

        // IsProviderAvailable is passed as a method group, so provider checks made by the cache
        // also run VerifyContext.
        Cache = new ComponentCacheContext(
            componentCode,
            Actions,
            Environment,
            httpContextAccessor,
            IsProviderAvailable,
            VerifyContext,
            cacheLogger
        );
        Realtime = new ComponentRealtimeContext(
            componentCode,
            globalServiceProvider.GetRequiredService<WebSocketHub>(),
            httpContextAccessor,
            VerifyContext
        );
        DataScope = new ComponentDataScopeContext(
            componentCode,
            globalServiceProvider,
            httpContextAccessor,
            VerifyContext
        );
    }

    /// <summary>
    /// Throws if this instance is not the registered context for its component.
    /// Called at the top of every public method on all sub-contexts to prevent
    /// reflection or language-level forgery from exposing data.
    /// </summary>
    private void VerifyContext()
    {
        // A context counts as active only between its Register call and any later Unregister, so
        // an unregistered instance fails every guarded call.
        if (!ComponentContextRegistry.IsActive(this))
            throw new System.Security.SecurityException(
                $"Forged context detected for component '{ComponentCode}'");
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

    public List<ITalteRexPlugin> GetProviderPlugins()
    {
        VerifyContext();
        // Only plugins whose GetProvider() equals this component's code exactly, including case,
        // are kept. Finding none throws instead of returning an empty list.
        var plugins = _componentServiceProvider.GetServices<ITalteRexPlugin>()
            .Where(p => p.GetProvider() == ComponentCode)
            .ToList();

        if (plugins == null || !plugins.Any())
        {
            throw new InvalidOperationException($"No plugins found for provider '{ComponentCode}'");
        }

        return plugins;
    }

    public ITalteRexPlugin? GetProviderDefaultPlugin()
    {
        VerifyContext();
        // The default plugin code is stored in this component's own config under
        // <code>_DEFAULT_PLUGIN, for example OBROVIK_PROVIDER_MEDIA_DEFAULT_PLUGIN.
        var configKey = $"{ComponentCode}_DEFAULT_PLUGIN";
        // With no stored value the code becomes the text null, which matches only a plugin whose
        // GetCode() returns that text, so otherwise the method returns null.
        // After a restart nothing may have read this component's config yet, so it is loaded first.
        _configStore.EnsureConfigsReadable(ComponentCode).GetAwaiter().GetResult();
        var defaultPluginCodeValue = _configStore.PeekConfig(ComponentCode, configKey)?.ToString() ?? "null";

        var plugins = _componentServiceProvider.GetServices<ITalteRexPlugin>().ToList() ?? [];

        // Unlike GetProviderPlugins, this searches every plugin in the component provider, not
        // only those owned by this component, and compares codes case-sensitively.
        var plugin = plugins.FirstOrDefault(x => x.GetCode() == defaultPluginCodeValue);

        return plugin;
    }

    public bool IsProviderAvailable(TalteRexProviderType providerType)
    {
        VerifyContext();
        // The enum name is upper-cased into a provider code: a value named Media becomes
        // OBROVIK_PROVIDER_MEDIA.
        var providerCode = $"OBROVIK_PROVIDER_{providerType.ToString().ToUpper()}";
        // Component services are checked first; the global provider is consulted only when they do
        // not supply the provider.
        return IsProviderAvailableIn(_componentServiceProvider, providerCode)
            || IsProviderAvailableIn(_globalServiceProvider, providerCode);
    }

    /// <summary>
    /// A provider counts as available only when a provider with that code is registered and at
    /// least one plugin in the same container names it as its provider. Both comparisons ignore
    /// case.
    /// </summary>
    private static bool IsProviderAvailableIn(IServiceProvider? services, string providerCode)
    {
        if (services == null)
        {
            return false;
        }
        var provider = services.GetServices<ITalteRexProvider>()
            .FirstOrDefault(p => string.Equals(p.GetCode(), providerCode, StringComparison.OrdinalIgnoreCase));
        if (provider == null)
        {
            return false;
        }
        return services.GetServices<ITalteRexPlugin>().Any(
            p => string.Equals(p.GetProvider(), providerCode, StringComparison.OrdinalIgnoreCase));
    }

    public TalteRexComponentCollection GetAllComponents()
    {
        VerifyContext();
        // Guard: only privileged components receive the full cross-component registry.
        // Returning an empty collection (rather than throwing) keeps the call-site
        // contract identical to other invalid-state calls in this context.
        if (!_permissions.CAN_ACCESS_ALL_COMPONENTS)
            return new TalteRexComponentCollection();

        return TalteRexComponentsHelper.GetComponentsCollection();
    }

    /// <summary>
    /// Pages through the registry's versions endpoint for this component and channel, 100 at a
    /// time, and collects every page into one list.
    /// </summary>
    public async Task<List<PackageVersion>> GetVersions()
    {
        VerifyContext();
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };

        var versions = new List<PackageVersion>();
        using var client = new HttpClient();

        int pageSize = 100;
        int offset = 0;
        while (true)
        {
            // ApiBaseUrl and ChannelOverride come from the environment sub-context, so the
            // registry host and the channel follow the workspace settings.
            var url = $"{RegistryEndpoint.BaseUrl(this.Environment.ApiBaseUrl)}/api/v1/packages/dorravel/{ComponentCode}/versions?channel={this.Environment.ChannelOverride}&limit={pageSize}&offset={offset}";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The instance token header is added only when the snapshot holds a non-blank token.
            if (!string.IsNullOrWhiteSpace(_environmentSnapshot.InstanceJwt))
            {
                request.Headers.TryAddWithoutValidation(
                    "X-OBROVIK-Token",
                    _environmentSnapshot.InstanceJwt);
            }
            using var response = await client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                // Any non-success status aborts the whole fetch and discards pages already read.
                throw new HttpRequestException($"Failed to fetch versions. Status: {(int)response.StatusCode}");
            }

            var jsonString = await response.Content.ReadAsStringAsync();
            var versionsResponse = JsonSerializer.Deserialize<PackageVersionsResponse>(jsonString, jsonOptions);

            // A null body or missing Data is treated as an empty page, which also ends the loop.
            var page = versionsResponse?.Data ?? new List<PackageVersion>();
            versions.AddRange(page);

            // A short page marks the end. With 237 versions, the offsets are 0, 100 and 200, and
            // the third page of 37 stops the loop. With exactly 200, a third request at offset 200
            // returns an empty page and stops it.
            if (page.Count < pageSize)
            {
                break;
            }
            offset += pageSize;
        }

        return versions;
    }
}
