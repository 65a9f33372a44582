/*
 * Runs the core component of the workspace and drives workspace setup. Besides reporting its own
 * status and validating and saving a hub channel setting, it downloads provider, plugin and app
 * packages while streaming progress over an SSE session, stages per-component configs and secrets
 * in InitializationTempStore, and installs every component in dependency order before committing
 * the staged data and marking the workspace INITIALIZED. Setup state comes from
 * ResolveSetupStatus, which prefers the staged temp status over the stored OBROVIK_STATUS config.
 * Because of the status checks, the calls have to come in this order:
 * CreateSetupSession/RunInstallation while the status is blank, then ConfigureComponents, then
 * Initialize. Other components are reached by loading their assemblies and calling GetInformation,
 * TestConfiguration or SaveConfiguration through reflection, or Install through
 * ITalteRexComponent.
 */
using System.Reflection;
using System.Runtime.Loader;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Core.Constants;
using TalteRex.Core.Enums;
using TalteRex.Core.Extensions;
using Microsoft.AspNetCore.Http;
using TalteRex.Core.Helpers;
using TalteRex.Core.Initialization;
using TalteRex.Core.Installation;
using TalteRex.Core.Internal;
using TalteRex.Core.Models;
using TalteRex.Core.Protocols;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Text.Json;
using TalteRex.Core.Stores;

namespace TalteRex.Core
{
    /// <summary>
    /// Built from its dependencies through the constructor. The component context and entitlements
    /// must be present. The HTTP context accessor may be null.
    /// </summary>
    public class TalteRexCore : TalteRexCoreBase
    {
        /// <summary>
        /// Resolves other components' main types, first through GetService and then through
        /// ServiceResolverHelper. It is also handed to InitializationTempStore.Commit.
        /// </summary>
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// May be null, or may have no current request. GetHome then builds remote entry URLs with
        /// an empty origin.
        /// </summary>
        private readonly IHttpContextAccessor? _contextAccessor;
        /// <summary>
        /// Gives access to the config store, installation storage, the action pipeline and
        /// environment flags such as IsManaged, ChannelOverride and ApiBaseUrl.
        /// </summary>
        private readonly IComponentContext _componentContext;
        /// <summary>
        /// Source of instance entitlements for home tier gating, instance information and managed
        /// component selection.
        /// </summary>
        private readonly IHWSEntitlements _obrovikEntitlements;
        /// <summary>
        /// SSE sessions are created in CreateSetupSession. RunInstallation or DownloadComponents
        /// completes them on every path that ends a session.
        /// </summary>
        private readonly SseEventChannel _eventChannel;
        public override bool IsRequired => true;

        /// <summary>
        /// SaveConfiguration stores under GetCode(), while the other reads and writes in this class
        /// use the literal "OBROVIK_CORE". The two strings must stay identical or the hub channel
        /// and status keys end up under different owners.
        /// </summary>
        public override string GetCode() => "OBROVIK_CORE";

        /// <summary>
        /// Only marks the component as loaded. No config or storage access happens here.
        /// </summary>
        public override void Load()
        {
            Status = TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// Checks only OBROVIK_HUB_CHANNEL. A missing or blank value passes because no channel was
        /// chosen. Any other value must be exactly "dev", "stable" or "beta". The comparison is
        /// ordinal and case-sensitive, so "Stable" is rejected with INVALID_HUB_CHANNEL_SELECTED.
        /// Nothing is awaited, so the result is available as soon as the task is returned.
        /// </summary>
        public override async Task<APIResult> TestConfiguration(Dictionary<string, object?> configs)
        {
            try
            {
                // A null dictionary is treated as empty, so the missing-key case passes
                // validation.
                configs ??= [];
                const string channelKey = "OBROVIK_HUB_CHANNEL";
                var hubChannel = configs.GetValueOrDefault(channelKey)?.ToString() ?? "";
                if (!string.IsNullOrWhiteSpace(hubChannel) && hubChannel != "dev" && hubChannel != "stable" && hubChannel != "beta")
                    return CoreErrorCodeExtension.Core(ErrorCodes.Get()).INVALID_HUB_CHANNEL_SELECTED.GetAPIResult();
                return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
            }
            catch (Exception ex)
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()).INVALID_CONFIGURATION.GetAPIResult(ex.Message);
            }
        }
        /// <summary>
        /// Persists the hub channel only when it is non-blank. A blank or missing value leaves
        /// whatever is already stored untouched. During initialization this runs from
        /// ApplyDeferredSaveConfigurations with the flat staged payload.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object?> configs)
        {
            try
            {
                configs ??= [];
                const string channelKey = "OBROVIK_HUB_CHANNEL";
                var hubChannel = configs.GetValueOrDefault(channelKey)?.ToString() ?? "";
                if (!string.IsNullOrWhiteSpace(hubChannel))
                    _componentContext.Config.SetConfig(GetCode(), channelKey, hubChannel).ConfigureAwait(false).GetAwaiter().GetResult();
                return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
            }
            catch (Exception ex)
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()).INVALID_CONFIGURATION.GetAPIResult(ex.Message);
            }
        }
        /// <summary>
        /// Installs this component's persistence. The Schema phase creates one collection per
        /// definition file through the database provider action. The Data phase inserts collection
        /// information for the same files in the same order. Activate and every other phase, such
        /// as Prerequisites, only report COMPONENT_INSTALLED.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object?> user)
        {
            try
            {
                if (phase == OBROVIKInstallationPhase.Schema)
                {
                    // Definition file contents are read through the field context's installation
                    // storage, while the actions run through the context passed in as a parameter.
                    foreach (var definitionFile in CorePersistenceCollections.DefinitionFiles)
                    {
                        TalteRexComponentActionRequest schemaRequest = new()
                        {
                            Action = ProviderActionsExtension.Provider(Actions.Get()).Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(definitionFile)
                            }
                        };
                        APIResult res = await componentContext.Actions.RunAction(schemaRequest);
                        // Stops at the first failed action and returns its result unchanged.
                        // Collections created earlier in the loop are not removed.
                        if (!res.Success) return res;
                    }
                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).SCHEMA_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.Data)
                {
                    foreach (var definitionFile in CorePersistenceCollections.DefinitionFiles)
                    {
                        TalteRexComponentActionRequest dataRequest = new()
                        {
                            Action = ProviderActionsExtension.Provider(Actions.Get()).Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(definitionFile)
                            }
                        };
                        APIResult res = await componentContext.Actions.RunAction(dataRequest);
                        // Same early exit as the schema loop. Information already inserted for
                        // earlier files stays in place.
                        if (!res.Success) return res;
                    }
                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).DATA_PHASE_COMPLETED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.Activate)
                {
                    return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_INSTALLED.GetAPIResult();
                }
                // Reached by Prerequisites and by any phase value not handled above.
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Any exception, including a storage read failure, becomes the generic error
                // carrying the exception message.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the component context or the entitlements object
        /// is missing. The service provider, event channel and context accessor are stored without
        /// checks.
        /// </summary>
        public TalteRexCore(
           IServiceProvider serviceProvider,
           IComponentContext componentContext,
           IHWSEntitlements obrovikEntitlements,
           SseEventChannel installationEventChannel,
           IHttpContextAccessor? contextAccessor)
        {
            _serviceProvider = serviceProvider;
            _eventChannel = installationEventChannel;
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in Core.");
            _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIK Entitlements must be provided via factory in Core.");
            _contextAccessor = contextAccessor;
        }
        /// <summary>
        /// Always succeeds. The payload carries IsManaged and the resolved setup status, which is
        /// an empty string when no status has been staged or stored yet.
        /// </summary>
        public APIResult PerformPreInitializeCheck()
        {
            string status = ResolveSetupStatus();

            return SuccessCodes.Get().Core().PRE_INITIALIZATION_SUCCESSFUL.GetAPIResult(new WorkspaceEnvironmentInfo
            {
                IsManaged = _componentContext.Environment.IsManaged,
                Status = status
            });
        }

        /// <summary>
        /// Returns the staged status while the temp store is active and holds a non-blank
        /// OBROVIK_STATUS. Otherwise it returns the stored config value. For example, after
        /// ConfigureComponents stages CONFIGURE_COMPONENTS, that value wins over the stored one
        /// until the temp store is deleted.
        /// </summary>
        private string ResolveSetupStatus()
        {
            if (InitializationTempStore.IsActive())
            {
                string staged = InitializationTempStore.GetStatus("OBROVIK_STATUS");
                if (!string.IsNullOrWhiteSpace(staged))
                    return staged;
            }

            // Blocks on the async read. A stored value that is not a string, or no value at all,
            // gives "".
            return _componentContext.Config.GetConfig("OBROVIK_CORE", "OBROVIK_STATUS").ConfigureAwait(false).GetAwaiter().GetResult() as string ?? "";
        }


        /// <summary>
        /// Reports initialized only when two things hold: a non-blank root user id and a stored
        /// status equal to INITIALIZED. The id is checked first, so a workspace without a root user
        /// id is not initialized whatever its status.
        /// </summary>
        public async Task<APIResult> IsInitialized()
        {
            try
            {
                object? rootUserId = await _componentContext.Config.GetConfig("OBROVIK_CORE", "OBROVIK_ROOT_USER_ID").ConfigureAwait(false);
                // This is a direct cast, so a non-string stored value throws InvalidCastException,
                // which the generic catch turns into GENERIC.
                var rootUserIdStr = (string?)rootUserId;

                if (string.IsNullOrWhiteSpace(rootUserIdStr))
                    return CoreErrorCodeExtension.Core(ErrorCodes.Get()).OBROVIK_NOT_INITIALIZED.GetAPIResult("");

                var status = await _componentContext.Config.GetConfig("OBROVIK_CORE", "OBROVIK_STATUS").ConfigureAwait(false);
                // Reads the config store directly rather than ResolveSetupStatus, so a staged temp
                // status is ignored here.
                var isInitialized = status as string == OBROVIKStatus.INITIALIZED.ToString();

                return isInitialized
                          ? CoreSuccessCodeExtension.Core(SuccessCodes.Get()).OBROVIK_IS_INITIALIZED.GetAPIResult()
                          : CoreErrorCodeExtension.Core(ErrorCodes.Get()).OBROVIK_NOT_INITIALIZED.GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();

            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }
        public async Task<APIResult> GetInstanceEntitlements()
        {
            try
            {
                // Exceptions from the entitlements source become either their own
                // TalteRexException result or GENERIC.
                var instanceEntitlements = await _obrovikEntitlements.GetInstanceEntitlements();
                return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).ENTITLEMENTS_LOADED.GetAPIResult(instanceEntitlements);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();

            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }
        /// <summary>
        /// Requires an initialized workspace and otherwise returns IsInitialized's failure result
        /// unchanged. The response combines plan fields from the workspace data, the entitlements
        /// list, and information from each downloaded provider, keyed by provider code.
        /// </summary>
        public async Task<APIResult> GetInstanceInformation()
        {
            try
            {
                var initializedResult = await IsInitialized();
                if (!initializedResult.Success)
                    return initializedResult;

                var workspaceData = await _obrovikEntitlements.GetInstanceWorkspaceData();
                var entitlements = await _obrovikEntitlements.GetInstanceEntitlements();
                // Plan values are null when the workspace data lacks the key.
                var instanceInformation = new Dictionary<string, object?>
                {
                    ["PlanId"] = GetWorkspaceValue(workspaceData, "PlanId"),
                    ["PlanName"] = GetWorkspaceValue(workspaceData, "PlanName"),
                    ["PlanCode"] = GetWorkspaceValue(workspaceData, "PlanCode"),
                    ["Entitlements"] = entitlements
                };

                var providersInformation = new Dictionary<string, object?>();
                // Only providers are asked for information. Plugins, apps and core are not.
                var providers = TalteRexComponentsHelper.GetProvidersList();
                foreach (var provider in providers)
                {
                    try
                    {
                        // Packages without an assembly name or main type cannot be loaded, so they
                        // are skipped without an entry.
                        if (provider is null || string.IsNullOrWhiteSpace(provider.AssemblyName) || string.IsNullOrWhiteSpace(provider.MainFile))
                            continue;

                        Assembly? assembly = ComponentAssemblyHelper.GetComponentAssembly(provider.AssemblyName, provider.Code);
                        if (assembly is null)
                            continue;

                        Type? providerType = assembly.GetType(provider.MainFile);
                        if (providerType is null)
                            continue;

                        // INSTANCE_NOT_FOUND thrown here is caught by the per-provider catch
                        // below, so it becomes a Failed entry rather than ending the whole call.
                        var instance = (_serviceProvider.GetService(providerType)
                            ?? ServiceResolverHelper.ResolveComponentService(_serviceProvider, provider?.Info?.Type ?? string.Empty, providerType))
                            ?? throw new TalteRexException(ErrorCodes.Get().Core().INSTANCE_NOT_FOUND);

                        // Only a public, parameterless instance GetInformation qualifies.
                        // Overloads that take parameters are not found.
                        var method = providerType.GetMethod("GetInformation", BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes);
                        if (method is null)
                            continue;

                        var invokeResult = method.Invoke(instance, null);
                        // Accepts either a task of a dictionary, which is awaited, or a dictionary
                        // returned directly. Any other return type gives null and no entry.
                        Dictionary<string, object?>? info = invokeResult switch
                        {
                            Task<Dictionary<string, object?>> taskInfo => await taskInfo,
                            Dictionary<string, object?> directInfo => directInfo,
                            _ => null
                        };

                        // A null or empty dictionary adds nothing for that provider.
                        if (info?.Count > 0)
                            providersInformation[provider.Code] = info;
                    }
                    catch (Exception ex)
                    {
                        // A failure for one provider is recorded as an object with Status "Failed"
                        // and the message, and the loop moves on to the next provider.
                        providersInformation[provider.Code] = new { Status = "Failed", ex.Message };
                    }
                }

                // These key strings are the response shape callers read. Renaming any of them
                // changes the payload.
                var response = new Dictionary<string, object?>
                {
                    ["InstanceInfromation"] = instanceInformation,
                    ["ProvidersInformation"] = providersInformation,
                    ["IsManaged"] = _componentContext.Environment.IsManaged
                };

                return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).INSTANCE_INFORMATION_LOADED.GetAPIResult(response);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }
        /// <summary>
        /// Builds the home component list in a fixed order: apps, then plugins, then providers,
        /// then core last. Each entry carries the package metadata, an access flag from the
        /// authorization provider and the URL of its frontend remote entry.
        /// </summary>
        public async Task<APIResult> GetHome()
        {
            try
            {
                var httpContext = _contextAccessor?.HttpContext;
                var components = TalteRexComponentsHelper.GetComponentsCollection();

                var componentList = new List<object?>();

                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = ProviderActionsExtension.Provider(Actions.Get()).Authorization().GetComponentsAuthorization,
                    Data = null
                };

                // A single authorization call returns permissions for all components. The outer
                // keys are "App", "Plugin" and "Provider", and the inner keys are component codes.
                var response = await _componentContext.Actions.RunAction(actionRequest);
                // Any other Data shape yields an empty map. Every non-core component is then still
                // listed, but with HasAccess false.
                var allPermissions = response.Data as Dictionary<string, Dictionary<string, AuthorizationPermission>>
                                     ?? new Dictionary<string, Dictionary<string, AuthorizationPermission>>();


                // Local function that appends to componentList and reads httpContext from the
                // enclosing scope, so the three calls below all build one list.
                async Task ProcessList(
                    List<TalteRexComponentPackage> list,
                    Dictionary<string, AuthorizationPermission> permissions)
                {
                    // A null list is walked as empty.
                    foreach (var component in list ?? [])
                    {
                        // Tier-gated plugins are hidden when the instance has no tier for them.
                        if (component!.Code == "OBROVIK_PLUGIN_BRANDING_BRAND_WIZARD")
                        {
                            // The entitlement is looked up again for each matching component in
                            // each list. Nothing is cached.
                            string tier = await GetTier("OBROVIK_BRANDING_TIER");
                            // A blank or NONE tier removes the component from the list entirely,
                            // rather than listing it without access.
                            if (string.IsNullOrWhiteSpace(tier) || tier == "NONE")
                                continue;
                        }
                        if (component!.Code == "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK")
                        {
                            string tier = await GetTier("OBROVIK_OAUTH2_TIER");
                            if (string.IsNullOrWhiteSpace(tier) || tier == "NONE")
                                continue;
                        }

                        var info = component?.Info;
                        // Components lacking Info or Code are dropped silently.
                        if (info is not null && !string.IsNullOrWhiteSpace(component?.Code))
                        {
                            // Access needs a permission entry for the code with Access set. A code
                            // missing from the map gives false.
                            var hasAccess = permissions != null &&
                                            permissions.TryGetValue(component!.Code, out var perm) &&
                                            perm.Access;

                            var remoteEntry = "";

                            // A package without a version is addressed as "0.0.1".
                            var version = component?.Version ?? "0.0.1";

                            if (!string.IsNullOrWhiteSpace(component?.Frontend?.RemoteUrlOverride))
                            {
                                // An override URL is used verbatim, with no origin or version
                                // added.
                                remoteEntry = component?.Frontend?.RemoteUrlOverride ?? "";
                            }
                            else
                            {
                                var code = component?.Code ?? "";
                                // The folder is the lowercased type plus "s". Type "Plugin", code
                                // "X", version "1.2.0" and no Origin header give
                                // "/components/plugins/X/1.2.0/dist/remoteEntry.js".
                                var plural = $"{info?.Type?.ToLower()}s";
                                // Outside a request, or without an Origin header, the origin is
                                // empty and the URL stays relative.
                                var origin = httpContext?.Request?.Headers["Origin"].ToString() ?? "";
                                remoteEntry = $"{origin}/components/{plural}/{code}/{version}/dist/remoteEntry.js";
                            }


                            componentList.Add(new
                            {
                                Info = component?.Info,
                                Code = component?.Code,
                                Frontend = component?.Frontend,
                                SupportedLocales = component?.SupportedLocales,
                                HasAccess = hasAccess,
                                RemoteEntry = remoteEntry
                            });
                        }
                    }
                }

                // Each list gets its own permission map
                await ProcessList(components.Apps ?? [], allPermissions.GetValueOrDefault("App", new()));
                await ProcessList(components.Plugins ?? [], allPermissions.GetValueOrDefault("Plugin", new()));
                await ProcessList(components.Providers ?? [], allPermissions.GetValueOrDefault("Provider", new()));

                // When the collection has no core, a new empty package is used instead. The null
                // check therefore always passes and a core entry is always added.
                var coreComponent = components?.Core ?? new TalteRexComponentPackage();
                if (coreComponent is not null)
                {
                    var origin = httpContext?.Request?.Headers["Origin"].ToString() ?? "";
                    var code = coreComponent.Code ?? "";
                    var version = coreComponent.Version ?? "0.0.1";
                    // Core always uses the fixed "core" folder instead of a type-derived plural,
                    // and its access is always true.
                    string remoteEntry = $"{origin}/components/core/{code}/{version}/dist/remoteEntry.js";

                    componentList.Add(new
                    {
                        Info = coreComponent?.Info,
                        Frontend = coreComponent?.Frontend,
                        Code = coreComponent?.Code,
                        HasAccess = true,
                        RemoteEntry = remoteEntry,
                        SupportedLocales = coreComponent?.SupportedLocales
                    });
                }

                return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).HOME_LOADED.GetAPIResult(componentList);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Maps a manifest entitlement value (e.g. "Basic", "Advanced", "Premium")
        /// to its canonical uppercase tier name. Returns "NONE" if not entitled.
        /// </summary>
        private async Task<string> GetTier(string entitlementCode)
        {
            // Without an entitlements source every gated component resolves to NONE.
            if (_obrovikEntitlements is null) return "NONE";
            var entitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode(entitlementCode);
            // The value is trimmed and uppercased before matching, so " premium " becomes PREMIUM.
            // A missing entitlement or an unlisted word such as "Gold" falls to NONE.
            var tierWord = entitlement?.Value?.ToString()?.Trim().ToUpperInvariant();
            return tierWord switch
            {
                "BASIC" => "BASIC",
                "ADVANCED" => "ADVANCED",
                "PREMIUM" => "PREMIUM",
                "ENTERPRISE" => "ENTERPRISE",
                _ => "NONE"
            };
        }

        /// <summary>
        /// Fetches the registry catalog with manifests for one channel and groups the packages into
        /// applications, plugins and providers as ComponentInfo. Applications and providers listed
        /// in ComponentsCode are flagged required. In managed environments the entitlements then
        /// adjust the required flags through ManagedEntitlementComponentsHelper.
        /// </summary>
        public async Task<APIResult> GetCompleteComponentsList(object obj)
        {
            try
            {
                var model = ActionHelper.DeserializeSingleValue<InstallModel?>(obj);

                var requiredProviders = ComponentsCode.RequiredProviders;
                var requiredApplications = ComponentsCode.RequiredApplications;
                // The channel comes from the environment override or falls back to "stable". The
                // stored hub channel is not consulted here, unlike in DownloadComponents.
                var channel = _componentContext.Environment.ChannelOverride ?? "stable";

                // A new client is created and disposed for each call.
                using var http = new HttpClient();
                var packagesUrl = _componentContext.Environment.ApiBaseUrl + "/api/v1/packages?includeManifest=1&channel=" + channel;
                var response = await http.GetAsync(packagesUrl);
                var content = await response.Content.ReadAsStringAsync();

                // A non-success HTTP status returns a bare failure with no message or data.
                if (!response.IsSuccessStatusCode)
                    return new APIResult { Success = false };

                // The body is expected to be an APIResult envelope whose Data holds the package
                // array. That Data is turned back into JSON text through ToString and parsed a
                // second time.
                var apiResult = System.Text.Json.JsonSerializer.Deserialize<APIResult>(content);
                if (apiResult == null || !apiResult.Success || apiResult.Data == null)
                    return new APIResult { Success = false };

                var jsonArray = apiResult.Data.ToString() ?? "[]";
                // A null parse result becomes an empty list, which yields empty groups.
                var packages = System.Text.Json.JsonSerializer.Deserialize<List<RegistryPackageModel>>(jsonArray) ?? [];

                var result = new ComponentsResult();

                foreach (var pkg in packages)
                {
                    if (pkg.LatestManifest is null) continue;

                    var manifest = pkg.LatestManifest;
                    if (manifest is null) continue;

                    var component = new ComponentInfo
                    {
                        Name = manifest.Name,
                        Code = manifest.Code,
                        Version = manifest.Version,
                        Dependencies = manifest.Dependencies ?? new(),
                        Parameters = manifest.Parameters ?? []
                    };

                    // The package type is matched case-insensitively. Types other than these three
                    // are dropped.
                    switch (pkg.Type?.ToUpperInvariant())
                    {
                        case "APPLICATION":
                            component.IsRequired = requiredApplications.Contains(component.Code);
                            result.Applications.Add(component);
                            break;

                        case "PLUGIN":
                            // Plugins never get a required flag here. They record the provider
                            // they belong to instead.
                            component.Provider = manifest.Provider ?? string.Empty;
                            result.Plugins.Add(component);
                            break;

                        case "PROVIDER":
                            component.IsRequired = requiredProviders.Contains(component.Code);
                            result.Providers.Add(component);
                            break;
                    }
                }

                if (_componentContext.Environment.IsManaged)
                {
                    // Stays null when there is no entitlements source. The helper then receives
                    // null.
                    IEnumerable<OBROVIKEntitlementItem>? instanceEntitlements = null;
                    if (_obrovikEntitlements != null)
                    {
                        var entList = await _obrovikEntitlements.GetInstanceEntitlements();
                        instanceEntitlements = entList;
                    }

                    ManagedEntitlementComponentsHelper.ApplyRequiredFlags(result, instanceEntitlements);
                }

                return new APIResult { Success = true, Data = result };
            }
            catch (Exception ex)
            {
                // Unlike the other methods, an error puts the exception message in Data, not
                // Message.
                return new APIResult { Success = false, Data = ex.Message };
            }
        }
        /// <summary>
        /// Returns full package objects flattened in the order core, providers, plugins, apps. It
        /// always succeeds, and null groups contribute nothing.
        /// </summary>
        public APIResult GetDownloadedComponents()
        {
            var components = TalteRexComponentsHelper.GetComponentsCollection();

            var allComponents = new List<TalteRexComponentPackage>();

            // Core
            if (components.Core != null)
                allComponents.Add(components.Core);

            // Providers
            if (components.Providers != null)
                allComponents.AddRange(components.Providers);

            // Plugins
            if (components.Plugins != null)
                allComponents.AddRange(components.Plugins);

            // Apps
            if (components.Apps != null)
                allComponents.AddRange(components.Apps);

            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).COMPONENTS_INFO_LOADED.GetAPIResult(allComponents);
        }

        /// <summary>
        /// Lists the parameters of each downloaded package in the order core, providers, plugins,
        /// apps. Only packages with a non-null Parameters list appear, including ones whose list is
        /// empty.
        /// </summary>
        public APIResult GetDownloadedComponentsParameters()
        {
            var components = TalteRexComponentsHelper.GetComponentsCollection();
            var result = new List<ComponentParameterResponse>();

            if (components.Core != null)
                MapList([components.Core], result);

            MapList(components.Providers, result);
            MapList(components.Plugins, result);
            MapList(components.Apps, result);

            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).COMPONENTS_INFO_LOADED.GetAPIResult(result);
        }

        /// <summary>
        /// One row of the parameter listing. Provider is only filled for packages that name one.
        /// </summary>
        public class ComponentParameterResponse
        {
            public string? Provider { get; set; }
            public string Name { get; set; } = "";
            public string Code { get; set; } = "";
            public List<TalteRexComponentParameter> Parameters { get; set; } = [];
        }

        /// <summary>
        /// Builds new parameter objects, and new SelectableItemDto items for selectable data,
        /// setting only the properties listed below. A null SelectableData stays null.
        /// </summary>
        private static List<TalteRexComponentParameter> MapParameters(
            List<TalteRexComponentParameter> parameters)
        {
            if (parameters is null) return [];

            return parameters.Select(p => new TalteRexComponentParameter
            {
                Name = p.Name,
                Label = p.Label,
                I18n = p.I18n,
                Datatype = p.Datatype,
                IsRequired = p.IsRequired,
                IsCredential = p.IsCredential,
                OptionsSource = p.OptionsSource,
                SelectableData = p.SelectableData?.Select(x => new SelectableItemDto
                {
                    label = x.label,
                    value = x.value,
                    i18n = x.i18n
                }).ToList()
            }).ToList();
        }

        /// <summary>
        /// A null list adds nothing. Items that are null or have null Parameters are skipped.
        /// </summary>
        private static void MapList(List<TalteRexComponentPackage> list, List<ComponentParameterResponse> result)
        {
            if (list is null) return;

            foreach (var item in list)
            {
                if (item?.Parameters is null) continue;

                var response = new ComponentParameterResponse
                {
                    Name = item.Name,
                    Code = item.Code,
                    Provider = item.Provider,
                    Parameters = MapParameters(item.Parameters)
                };

                result.Add(response);
            }
        }

        /// <summary>
        /// Passes the request configs to each component's TestConfiguration, in the order
        /// providers, plugins, apps, core, and returns the first failure. While setup is in
        /// progress, meaning the temp store is active or the status is not INITIALIZED, nothing is
        /// tested and success is reported.
        /// </summary>
        public async Task<APIResult> TestConfigureComponents(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<ConfigureComponentsModel?>(obj);
                // During setup the config and secret stores may not be usable, so the test is
                // skipped rather than run against them.
                if (InitializationTempStore.IsActive() || ResolveSetupStatus() != OBROVIKStatus.INITIALIZED.ToString())
                {
                    Console.WriteLine("[Initialization] TestConfigureComponents skipped — config/secret stores not ready during setup");
                    return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
                }

                var components =
                    TalteRexComponentsHelper.GetProvidersList()
                    .Concat(TalteRexComponentsHelper.GetPluginsList())
                    .Concat(TalteRexComponentsHelper.GetAppsList()).ToList();

                var core = TalteRexComponentsHelper.GetCore();
                if (core != null)
                    components.Add(core);

                foreach (var component in components)
                {
                    try
                    {
                        if (component is null || string.IsNullOrWhiteSpace(component.AssemblyName) || string.IsNullOrWhiteSpace(component.MainFile))
                            continue;

                        Assembly? assembly = ComponentAssemblyHelper.GetComponentAssembly(component.AssemblyName, component.Code);
                        if (assembly is null)
                            continue;

                        Type? type = assembly.GetType(component.MainFile);
                        if (type is null)
                            continue;

                        var instance = (_serviceProvider.GetService(type)
                            ?? ServiceResolverHelper.ResolveComponentService(_serviceProvider, component?.Info?.Type ?? string.Empty, type))
                            ?? throw new TalteRexException(ErrorCodes.Get().Core().INSTANCE_NOT_FOUND);

                        // The lookup is by name only. If a type had more than one public
                        // TestConfiguration overload, GetMethod would throw
                        // AmbiguousMatchException, and the catch below would report it as a
                        // failure for that component.
                        var method = type.GetMethod("TestConfiguration", BindingFlags.Public | BindingFlags.Instance);
                        if (method is null)
                            continue;

                        // Every component receives the same flat dictionary and picks out its own
                        // keys. A missing Configs value is sent as an empty dictionary.
                        var invokeResult = method.Invoke(instance, [requestData?.Configs ?? []]);
                        // Only task results are checked. A method returning APIResult
                        // synchronously is invoked, but its outcome is not inspected.
                        if (invokeResult is Task<APIResult> taskResult)
                        {
                            var responseResult = await taskResult;
                            if (!responseResult.Success)
                                return responseResult;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception stops the loop and names the component in the message.
                        return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(
                            "Test failed for component " + component?.Code + ": " + ex.Message
                        );
                    }
                }

                return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(ex.Message);
            }
        }
        /// <summary>
        /// Stages component configuration for setup. It refuses once the workspace is INITIALIZED,
        /// and also when CONFIGURE_COMPONENTS is already the status, so a second call after a
        /// successful one returns INVALID_PLUGIN_CONFIGURATION. Any other status, including blank
        /// or INSTALL_COMPONENTS, is accepted.
        /// </summary>
        public APIResult ConfigureComponents(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<ConfigureComponentsModel?>(obj);

                var status = ResolveSetupStatus();
                if (status == OBROVIKStatus.INITIALIZED.ToString())
                    return ErrorCodes.Get().Core().OBROVIK_ALREADY_INITIALIZED.GetAPIResult();

                if (status == OBROVIKStatus.CONFIGURE_COMPONENTS.ToString())
                    return ErrorCodes.Get().Core().INVALID_PLUGIN_CONFIGURATION.GetAPIResult();

                var components =
                    TalteRexComponentsHelper.GetProvidersList()
                    .Concat(TalteRexComponentsHelper.GetPluginsList())
                    .Concat(TalteRexComponentsHelper.GetAppsList()).ToList();

                var core = TalteRexComponentsHelper.GetCore();
                if (core != null)
                    components.Add(core);

                // Nothing is written to the config store here. Values only reach it through
                // ApplyDeferredSaveConfigurations and the temp store commit during Initialize.
                var flatConfigs = requestData?.Configs ?? [];
                SnapshotConfigurePayloadToTemp(components, flatConfigs);
                // Set only after staging succeeds. If staging throws, the catch returns before the
                // status changes.
                InitializationTempStore.SetStatus(OBROVIKStatus.CONFIGURE_COMPONENTS.ToString());

                return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Splits the flat configs dictionary into per-component temp entries.
        /// OBROVIK_HUB_CHANNEL is staged for core. Credential params are staged as secrets,
        /// all others as configs.
        /// </summary>
        private static void SnapshotConfigurePayloadToTemp(List<TalteRexComponentPackage> components, Dictionary<string, object?> flatConfigs)
        {
            // Creates the temp store if needed so the writes below have somewhere to go.
            InitializationTempStore.EnsureCreated();

            // Component codes are compared case-insensitively, so two spellings of one code share
            // an entry.
            var staged = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
            var stagedSecrets = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var component in components)
            {
                if (component?.Parameters is null || string.IsNullOrWhiteSpace(component.Code)) continue;
                foreach (var param in component.Parameters)
                {
                    if (param is null || string.IsNullOrWhiteSpace(param.Name)) continue;
                    // The lookup uses flatConfigs' own key comparer. A missing key or a null value
                    // stages nothing for that parameter.
                    if (!flatConfigs.TryGetValue(param.Name, out object? value) || value is null) continue;

                    if (param.IsCredential)
                    {
                        // A parameter name declared by two components is staged under both of
                        // them.
                        if (!stagedSecrets.TryGetValue(component.Code, out _))
                            stagedSecrets[component.Code] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // Secrets are stored as strings. A value whose ToString returns null
                        // becomes "".
                        stagedSecrets[component.Code][param.Name] = value.ToString() ?? "";
                    }
                    else
                    {
                        if (!staged.TryGetValue(component.Code, out _))
                            staged[component.Code] = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                        // Non-credential values keep their original object type.
                        staged[component.Code][param.Name] = value;
                    }
                }
            }

            // OBROVIK_HUB_CHANNEL is always staged for core, even when core declares no matching
            // parameter.
            if (flatConfigs.TryGetValue("OBROVIK_HUB_CHANNEL", out object? hubChannel) && hubChannel is not null)
            {
                if (!staged.TryGetValue("OBROVIK_CORE", out _))
                    staged["OBROVIK_CORE"] = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                // Overwrites any value core's own parameter of the same name staged above. Keys
                // here compare case-insensitively.
                staged["OBROVIK_CORE"]["OBROVIK_HUB_CHANNEL"] = hubChannel;
            }

            // Each store file is written only when it has entries, so an empty payload writes
            // neither configs nor secrets.
            if (staged.Count > 0)
                InitializationTempStore.SetConfigs(staged);
            if (stagedSecrets.Count > 0)
                InitializationTempStore.SetSecrets(stagedSecrets);
        }

        /// <summary>
        /// Downloads the selected packages with SSE progress. It normally runs on the background
        /// task started by CreateSetupSession. It proceeds only when the resolved setup status is
        /// blank. On success it moves the status to INSTALL_COMPONENTS in both the temp store and
        /// the config store.
        /// </summary>
        public async Task RunInstallation(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<RunInstallationModel?>(obj);
            // Without a request, events go to the empty Guid session and an empty download request
            // is used.
            var sessionId = request?.SessionId ?? Guid.Empty;
            var data = request?.Request ?? new WorkspaceComponentDownloadRequest();

                        var status = ResolveSetupStatus();
            // Any existing status aborts. For example, a second run after a successful one sees
            // INSTALL_COMPONENTS and stops here.
            if (!string.IsNullOrWhiteSpace(status))
            {
                await InstallSse.Step(
                    _eventChannel,
                    sessionId,
                    "System",
                    "Abort",
                    InstallationStepStatus.Failed,
                    "Installation aborted: Invalid workspace status");

                _eventChannel.CompleteSession(sessionId);
                return;
            }

            // Created before any download, because each downloaded package queues its version into
            // the temp store.
            InitializationTempStore.EnsureCreated();

            // In managed environments the request contents are replaced by the component set that
            // the entitlements resolve to.
            if (_componentContext.Environment.IsManaged)
            {
                var resolved = await GetCompleteComponentsList(null);
                if (resolved.Success && resolved.Data is ComponentsResult cr)
                {
                    data = ManagedEntitlementComponentsHelper.ToDownloadRequest(cr);
                }
                else
                {
                    await InstallSse.Step(
                        _eventChannel, sessionId, "System", "Abort",
                        InstallationStepStatus.Failed,
                        "Installation aborted: Could not resolve managed components from entitlements");
                    _eventChannel.CompleteSession(sessionId);
                    return;
                }
            }

            // Each group gets 30 points of progress, starting at 0, 30 and 60. A failed group has
            // already reported the failure and completed the session. The exception then
            // propagates out of the background action, and the status stays unchanged.
            bool providersOk = await DownloadComponents("Provider", data.Providers, sessionId, 0);
            if (!providersOk) throw new Exception("Provider download failed");

            bool pluginsOk = await DownloadComponents("Plugin", data.Plugins, sessionId, 30);
            if (!pluginsOk) throw new Exception("Plugin download failed");

            bool appsOk = await DownloadComponents("App", data.Apps, sessionId, 60);
            if (!appsOk) throw new Exception("App download failed");

            await InstallSse.Step(
                _eventChannel,
                sessionId,
                "System",
                "Complete",
                InstallationStepStatus.Success,
                "Workspace Components Downloaded",
                100);

            // The status is set in the temp store first and then in the config store.
            InitializationTempStore.SetStatus(OBROVIKStatus.INSTALL_COMPONENTS.ToString());
            // Sync status to _componentContext.Config right now (not deferred) so that any
            // background/concurrent request sees INSTALL_COMPONENTS, not stale CONFIGURE_COMPONENTS.
            await _componentContext.Config.SetConfig("OBROVIK_CORE", "OBROVIK_STATUS", OBROVIKStatus.INSTALL_COMPONENTS.ToString()).ConfigureAwait(false);
            Console.WriteLine($"[Initialization] Downloads complete — status={OBROVIKStatus.INSTALL_COMPONENTS} path={InitializationTempStore.GetDirectory()}");
            _eventChannel.CompleteSession(sessionId);
        }

        /// <summary>
        /// Downloads each named package of one type into the configurations folder for that type,
        /// such as "providers". Each package is extracted through a staging folder and its version
        /// is queued. It reports a running event and then a success or failure event for each
        /// package. An empty or null list succeeds at once, and the first failure returns false.
        /// </summary>
        private async Task<bool> DownloadComponents(string type, IReadOnlyList<string>? components, Guid sessionId, int basePercentage)
        {
            if (components == null || components.Count == 0) return true;

            var pluralType = type.ToLower() + "s";
            // With a single argument Path.Combine returns the path unchanged.
            var baseDir = Path.Combine(FileSystem.GetPathInConfigurations(pluralType));
            Directory.CreateDirectory(baseDir);

            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
            var total = components.Count;
            var index = 0;

            foreach (var component in components)
            {
                index++;
                // Progress before this package starts. With total 4, base 30 and index 2, this
                // gives 30 + (int)(0.25 × 30) = 37.
                var percentage = basePercentage + (int)((index - 1) / (double)total * 30);

                await InstallSse.Step(
                    _eventChannel,
                    sessionId,
                    type,
                    component,
                    InstallationStepStatus.Running,
                    "Downloading " + component,
                    percentage);

                try
                {
                    // The name must resolve to a direct child of the base folder. Names such as
                    // "a/b" or "../x" resolve elsewhere, throw here and are reported as a failed
                    // step.
                    var baseFullPath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var componentDir = Path.GetFullPath(Path.Combine(baseFullPath, component));
                    if (!string.Equals(Path.GetDirectoryName(componentDir), baseFullPath, StringComparison.Ordinal))
                        throw new InvalidOperationException("Invalid component name: " + component);
                    bool wasExisting = Directory.Exists(componentDir);

                    // The channel is chosen in this order: environment override, then the stored
                    // hub channel if it is a string, then "stable". It is read again for every
                    // package.
                    var channel = _componentContext.Environment.ChannelOverride ?? await _componentContext.Config.GetConfig("OBROVIK_CORE", "OBROVIK_HUB_CHANNEL").ConfigureAwait(false) as string ?? "stable";
                    var registryUrl = $"{_componentContext.Environment.ApiBaseUrl}/api/v1/packages/dorravel/{component}/versions/latest/download?channel={channel}";

                    using var request = new HttpRequestMessage(HttpMethod.Get, registryUrl);
                    request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/zip"));

                    // Only headers are awaited before the body is streamed.
                    // EnsureSuccessStatusCode throws for non-2xx responses, which becomes a failed
                    // step.
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    // Download zip to a temp file first so we can extract into staging
                    var tempZipPath = Path.Combine(Path.GetTempPath(), $"{component}_{Guid.NewGuid()}.zip");
                    await using (var fs = File.Create(tempZipPath))
                    {
                        await using var stream = await response.Content.ReadAsStreamAsync();
                        await stream.CopyToAsync(fs);
                    }

                    try
                    {
                        // Extract into staging, then move staging into the component directory
                        ComponentFolderHelper.ExtractZipToStaging(tempZipPath, componentDir);
                        ComponentFolderHelper.CommitStaging(componentDir);
                    }
                    finally
                    {
                        // The temp archive is deleted whether extraction and commit succeed or
                        // throw.
                        if (File.Exists(tempZipPath)) File.Delete(tempZipPath);
                    }

                    var packagePath = Path.Combine(componentDir, "package.obrovik");
                    // "unknown" is queued as the version when package.obrovik is missing or
                    // unreadable; a parse failure does not fail the download.
                    var detectedVersion = "unknown";

                    if (File.Exists(packagePath))
                    {
                        try
                        {
                            var json = await File.ReadAllTextAsync(packagePath);
                            // The manifest is parsed loosely as a dictionary, and only the
                            // "Version" entry is used.
                            var manifest = JsonSerializer.Deserialize<Dictionary<string, object>>(json, new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true
                            });

                            if (manifest != null &&
                                manifest.TryGetValue("Version", out var versionObj))
                            {
                                // The entry is a JSON element, so a JSON string yields its text
                                // without quotes.
                                detectedVersion = versionObj?.ToString() ?? "unknown";
                            }
                        }
                        catch (Exception parseEx)
                        {
                            Console.WriteLine(
                                $"[Version Read Error] {parseEx.Message}");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"[DownloadComponents] package.obrovik not found.");
                    }

                    // The version is queued even when it is "unknown".
                    SaveComponentVersion(component, detectedVersion, type);
                    // Progress after this package. With total 4, base 30 and index 2, this gives
                    // 30 + (int)(0.5 × 30) = 45.
                    var newPercentage = basePercentage + (int)(index / (double)total * 30);
                    await InstallSse.Step(
                        _eventChannel,
                        sessionId,
                        type,
                        component,
                        InstallationStepStatus.Success,
                        "Downloaded " + component,
                        newPercentage);
                }
                catch (Exception ex)
                {
                    // A failure is reported at the pre-download percentage. The session is then
                    // completed, and the remaining packages in this and later groups are not
                    // attempted.
                    await InstallSse.Step(
                        _eventChannel,
                        sessionId,
                        type,
                        component,
                        InstallationStepStatus.Failed,
                        ex.Message,
                        percentage);

                    _eventChannel.CompleteSession(sessionId);
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Writes nothing to the database directly. The version is queued in the temp store and
        /// reaches the database when InstallComponents commits it.
        /// </summary>
        private void SaveComponentVersion(string code, string version, string type)
        {
            Console.WriteLine($"[Initialization] SaveComponentVersion → temp: {code}@{version} ({type})");
            InitializationTempStore.QueueVersion(code, version, type, _componentContext.Environment.ChannelOverride);
        }

        /// <summary>
        /// Opens an SSE session and starts RunInstallation through the action pipeline on a
        /// background task. It returns the session id immediately so the client can subscribe. The
        /// session is created before the task starts, so the first events already have a target.
        /// </summary>
        public Task<APIResult> CreateSetupSession(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<WorkspaceComponentDownloadRequest?>(obj)
                              ?? new WorkspaceComponentDownloadRequest();
                var sessionId = Guid.NewGuid();
                _eventChannel.CreateSession(sessionId);

                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = TalteRexCoreActionsExtension.Core(Actions.Get()).RunInstallation,
                    Data = new RunInstallationModel
                    {
                        Request = request,
                        SessionId = sessionId
                    }
                };

                // Not awaited. A failure here is only written to the console and never reaches the
                // caller of this method.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _componentContext.Actions.RunAction(actionRequest);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[CreateSetupSession] Background installation failed: {ex.Message}");
                    }
                });

                return Task.FromResult(CoreSuccessCodeExtension.Core(SuccessCodes.Get()).SESSION_CREATED.GetAPIResult(
                    new { SessionId = sessionId }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message));
            }
        }

        /// <summary>
        /// Completes setup. It refuses an already initialized workspace, applies managed
        /// configuration when needed, installs all components, marks the workspace INITIALIZED, and
        /// then logs in with the supplied credentials. The login response's Data is returned inside
        /// the success result.
        /// </summary>
        public async Task<APIResult> Initialize(object obj)
        {
            try
            {
                Console.WriteLine("[ManagedFlow] Initialize started");

                var initializeModel = ActionHelper.DeserializeSingleValue<InitializeModel?>(obj);
                InitializeRequest initializeRequest = new()
                {
                    Email = initializeModel?.Email ?? "",
                    Fullname = initializeModel?.Fullname ?? "",
                    Password = initializeModel?.Password ?? "",
                    Username = initializeModel?.Username ?? ""
                };

                // Success here means both a root user id and an INITIALIZED status are already
                // stored.
                var statusResult = await IsInitialized();
                if (statusResult.Success)
                    return ErrorCodes.Get().Core().OBROVIK_ALREADY_INITIALIZED.GetAPIResult();

                if (_componentContext.Environment.IsManaged)
                {
                    Console.WriteLine("[ManagedFlow] Initialize: managed workspace detected, applying managed configuration");
                    var managedConfigResult = await ApplyManagedComponentConfigurationAsync();
                    if (!managedConfigResult.Success)
                    {
                        Console.WriteLine($"[ManagedFlow] Initialize: managed configuration failed — {managedConfigResult.Message}");
                        return managedConfigResult;
                    }
                    Console.WriteLine("[ManagedFlow] Initialize: managed configuration applied successfully");
                }

                // This dictionary is shared with every component's Install call. An entry added
                // there, such as "Id", is read back by InstallComponents to record the root user
                // id.
                Dictionary<string, object?> user = new()
                {
                    ["Email"] = initializeRequest.Email,
                    ["Fullname"] = initializeRequest.Fullname,
                    ["Password"] = initializeRequest.Password,
                    ["Username"] = initializeRequest.Username
                };

                var installationStatus = await InstallComponents(user);
                if (!installationStatus.Success)
                {
                    Console.WriteLine($"[ManagedFlow] Initialize: InstallComponents failed — {installationStatus.Message}");
                    return installationStatus;
                }

                Console.WriteLine("[ManagedFlow] Initialize: InstallComponents completed, setting OBROVIK_STATUS=INITIALIZED");
                // OBROVIK_STATUS is written straight to the core config store.
                await _componentContext.Config.SetConfig("OBROVIK_CORE", "OBROVIK_STATUS", "INITIALIZED").ConfigureAwait(false);
                Console.WriteLine($"[Initialization] After INITIALIZED: temp active={InitializationTempStore.IsActive()}");

                TalteRexComponentActionRequest loginActionRequest = new()
                {
                    Action = ProviderActionsExtension.Provider(Actions.Get()).Authentication().Login,
                    Data = new LoginModel { Email = initializeRequest.Email, Password = initializeRequest.Password }
                };

                var loginResponse = await _componentContext.Actions.RunAction(loginActionRequest);
                Console.WriteLine("[ManagedFlow] Initialize completed successfully");
                return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).OBROVIK_IS_INITIALIZED.GetAPIResult(loginResponse.Data);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ManagedFlow] Initialize failed: {ex.Message}");
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()).OBROVIK_INITIALIZATION_FAILED.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Lets managed workspaces skip the manual configuration step. If components are already
        /// staged it returns success. Otherwise it tests and then stages an empty case-insensitive
        /// configuration. Because the temp store is active during setup, the test step reports
        /// success without calling any component.
        /// </summary>
        private async Task<APIResult> ApplyManagedComponentConfigurationAsync()
        {
            Console.WriteLine("[ManagedFlow] ApplyManagedComponentConfigurationAsync started");
            var status = ResolveSetupStatus();
            Console.WriteLine($"[ManagedFlow] Current OBROVIK_STATUS={status}");
            if (status == OBROVIKStatus.CONFIGURE_COMPONENTS.ToString())
            {
                Console.WriteLine($"[ManagedFlow] Components already configured, skipping managed configuration");
                return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
            }

            var model = new ConfigureComponentsModel
            {
                Configs = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            };

            Console.WriteLine("[ManagedFlow] TestConfigureComponents with empty config");
            var testResult = await TestConfigureComponents(model);
            if (!testResult.Success)
            {
                Console.WriteLine($"[ManagedFlow] TestConfigureComponents failed — {testResult.Message}");
                return testResult;
            }

            Console.WriteLine("[ManagedFlow] ConfigureComponents with empty config");
            return ConfigureComponents(model);
        }
        /// <summary>
        /// Resolves one install order for every downloaded component, then runs the four phases
        /// phase by phase. Every component finishes Prerequisites before any starts Schema, and so
        /// on. It then applies the deferred SaveConfiguration calls with the staged flat payload,
        /// stages the root user id, commits the temp store and deletes it.
        /// </summary>
        private async Task<APIResult> InstallComponents(Dictionary<string, object?> user)
        {
            try
            {
                Console.WriteLine("[ManagedFlow] InstallComponents started");
                Console.WriteLine($"[Initialization] Temp active={InitializationTempStore.IsActive()} path={InitializationTempStore.GetDirectory()}");
                List<TalteRexComponentPackage> allComponents = [];
                allComponents.AddRange(TalteRexComponentsHelper.GetProvidersList());
                allComponents.AddRange(TalteRexComponentsHelper.GetPluginsList());
                allComponents.AddRange(TalteRexComponentsHelper.GetAppsList());

                var core = TalteRexComponentsHelper.GetCore();

                // Database provider and plugin are resolved first.
                var databaseProvider = allComponents.FirstOrDefault(c =>
                    string.Equals(c.Code, "OBROVIK_PROVIDER_DATABASE", StringComparison.OrdinalIgnoreCase) ||
                    (c.Code?.StartsWith("OBROVIK_PROVIDER_DATABASE", StringComparison.OrdinalIgnoreCase) ?? false));

                // Takes the first package whose code starts with OBROVIK_PLUGIN_DATABASE_,
                // ignoring case.
                var databasePlugin = allComponents.FirstOrDefault(c =>
                    c.Code?.StartsWith("OBROVIK_PLUGIN_DATABASE_", StringComparison.OrdinalIgnoreCase) ?? false);

                HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
                List<TalteRexComponentPackage> orderedComponents = [];

                Console.WriteLine("[Initialization] Phase A: database provider/plugin first");
                // The plugin is seeded before the provider. If the plugin declares the provider as
                // a dependency, the recursion still places the provider first, giving the order
                // provider, plugin.
                if (databasePlugin != null)
                {
                    Console.WriteLine("[Initialization] Database plugin seed: " + databasePlugin.Code);
                    await ResolveComponentWithDependencies(databasePlugin, visited, orderedComponents);
                }
                if (databaseProvider != null)
                {
                    Console.WriteLine("[Initialization] Database provider seed: " + databaseProvider.Code);
                    await ResolveComponentWithDependencies(databaseProvider, visited, orderedComponents);
                }

                Console.WriteLine("[Initialization] Phase B: core next");
                if (core != null)
                {
                    Console.WriteLine("[Initialization] Core seed: " + core.Code);
                    // Core and its dependencies follow the database pieces, ahead of every other
                    // component.
                    await ResolveComponentWithDependencies(core, visited, orderedComponents);
                }
                else
                {
                    Console.WriteLine("[Initialization] WARNING: GetCore() returned null");
                }

                Console.WriteLine("[Initialization] Phase C: remaining components");
                // Everything else follows in the order providers, plugins, apps. The visited set
                // skips packages that are already placed.
                foreach (var component in allComponents)
                {
                    await ResolveComponentWithDependencies(component, visited, orderedComponents);
                }

                Console.WriteLine("[Initialization] Final install order:");
                for (int i = 0; i < orderedComponents.Count; i++)
                {
                    Console.WriteLine($"  [{i + 1}/{orderedComponents.Count}] {orderedComponents[i].Code} ({orderedComponents[i].Info?.Type})");
                }

                var phases = new[]
                {
                    OBROVIKInstallationPhase.Prerequisites,
                    OBROVIKInstallationPhase.Schema,
                    OBROVIKInstallationPhase.Data,
                    OBROVIKInstallationPhase.Activate
                };

                // Phase-major order matters, for example, because core creates its collections in
                // Schema through the database provider, which has already passed its own earlier
                // phases.
                foreach (var phase in phases)
                {
                    Console.WriteLine($"[Initialization] === Installing phase {phase} ===");
                    foreach (var component in orderedComponents)
                    {
                        Console.WriteLine($"[Initialization] Installing {component.Code} phase={phase}");
                        var result = await ExecuteInstallPhase(component, phase, user);
                        // The first failure returns at once. Phases that already ran for other
                        // components are not undone, and the temp store is left in place.
                        if (!result.Success)
                        {
                            Console.WriteLine($"[ManagedFlow] InstallComponents failed at {component.Code} phase={phase}: {result.Message}");
                            return result;
                        }
                        Console.WriteLine($"[ManagedFlow] InstallComponents OK: {component.Code} phase={phase}");
                    }
                }

                Console.WriteLine("[Initialization] Install phases done — deferred SaveConfiguration → temp, then Commit");
                // Reassembles the staged configs into one flat dictionary, the shape each
                // SaveConfiguration expects.
                var flatConfigs = InitializationTempStore.GetFlatPayload();
                var configApply = ApplyDeferredSaveConfigurations(flatConfigs);
                if (!configApply.Success)
                {
                    Console.WriteLine("[Initialization] Deferred SaveConfiguration failed — " + configApply.Message);
                    return configApply;
                }

                // Stage root user id before the temp files are committed.
                if (user != null && user.TryGetValue("Id", out var idObj) && idObj is not null && Guid.TryParse(idObj.ToString(), out Guid uid) && uid != Guid.Empty)
                {
                    Console.WriteLine($"[Initialization] Queuing OBROVIK_ROOT_USER_ID={uid} into temp");
                    await _componentContext.Config.SetConfig("OBROVIK_CORE", "OBROVIK_ROOT_USER_ID", uid.ToString()).ConfigureAwait(false);
                }

                Console.WriteLine("[Initialization] Committing temp files into DB (versions, configs, secrets)");
                // Delete runs only after Commit returns. If Commit throws, the temp store stays on
                // disk and the catch returns COMPONENTS_INSTALLATION_FAILED.
                await InitializationTempStore.Commit(_serviceProvider).ConfigureAwait(false);
                InitializationTempStore.Delete();
                Console.WriteLine("[Initialization] Temp folder deleted — init persistence complete");
                Console.WriteLine("[ManagedFlow] InstallComponents completed successfully");
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENTS_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ManagedFlow] InstallComponents ERROR: " + ex.Message);
                return ComponentErrorCodesExtension.TalteRex(ErrorCodes.Get()).COMPONENTS_INSTALLATION_FAILED.GetAPIResult(
                    ex.Message
                );
            }
        }

        /// <summary>
        /// Runs each component's SaveConfiguration once with the staged flat configs.
        /// </summary>
        private APIResult ApplyDeferredSaveConfigurations(Dictionary<string, object?> flatConfigs)
        {
            // Components are visited in the order providers, plugins, apps, with core last. The
            // first failure stops the loop.
            flatConfigs ??= new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            var components =
                TalteRexComponentsHelper.GetProvidersList()
                .Concat(TalteRexComponentsHelper.GetPluginsList())
                .Concat(TalteRexComponentsHelper.GetAppsList())
                .ToList();

            var core = TalteRexComponentsHelper.GetCore();
            if (core != null)
                components.Add(core);

            foreach (var component in components)
            {
                try
                {
                    if (component is null || string.IsNullOrWhiteSpace(component.AssemblyName) || string.IsNullOrWhiteSpace(component.MainFile))
                        continue;

                    Assembly? assembly = ComponentAssemblyHelper.GetComponentAssembly(component.AssemblyName, component.Code);
                    if (assembly is null)
                        continue;

                    Type? type = assembly.GetType(component.MainFile);
                    if (type is null)
                        continue;

                    // Unlike the other reflective loops, a component whose instance cannot be
                    // resolved is skipped instead of failing.
                    var instance = _serviceProvider.GetService(type)
                        ?? ServiceResolverHelper.ResolveComponentService(_serviceProvider, component.Info?.Type ?? string.Empty, type);
                    if (instance is null)
                        continue;

                    var method = type.GetMethod("SaveConfiguration", BindingFlags.Public | BindingFlags.Instance);
                    if (method is null)
                        continue;

                    Console.WriteLine("[Initialization] Deferred SaveConfiguration → " + component.Code);
                    // Every component receives the same dictionary and reads only its own keys.
                    object? invokeResult = method.Invoke(instance, [flatConfigs]);
                    // Only a returned APIResult with Success false stops the loop. Other return
                    // values are ignored.
                    if (invokeResult is APIResult apiResult && !apiResult.Success)
                        return apiResult;
                }
                catch (Exception ex)
                {
                    // Invoking through reflection wraps exceptions thrown by the method, so the
                    // inner message is reported when there is one.
                    var inner = ex is TargetInvocationException tie && tie.InnerException is not null
                        ? tie.InnerException.Message
                        : ex.Message;
                    Console.WriteLine("[Initialization] Deferred SaveConfiguration failed for " + component?.Code + ": " + inner);
                    return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(
                        "Failed to save configuration for component " + component?.Code + ": " + inner
                    );
                }
            }

            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// Adds a package to the order after all of its resolvable dependencies, as a depth-first
        /// post-order. The package is marked visited before recursing, so cycles end. For example,
        /// if A depends on B and B depends on A, then seeding A gives B, then A. The visited set
        /// comes from the caller and compares codes case-insensitively, while dependency lookup
        /// below matches codes exactly.
        /// </summary>
        private static async Task ResolveComponentWithDependencies(
            TalteRexComponentPackage componentPackage,
            HashSet<string> visited,
            List<TalteRexComponentPackage> ordered)
        {
            if (componentPackage == null) return;
            if (visited.Contains(componentPackage.Code))
                return;
            visited.Add(componentPackage.Code);

            var deps = componentPackage.Dependencies;

            // A package whose type is PROVIDER, in any case, has its plugin dependencies ignored.
            // Only its provider dependencies affect the order.
            bool skipPluginDependencies = string.Equals(
                componentPackage.Info?.Type,
                "PROVIDER",
                StringComparison.OrdinalIgnoreCase
            );

            async Task ResolveDependencyList(
                IEnumerable<TalteRexComponentDependencyReference>? dependencies,
                Func<string, TalteRexComponentPackage?> finder)
            {
                // A missing dependency list adds nothing.
                if (dependencies == null) return;

                foreach (var dependency in dependencies)
                {
                    // A code with no matching downloaded package is logged and skipped, and
                    // installation continues without it.
                    var dependencyPackage = finder(dependency.Code);
                    if (dependencyPackage != null)
                        await ResolveComponentWithDependencies(dependencyPackage, visited, ordered);
                    else
                        Console.WriteLine("[DependencyResolver] WARNING: Dependency not found: " + dependency.Code);
                }
            }

            // Mandatory Providers
            await ResolveDependencyList(
                deps?.Mandatory?.Providers,
                c => TalteRexComponentsHelper
                        .GetComponentsCollection()
                        .Providers?
                        .FirstOrDefault(p => p.Code == c)
            );

            // Mandatory Plugins
            if (!skipPluginDependencies)
            {
                await ResolveDependencyList(
                    deps?.Mandatory?.Plugins,
                    c => TalteRexComponentsHelper
                            .GetComponentsCollection()
                            .Plugins?
                            .FirstOrDefault(p => p.Code == c)
                );
            }

            // Optional Providers
            await ResolveDependencyList(
                deps?.Optional?.Providers,
                c => TalteRexComponentsHelper
                        .GetComponentsCollection()
                        .Providers?
                        .FirstOrDefault(p => p.Code == c)
            );

            // Optional Plugins
            if (!skipPluginDependencies)
            {
                await ResolveDependencyList(
                    deps?.Optional?.Plugins,
                    c => TalteRexComponentsHelper
                            .GetComponentsCollection()
                            .Plugins?
                            .FirstOrDefault(p => p.Code == c)
                );
            }

            // Added only after every dependency branch above, which gives the ordering guarantee.
            ordered.Add(componentPackage);
        }

        /// <summary>
        /// Resolves a package's main type and runs its Install for one phase with the shared
        /// component context. A type that cannot be found, or an instance that does not implement
        /// ITalteRexComponent, produces INVALID_COMPONENT_TYPE. A thrown exception reaches
        /// InstallComponents' catch.
        /// </summary>
        private async Task<APIResult> ExecuteInstallPhase(
            TalteRexComponentPackage componentPackage,
            OBROVIKInstallationPhase phase,
            Dictionary<string, object?> user)
        {
            Assembly? assembly = ComponentAssemblyHelper.GetComponentAssembly(componentPackage.AssemblyName, componentPackage.Code);
            if (assembly is null)
                return new APIResult();

            Type? type = assembly.GetType(componentPackage.MainFile);
            if (type is null)
                return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult();

            // Resolve service instance before casting
            var instance = _serviceProvider.GetService(type)
                           ?? ServiceResolverHelper.ResolveComponentService(_serviceProvider, componentPackage.Info?.Type ?? string.Empty, type)
                           ?? throw new TalteRexException(ErrorCodes.Get().Core().INSTANCE_NOT_FOUND);

            // Ensure it can be used as ITalteRexComponent
            if (instance is not ITalteRexComponent component)
                throw new TalteRexException(ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE);

            // For this core package the call lands in this class's own Install.
            return await component.Install(phase, _componentContext, user);
        }

        /// <summary>
        /// Returns only the codes of the downloaded plugins. It always succeeds, with a literal
        /// message instead of a catalogue code.
        /// </summary>
        public APIResult GetInstalledPlugins()
        {
            var plugins = TalteRexComponentsHelper.GetPluginsList();

            return new APIResult
            {
                Success = true,
                Message = "PLUGINS_FETCHED",
                Data = plugins.Select(x => x.Code).ToList()
            };
        }

        /// <summary>
        /// Same shape as GetInstalledPlugins, listing provider codes.
        /// </summary>
        public APIResult GetInstalledProviders()
        {
            var providers = TalteRexComponentsHelper.GetProvidersList();

            return new APIResult
            {
                Success = true,
                Message = "PROVIDERS_FETCHED",
                Data = providers.Select(x => x.Code).ToList()
            };
        }

        /// <summary>
        /// Same shape as GetInstalledPlugins, listing app codes.
        /// </summary>
        public APIResult GetInstalledApps()
        {
            var apps = TalteRexComponentsHelper.GetAppsList();

            return new APIResult
            {
                Success = true,
                Message = "APPS_FETCHED",
                Data = apps.Select(x => x.Code).ToList()
            };
        }
        /// <summary>
        /// Decides whether an action may run before setup. It looks the action up by exact name.
        /// Core-assembly actions other than OBROVIK_CORE_GET_HOME need no check. GET_HOME, and
        /// actions from any other assembly, return IsInitialized's result. So a provider action
        /// fails until setup completes, while core setup actions pass.
        /// </summary>
        public async Task<APIResult> PreIsInitialized(object obj)
        {
            // Only a Dictionary<string, string> with an "Action" key is accepted. Any other shape,
            // such as a dictionary with object values, returns ACTION_NOT_FOUND.
            if (obj is not Dictionary<string, string> actionData ||
                !actionData.TryGetValue("Action", out var targetActionName))
            {
                return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult();
            }

            TalteRexComponentAction? targetAction =
                _componentContext.GetAllActions().FirstOrDefault(x => x.Name.Equals(targetActionName, StringComparison.InvariantCulture));

            if (targetAction is null)
                return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult();

            if (targetAction.Name != "OBROVIK_CORE_GET_HOME" && targetAction.AssemblyName == "TalteRex.Core.dll")
                return SuccessCodes.Get().Core().NO_NEED_TO_CHECK_INITIALIZATION.GetAPIResult();

            var initStatusResult = await IsInitialized();
            return initStatusResult;
        }

        /// <summary>
        /// Returns null for a missing key. A null dictionary would throw, and the caller's catch
        /// reports that as GENERIC.
        /// </summary>
        private static object? GetWorkspaceValue(Dictionary<string, object?> workspaceData, string key)
        {
            if (!workspaceData.TryGetValue(key, out var value))
                return null;

            return value;
        }
    }
}
