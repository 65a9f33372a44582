/*
 * Core component of the workspace: it checks and stores its own settings, creates its own
 * collections during install, and drives setup from start to finish. Setup is a chain of calls
 * gated by the setup status, which ResolveSetupStatus reads from the temporary setup store first
 * and the config store second. CreateSetupSession starts RunInstallation in the background, which
 * needs an empty status and downloads packages while streaming progress to a session.
 * ConfigureComponents then captures the settings form into the temporary store. Initialize
 * installs every component phase by phase in dependency order, replays the captured settings,
 * commits the temporary store and marks the instance initialized. Other members answer
 * entitlement, instance, home-screen and theme requests, and run startup work: plan bundle sync,
 * standalone package reconciliation and pending update scripts.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using System.Net.Http;
using TalteRex.Core.Protocols;
using TalteRex.Core.Stores;
using TalteRex.Core.Constants;
using TalteRex.Core.Models;
using TalteRex.Core.Helpers;
using TalteRex.Abstractions.Providers.LayeredCache;
using TalteRex.Core.Enums;
using System.Text.Json.Nodes;
using TalteRex.Core.Internal;
using TalteRex.Core.Interfaces;
using System.Text.RegularExpressions;
using System.Linq;
using TalteRex.Core.Installation;
using TalteRex.Core.Initialization;

namespace TalteRex.Core
{
    /// <summary>
    /// Requests and startup jobs share the injected dependencies below. Many methods reach other
    /// components by reflection: they load the package's assembly, get its main type, then resolve
    /// an instance from the container or the component service resolver.
    /// </summary>
    public class TalteRexCore : TalteRexCoreBase
    {
        /// <summary>
        /// Used for reflection-based component lookups, for the stores that take a provider
        /// (actors, installed versions, temporary store commit) and for the workspace context. No
        /// shown code assigns it after construction.
        /// </summary>
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// Supplies the current request's user claims and Origin header. Most readers guard it with
        /// null-conditional access because no HTTP context exists during background work.
        /// </summary>
        private readonly IHttpContextAccessor _contextAccessor;
        /// <summary>
        /// Core's own component context. It serves config reads and writes under core's code,
        /// action dispatch to providers, cache, storage and environment flags.
        /// </summary>
        private readonly IComponentContext _componentContext;
        /// <summary>
        /// Entitlement service behind the instance and organization entitlement reads, the plan-app
        /// lock on home and the branding and OAuth tiers.
        /// </summary>
        private readonly IHWSEntitlements _obrovikEntitlements;
        /// <summary>
        /// Progress channel for setup sessions. Every session created in CreateSetupSession is
        /// ended with CompleteSession on each exit path of RunInstallation, or inside
        /// DownloadComponents when a download fails.
        /// </summary>
        private readonly TalteRex.Core.Protocols.SseEventChannel _eventChannel;

        /// <summary>
        /// PerformPreInitializeCheck reports this value as the setup status when the database probe
        /// fails, so the client can tell an unreachable store from a fresh instance whose status is
        /// simply empty.
        /// </summary>
        public const string StatusUnavailable = "DATABASE_UNREACHABLE";

        public override bool IsRequired => true;

        /// <summary>
        /// Code under which core keeps its own settings: status, root user id, hub channel, theme
        /// defaults and bundle state. Some methods write the same literal directly, so the two
        /// spellings must stay identical.
        /// </summary>
        public override string GetCode() => "OBROVIK_CORE";

        /// <summary>
        /// Loading only sets the status result. All real work happens in the request and startup
        /// methods.
        /// </summary>
        public override void Load() => Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();

        public override async Task<APIResult> TestConfiguration(Dictionary<string, object> configs)
        {
            try
            {
                // A null dictionary is treated as empty, so the lookups below cannot throw.
                configs ??= [];

                // Hub channel lives in core's own config, not in any provider's parameters.
                string hubChannel = configs.GetValueOrDefault("OBROVIK_HUB_CHANNEL")?.ToString() ?? "";
                // Only the hub channel is checked. A blank or absent value passes, and any other
                // value must be exactly dev, stable or beta with that case, so Stable is rejected.
                if (!string.IsNullOrWhiteSpace(hubChannel) &&
                    hubChannel != "dev" && hubChannel != "stable" && hubChannel != "beta")
                {
                    return ErrorCodes.Get().Core().INVALID_HUB_CHANNEL_SELECTED.GetAPIResult();
                }

                return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Unexpected errors become INVALID_CONFIGURATION, with detail filtered through
                // ErrorDisclosure.
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(ErrorDisclosure.DetailFor(ex));
            }
        }

        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            try
            {
                configs ??= [];

                // Hub channel is persisted under core's own component code so the
                // registry downloads can resolve it.
                string hubChannelKey = "OBROVIK_HUB_CHANNEL";
                string hubChannel = configs.GetValueOrDefault(hubChannelKey)?.ToString() ?? "";
                // Blank values are skipped rather than written, so saving an empty field never
                // clears a stored hub channel.
                if (!string.IsNullOrWhiteSpace(hubChannel))
                {
                    // The async config write is waited on synchronously because this override
                    // returns APIResult and not a Task. ApplyDeferredSaveConfigurations calls it
                    // the same way, through reflection.
                    _componentContext.Config.SetConfig(GetCode(), hubChannelKey, hubChannel)
                        .ConfigureAwait(false).GetAwaiter().GetResult();
                }

                // The theme defaults follow the same skip-if-blank rule. These are the two keys
                // GetThemeDefaults reads, and it falls back to system and indigo when they are
                // unset.
                foreach (string themeKey in new[] { ThemeDefaultModeKey, ThemeDefaultPaletteKey })
                {
                    string themeValue = configs.GetValueOrDefault(themeKey)?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(themeValue))
                    {
                        _componentContext.Config.SetConfig(GetCode(), themeKey, themeValue)
                            .ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
                return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(ErrorDisclosure.DetailFor(ex));
            }
        }

        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
        {
            try
            {
                // Schema phase: each definition file shipped with the installation becomes a
                // collection through the database provider's action, in the order
                // CorePersistenceCollections lists them. The first failing result is returned
                // unchanged and later files are not attempted.
                if (phase == OBROVIKInstallationPhase.Schema)
                {
                    foreach (string definitionFile in CorePersistenceCollections.DefinitionFiles)
                    {
                        // The action runs through the context passed to this Install call, while
                        // the definition file is read through the injected context's storage.
                        APIResult schemaResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                                Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(definitionFile) }
                            });
                        if (!schemaResult.Success) return schemaResult;
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.Data)
                {
                    // The Data phase walks the same files again and asks the provider to record
                    // each collection's information, so it relies on Schema having created every
                    // collection first. InstallComponents guarantees that by running Schema for
                    // all components before Data.
                    foreach (string definitionFile in CorePersistenceCollections.DefinitionFiles)
                    {
                        APIResult dataResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                                Data = new InsertCollectionInformationModel { CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(definitionFile) }
                            });
                        if (!dataResult.Success) return dataResult;
                    }
                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }

                // Pre, Post and any other phase have no work for core and report success.
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public TalteRexCore(IServiceProvider serviceProvider, IComponentContext componentContext, IHWSEntitlements obrovikEntitlements, TalteRex.Core.Protocols.SseEventChannel installationEventChannel, IHttpContextAccessor contextAccessor)
        {
            _serviceProvider = serviceProvider;
            _eventChannel = installationEventChannel;
            // Only the component context and entitlements are checked here. The other dependencies
            // are stored exactly as given.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in Core.");
            _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIK Entitlements must be provided via factory in Core.");
            _contextAccessor = contextAccessor;
        }

        public APIResult PerformPreInitializeCheck()
        {
            // The status comes from the temporary store while setup runs and from config
            // otherwise. Example: a fresh instance with a readable database reports an empty
            // status, while an unreachable one reports DATABASE_UNREACHABLE.
            string setupState = ResolveSetupStatus(out bool statusKnown);
            WorkspaceEnvironmentInfo info = new WorkspaceEnvironmentInfo
            {
                IsManaged = _componentContext.Environment.IsManaged,
                IsStandalone = StandaloneMode.IsActive,
                Status = statusKnown ? setupState : StatusUnavailable
            };
            return SuccessCodes.Get().Core().PRE_INITIALIZATION_SUCCESSFUL.GetAPIResult(info);
        }

        /// <summary>
        /// Overload for callers that only compare the value and do not need to know whether the
        /// read could be trusted.
        /// </summary>
        private string ResolveSetupStatus() => ResolveSetupStatus(out _);

        // statusKnown separates a failed read from an instance that simply has no row yet
        // (the first-ever install); both arrive as a null config value.
        private string ResolveSetupStatus(out bool statusKnown)
        {
            // Starts as known. The temporary-store branch returns before the probe runs, so a
            // status taken from there is always reported as known.
            statusKnown = true;
            // During setup the temporary store holds the newest status, such as
            // CONFIGURE_COMPONENTS or INSTALL_COMPONENTS, before anything reaches the database, so
            // it takes precedence. An empty temporary status falls through to the config store.
            if (TalteRex.Core.Initialization.InitializationTempStore.IsActive())
            {
                string tempStatus = TalteRex.Core.Initialization.InitializationTempStore.GetStatus("OBROVIK_STATUS");
                if (!string.IsNullOrWhiteSpace(tempStatus))
                {
                    return tempStatus;
                }
            }

            // Probe instead of trusting a GetConfig miss: on a fresh install "no value" and "the
            // database is unreachable" both come back as an absent value, and only one of them may
            // ever run the install path.
            statusKnown = AreCoreConfigsReadable();

            // The config value is read even when the probe failed. A missing or non-string value
            // becomes an empty string, which is why callers must check statusKnown before treating
            // empty as fresh.
            return (((Task<object>)_componentContext.Config.GetConfig(this.GetCode(), "OBROVIK_STATUS")).ConfigureAwait(false).GetAwaiter().GetResult()) as string ?? "";
        }

        private bool AreCoreConfigsReadable()
        {
            // The store is optional in the container. When it is not registered the method reports
            // readable, so callers treat a missing status as a fresh instance.
            ComponentConfigStore configStore = _serviceProvider.GetService<ComponentConfigStore>();
            if (configStore == null)
                return true; // No reachable store at all in this host — behave as before.

            // Blocks on the async probe because ResolveSetupStatus and PerformPreInitializeCheck
            // are synchronous.
            return configStore.EnsureConfigsReadable(this.GetCode()).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public async Task<APIResult> IsInitialized()
        {
            try
            {
                // An unreadable store is reported as an error and not as not-initialized, so
                // callers that act on a plain not-initialized answer do not take an outage for a
                // fresh instance.
                if (!AreCoreConfigsReadable())
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                        "The workspace database could not be read, so the initialization status is unknown.");
                }

                // Two conditions must both hold: a recorded root user id, and a status equal to
                // INITIALIZED. Example: a status of INSTALL_COMPONENTS with a root id present
                // still yields OBROVIK_NOT_INITIALIZED. A non-string stored id makes this cast throw,
                // which ends in the generic error branch.
                string userId = (string)await _componentContext.Config.GetConfig(this.GetCode(), "OBROVIK_ROOT_USER_ID").ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(userId))
                {
                    return ErrorCodes.Get().Core().OBROVIK_NOT_INITIALIZED.GetAPIResult("");
                }

                string status = await _componentContext.Config.GetConfig(this.GetCode(), "OBROVIK_STATUS").ConfigureAwait(false) as string;
                // The comparison is exact and case-sensitive against the enum name.
                bool isInitialized = status == OBROVIKStatus.INITIALIZED.ToString();

                return isInitialized
                    ? SuccessCodes.Get().Core().OBROVIK_IS_INITIALIZED.GetAPIResult()
                    : ErrorCodes.Get().Core().OBROVIK_NOT_INITIALIZED.GetAPIResult("");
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
                // The list comes from the entitlement service unchanged. Its own workspace
                // exceptions keep their codes in the first catch.
                List<OBROVIKEntitlementItem> items = await _obrovikEntitlements.GetInstanceEntitlements();

                return SuccessCodes.Get().Core().ENTITLEMENTS_LOADED.GetAPIResult(items);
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

        public Task<APIResult> EnsureUserActor(object obj, ActionCallerContext actionCallerContext)
        {
            // The work is synchronous and is wrapped in a completed task. On success the data is
            // the user id itself.
            return Task.FromResult(RunUserActorAction(obj, actionCallerContext, (services, userId) =>
            {
                if (!ActorsStore.EnsureUserActor(services, userId))
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("The user actor could not be created");
                return new APIResult { Success = true, Data = userId };
            }));
        }

        public Task<APIResult> RemoveUserActor(object obj, ActionCallerContext actionCallerContext)
        {
            // The store method is passed straight in and must return its own APIResult for the
            // given user id.
            return Task.FromResult(RunUserActorAction(obj, actionCallerContext, ActorsStore.RemoveUserActor));
        }

        private APIResult RunUserActorAction(object obj, ActionCallerContext actionCallerContext, Func<IServiceProvider, Guid, APIResult> run)
        {
            try
            {
                // Only other components may call these two actions. A missing caller context, or a
                // call that originates from a user, is refused before the payload is read.
                if (actionCallerContext == null || actionCallerContext.Type != CallerType.Component)
                    return ErrorCodes.Get().Core().COMPONENT_ACTION_NOT_ALLOWED.GetAPIResult();

                // A payload without a user id, or with Guid.Empty, is rejected before the actors
                // store is touched.
                Guid userId = obj.DeserializeSingleValue<UserActorModel>()?.UserId ?? Guid.Empty;
                if (userId == Guid.Empty)
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("UserId is required");

                return run(_serviceProvider, userId);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> GetOrganizationEntitlements(object obj)
        {
            try
            {
                Guid? organizationId = obj.DeserializeSingleValue<GetOrganizationEntitlementsModel>()?.OrganizationId;
                // Naming a specific organization requires the caller to hold the instance-level
                // permission for this action. Omitting the id, or sending Guid.Empty, skips that
                // check and passes null to the entitlement service instead.
                if (organizationId.HasValue && organizationId.Value != Guid.Empty &&
                    !await InstanceAccess.HasAsync(_componentContext, CallerUserId(), "OBROVIK_CORE_GET_ORGANIZATION_ENTITLEMENTS", "OBROVIK_CORE"))
                    return ErrorCodes.Get().Authorization().UNAUTHORIZED_ACCESS.GetAPIResult();

                List<OBROVIKEntitlementItem> items = await _obrovikEntitlements.GetOrganizationEntitlements(
                    organizationId.HasValue && organizationId.Value != Guid.Empty ? organizationId.Value : (Guid?)null);

                return SuccessCodes.Get().Core().ENTITLEMENTS_LOADED.GetAPIResult(items);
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

        public async Task<APIResult> GetOrganizationPlans()
        {
            try
            {
                // The plans are returned under the same ENTITLEMENTS_LOADED code as the
                // entitlement reads.
                return SuccessCodes.Get().Core().ENTITLEMENTS_LOADED.GetAPIResult(await _obrovikEntitlements.GetOrganizationPlans());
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

        public async Task<APIResult> GetInstanceInformation()
        {
            try
            {
                // Only an initialized instance reports information. A not-initialized or
                // unreadable result is returned as the response itself.
                APIResult initializedResult = await IsInitialized();
                if (!initializedResult.Success)
                {
                    return initializedResult;
                }

                Dictionary<string, object> workspaceData = await _obrovikEntitlements.GetInstanceWorkspaceData();
                List<OBROVIKEntitlementItem> entitlements = await _obrovikEntitlements.GetInstanceEntitlements();

                // Plan fields come from the workspace data and are null when absent. The
                // entitlement list is fetched separately from the same service.
                Dictionary<string, object> instanceInformation = new()
                {
                    { "PlanId", GetWorkspaceValue(workspaceData, "PlanId") },
                    { "PlanName", GetWorkspaceValue(workspaceData, "PlanName") },
                    { "PlanCode", GetWorkspaceValue(workspaceData, "PlanCode") },
                    { "Entitlements", entitlements },
                };

                Dictionary<string, object> providersInformation = [];
                List<TalteRexComponentPackage> providers = TalteRexComponentsHelper.GetProvidersList();
                // Each provider is loaded by reflection and asked for its own details through a
                // public parameterless instance method named GetInformation. A provider without an
                // assembly name or main file, or whose assembly, type or method cannot be found,
                // is left out with no entry.
                foreach (TalteRexComponentPackage provider in providers)
                {
                    try
                    {
                        if (provider == null || string.IsNullOrWhiteSpace(provider.AssemblyName) || string.IsNullOrWhiteSpace(provider.MainFile))
                        {
                            continue;
                        }

                        System.Reflection.Assembly assembly = ComponentAssemblyHelper.GetComponentAssembly(provider.AssemblyName, provider.Code);
                        if (assembly == null)
                        {
                            continue;
                        }

                        Type type = assembly.GetType(provider.MainFile);
                        if (type == null)
                        {
                            continue;
                        }

                        // The container is tried first, then the type-aware resolver. If neither
                        // yields an instance, the exception thrown here is caught below and
                        // recorded against this provider.
                        object component = _serviceProvider.GetService(type);
                        if (component == null)
                            component = ServiceResolverHelper.ResolveComponentService(_serviceProvider, provider?.Info?.Type ?? string.Empty, type)
                                ?? throw new TalteRexException(ErrorCodes.Get().Core().INSTANCE_NOT_FOUND);

                        var method = type.GetMethod("GetInformation", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, Type.EmptyTypes);
                        if (method == null)
                        {
                            continue;
                        }

                        // GetInformation may be synchronous or return a Task of the dictionary.
                        // Any other return type ends up null and the provider is omitted, as is
                        // one that returns an empty dictionary.
                        dynamic value = method.Invoke(component, null);

                        var infoResult = value is Task<Dictionary<string, object>> task
                            ? await task
                            : value as Dictionary<string, object>;

                        if (infoResult?.Count > 0)
                        {
                            providersInformation[provider.Code] = infoResult;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing provider contributes a Failed entry with filtered detail
                        // instead of failing the whole response.
                        providersInformation[provider.Code] = new { Status = "Failed", Error = ErrorDisclosure.DetailFor(ex) };
                    }
                }

                // The outer key InstanceInfromation is sent exactly as spelled here.
                Dictionary<string, object> information = new()
                {
                    { "InstanceInfromation", instanceInformation },
                    { "ProvidersInformation", providersInformation },
                    { "IsManaged", _componentContext.Environment.IsManaged },
                    { "IsStandalone", StandaloneMode.IsActive },
                    { "AllowedRedirectOrigins", (Environment.GetEnvironmentVariable("OBROVIK_CORS_ALLOWED_ORIGINS") ?? "")
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) }
                };

                return SuccessCodes.Get().Core().INSTANCE_INFORMATION_LOADED.GetAPIResult(information);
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

        public async Task<APIResult> GetHome()
        {
            try
            {
                // Used only for the Origin header in the generated URLs. Without a request context
                // the origin is empty.
                var httpContext = _contextAccessor?.HttpContext;
                var allComponents = TalteRexComponentsHelper.GetComponentsCollection();
                var componentList = new List<object>();

                // The caller's allowed actions are fetched once as a map from component code to
                // action names. A failed call or an unexpected data type leaves the map empty, so
                // no component except core is allowed.
                var allowedActionsResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Authorization().GetAllowedActions,
                    Data = new { },
                });
                var allowedActions = allowedActionsResult?.Success == true
                    ? allowedActionsResult.Data as Dictionary<string, List<string>> ?? []
                    : [];

                // Null when the caller has no organization claim or the plan lists no apps. In
                // that case no app is ever marked locked.
                var planApps = await OpenOrganizationPlanAppsAsync();

                // Adds one entry per component to componentList in list order. The apps flag is
                // set only for the application list, which alone can be locked.
                async Task AddComponents(List<TalteRexComponentPackage> list, bool apps = false)
                {
                    foreach (var component in list)
                    {
                        // These two plugins appear only when the instance holds a tier other than
                        // NONE for their entitlement. GetTier maps missing or unknown values to
                        // NONE, so an absent entitlement hides them.
                        if (component.Code == "OBROVIK_PLUGIN_BRANDING_BRAND_WIZARD")
                        {
                            string brandingTier = await GetTier("OBROVIK_BRANDING_TIER");
                            if (string.IsNullOrWhiteSpace(brandingTier) || brandingTier == "NONE") continue;
                        }
                        if (component.Code == "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK")
                        {
                            string oauth2Tier = await GetTier("OBROVIK_OAUTH2_TIER");
                            if (string.IsNullOrWhiteSpace(oauth2Tier) || oauth2Tier == "NONE") continue;
                        }
                        // Components without Info or a code are skipped. This check runs after the
                        // tier checks, which compare only the code.
                        if (component.Info == null || string.IsNullOrWhiteSpace(component.Code)) continue;

                        // Extension data is rewritten in place on the shared package object before
                        // it is serialized to the client.
                        NormalizeExtensionData(component.Frontend);

                        // The wildcard key allows every component; otherwise the component's own
                        // code must be a key. Locking example: an app the caller may not open, not
                        // instance-only, and absent from the plan's codes is sent as Locked. The
                        // same app with no plan set is just not allowed and not locked.
                        bool allowed = allowedActions.ContainsKey("*") ||
                                       allowedActions.ContainsKey(component.Code);

                        // Shown on home only when the component's HOME criteria are met too.
                        bool showOnHome = allowed && MeetsHomeCriteria(component.Frontend, allowedActions);

                        // Apps outside the organization's plan are listed as locked.
                        bool locked = apps && !allowed && !component.Info.InstanceOnly &&
                                      planApps != null && !planApps.Contains(component.Code);

                        string remoteUrl = "";
                        // A package without a version gets 0.0.1 in the generated URL.
                        string version = component?.Version ?? "0.0.1";

                        // An explicit override URL wins. Otherwise the URL is built from the
                        // request origin and the package folder layout.
                        if (!string.IsNullOrWhiteSpace(component?.Frontend?.RemoteUrlOverride))
                        {
                            remoteUrl = component?.Frontend?.RemoteUrlOverride ?? "";
                        }
                        else
                        {
                            string componentCode = component?.Code ?? "";
                            // The type is lowercased and pluralized. Example: type APP, code X,
                            // version 1.2.0 gives
                            // {origin}/components/apps/X/1.2.0/dist/remoteEntry.js.
                            string componentType = component?.Info?.Type?.ToLower() + "s";

                            // Without an Origin header the origin part is empty, so the URL
                            // becomes a root-relative path.
                            string origin = httpContext?.Request?.Headers["Origin"].ToString() ?? "";

                            remoteUrl = $"{origin}/components/{componentType}/{componentCode}/{version}/dist/remoteEntry.js";
                        }

                        componentList.Add(new
                        {
                            Info = component?.Info,
                            Code = component?.Code,
                            Frontend = component?.Frontend,
                            SupportedLocales = component?.SupportedLocales,
                            Allowed = allowed,
                            ShowOnHome = showOnHome,
                            Locked = locked,
                            RemoteUrl = remoteUrl
                        });
                    }
                }

                // Apps come first, then plugins, then providers, and core is appended after them,
                // so the client receives entries in that order.
                await AddComponents(allComponents.Apps ?? [], true);
                await AddComponents(allComponents.Plugins ?? []);
                await AddComponents(allComponents.Providers ?? []);

                // Core frontend entry
                TalteRexComponentPackage coreComponent = allComponents?.Core ?? new TalteRexComponentPackage();
                // Core is always listed as allowed and shown on home, with a fixed core path
                // segment in its URL. A missing core package becomes an empty package with a blank
                // code, so it is still listed.
                if (coreComponent != null)
                {
                    var coreOrigin = httpContext?.Request?.Headers["Origin"].ToString() ?? "";
                    var coreCode = coreComponent.Code ?? "";
                    var coreVersion = coreComponent.Version ?? "0.0.1";
                    var coreRemoteUrl = $"{coreOrigin}/components/core/{coreCode}/{coreVersion}/dist/remoteEntry.js";

                    componentList.Add(new
                    {
                        Info = coreComponent?.Info,
                        Frontend = coreComponent?.Frontend,
                        Code = coreComponent?.Code,
                        Allowed = true,
                        ShowOnHome = true,
                        RemoteUrl = coreRemoteUrl,
                        SupportedLocales = coreComponent?.SupportedLocales
                    });
                }

                return SuccessCodes.Get().Core().HOME_LOADED.GetAPIResult(componentList);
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

        // The tenant's open-plan app codes, or null when no organization entitlements resolve.
        private async Task<HashSet<string>> OpenOrganizationPlanAppsAsync()
        {
            // A missing, malformed or empty organization claim means no plan filtering.
            string organizationId = _contextAccessor?.HttpContext?.User?.FindFirst(JWTClaimTypes.OrganizationId.ToString())?.Value;
            if (!Guid.TryParse(organizationId, out Guid parsedId) || parsedId == Guid.Empty) return null;

            var entitlement = await _obrovikEntitlements.GetEntitlementByCode("OBROVIK_ALLOWED_COMPONENTS", parsedId);
            // The entitlement value is a comma list matched ignoring case. Example: " App_A, app_b
            // " gives {App_A, app_b}, so APP_A is found.
            var codes = (entitlement?.Value?.ToString() ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var set = new HashSet<string>(codes, StringComparer.OrdinalIgnoreCase);
            // An empty list returns null rather than an empty set; an empty set would lock every
            // app that is not allowed.
            return set.Count == 0 ? null : set;
        }

        // Every HOME criterion must be an action requirement the user is allowed to run;
        // any other kind of criterion hides the component from home.
        private static bool MeetsHomeCriteria(TalteRexComponentFrontend frontend, Dictionary<string, List<string>> allowedActions)
        {
            // Criteria are gathered from every extension whose target is HOME, ignoring case.
            // Extensions without a criteria list add nothing.
            IEnumerable<TalteRexComponentFrontendExtensionCriterion> criteria = (frontend?.Extensions ?? [])
                .Where(e => string.Equals(e?.target, "HOME", StringComparison.OrdinalIgnoreCase) && e?.criteria != null)
                .SelectMany(e => e.criteria);

            // All over an empty sequence is true, so a component with no HOME criteria is shown
            // whenever it is allowed. Each criterion needs the key ACTION and a value found, with
            // exact case, among any component's allowed action names, unless the wildcard key is
            // present.
            return criteria.All(criterion =>
                criterion?.Key?.ToUpperInvariant() == "ACTION" &&
                (allowedActions.ContainsKey("*") ||
                 allowedActions.Values.Any(names => names?.Contains(criterion.Value, StringComparer.Ordinal) == true)));
        }

        // Extension data deserialized by Newtonsoft.Json is re-parsed into a
        // System.Text.Json element so the client receives plain JSON.
        private static void NormalizeExtensionData(TalteRexComponentFrontend frontend)
        {
            if (frontend?.Extensions == null)
            {
                return;
            }

            foreach (var extension in frontend.Extensions)
            {
                object data = extension?.data;
                // Only values whose runtime type lives in the Newtonsoft.Json.Linq namespace are
                // converted. System.Text.Json elements, nulls and plain objects are left as they
                // are.
                if (extension == null || data == null || data is System.Text.Json.JsonElement || data.GetType().Namespace != "Newtonsoft.Json.Linq")
                {
                    continue;
                }

                // The Newtonsoft token's ToString yields its JSON text, which System.Text.Json
                // then parses.
                System.Text.Json.JsonDocument parsed = System.Text.Json.JsonDocument.Parse(data.ToString() ?? "null");
                try
                {
                    // Clone is required because the root element becomes unusable once the
                    // document is disposed below.
                    extension.data = parsed.RootElement.Clone();
                }
                finally
                {
                    parsed.Dispose();
                }
            }
        }

        private async Task<string> GetTier(string entitlementCode)
        {
            // Without an entitlement service every tier reads as NONE.
            if (_obrovikEntitlements == null)
                return "NONE";

            var entitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode(entitlementCode);

            // The value is trimmed and upper-cased before matching. Example: " premium " becomes
            // PREMIUM, while gold or a missing entitlement yields NONE.
            string tier = entitlement?.Value?.ToString()?.Trim().ToUpperInvariant();

            return tier switch
            {
                "BASIC" => "BASIC",
                "ADVANCED" => "ADVANCED",
                "PREMIUM" => "PREMIUM",
                "ENTERPRISE" => "ENTERPRISE",
                _ => "NONE"
            };
        }

        public async Task<APIResult> GetCompleteComponentsList(object obj)
        {
            try
            {
                InstallModel requestData = obj.DeserializeSingleValue<InstallModel>();

                // These sets decide IsRequired below: the provider set depends on whether the
                // instance is managed, while the application set is fixed.
                HashSet<string> requiredProviders = ComponentsCode.GetRequiredProviders(_componentContext.Environment.IsManaged);
                HashSet<string> requiredApplications = ComponentsCode.RequiredApplications;

                // Standalone instances never contact the registry.
                if (StandaloneMode.IsActive)
                {
                    // Standalone instances list the packages already on disk, in the same shape
                    // the registry returns.
                    return new APIResult { Success = true, Data = BuildOnDiskComponentsResult() };
                }

                // The channel is the environment override or stable. The hub channel saved in
                // config is not read here, unlike in DownloadComponents.
                string channel = _componentContext.Environment.ChannelOverride ?? "stable";
                // A new HttpClient is created per call, with the default timeout, and disposed
                // when the method returns.
                using var http = new HttpClient();
                string url = Installation.RegistryEndpoint.BaseUrl(_componentContext.Environment.ApiBaseUrl)
                    + "/api/v1/packages?includeManifest=1&channel=" + channel;
                var response = await http.GetAsync(url);
                var rawJson = await response.Content.ReadAsStringAsync();
                // A non-success HTTP status returns a bare failure with no message or data.
                if (!response.IsSuccessStatusCode)
                {
                    return new APIResult { Success = false };
                }

                // The registry answers with an APIResult envelope. Deserialized with
                // System.Text.Json, its Data is a JsonElement whose ToString gives the raw package
                // array, which is then parsed a second time into package models.
                var envelope = System.Text.Json.JsonSerializer.Deserialize<APIResult>(rawJson);
                if (envelope == null || !envelope.Success || envelope.Data == null)
                {
                    return new APIResult { Success = false };
                }

                var packagesJson = envelope.Data.ToString() ?? "[]";
                var registry = System.Text.Json.JsonSerializer.Deserialize<List<RegistryPackageModel>>(packagesJson)
                               ?? [];

                var result = new ComponentsResult();
                foreach (var item in registry)
                {
                    // Packages without a latest manifest cannot be described and are skipped.
                    if (item.LatestManifest == null) continue;

                    var manifest = item.LatestManifest;
                    var componentInfo = new ComponentInfo
                    {
                        Name = manifest.Name,
                        Code = manifest.Code,
                        Version = manifest.Version,
                        Dependencies = manifest.Dependencies ?? new TalteRexComponentDependencies(),
                        Parameters = manifest.Parameters ?? []
                    };

                    // The type is compared upper-cased, and any type other than application,
                    // plugin or provider is dropped. Only applications and providers get
                    // IsRequired from the required sets, and only plugins carry their provider
                    // code.
                    switch (item.Type?.ToUpperInvariant())
                    {
                        case "APPLICATION":
                            componentInfo.IsRequired = requiredApplications.Contains(componentInfo.Code);
                            result.Applications.Add(componentInfo);
                            break;
                        case "PLUGIN":
                            componentInfo.Provider = manifest.Provider ?? string.Empty;
                            result.Plugins.Add(componentInfo);
                            break;
                        case "PROVIDER":
                            componentInfo.IsRequired = requiredProviders.Contains(componentInfo.Code);
                            result.Providers.Add(componentInfo);
                            break;
                    }
                }

                // On managed instances the instance entitlements then adjust the required flags. A
                // null list is passed when the service is absent.
                if (_componentContext.Environment.IsManaged)
                {
                    IEnumerable<OBROVIKEntitlementItem> instanceEntitlements = null;
                    if (_obrovikEntitlements != null)
                    {
                        List<OBROVIKEntitlementItem> items = await _obrovikEntitlements.GetInstanceEntitlements();
                        instanceEntitlements = items;
                    }
                    ManagedEntitlementComponentsHelper.ApplyRequiredFlags(result, instanceEntitlements);
                }

                return new APIResult { Success = true, Data = result};
            }
            catch (Exception ex)
            {
                // Failures return the exception message as data rather than through an error code.
                return new APIResult { Success = false, Data = ex.Message};
            }
        }

        public APIResult GetDownloadedComponents()
        {
            // Flattens the loaded packages into one list ordered core, providers, plugins, apps,
            // skipping groups that are null.
            TalteRexComponentCollection components = TalteRexComponentsHelper.GetComponentsCollection();
            List<TalteRexComponentPackage> downloaded = [];
            if (components.Core != null) downloaded.Add(components.Core);
            if (components.Providers != null) downloaded.AddRange(components.Providers);
            if (components.Plugins != null) downloaded.AddRange(components.Plugins);
            if (components.Apps != null) downloaded.AddRange(components.Apps);
            return SuccessCodes.Get().Core().COMPONENTS_INFO_LOADED.GetAPIResult(downloaded);
        }

        /// <summary>
        /// Instance-wide theme defaults, stored under core's own code by SaveConfiguration and read
        /// by GetThemeDefaults.
        /// </summary>
        private const string ThemeDefaultModeKey = "OBROVIK_THEME_DEFAULT_MODE";
        private const string ThemeDefaultPaletteKey = "OBROVIK_THEME_DEFAULT_PALETTE";
        /// <summary>
        /// Name of the theme block inside the JSON object held in a user's profile ThemeData field.
        /// </summary>
        private const string UserThemeKey = "ObrovikTheme";

        /// <summary>
        /// Accepted modes. SetUserTheme compares after lowercasing; ReadUserTheme compares the
        /// stored text exactly.
        /// </summary>
        private static readonly string[] ThemeModes = ["light", "dark", "system"];
        /// <summary>
        /// Palette ids are 1 to 40 lowercase letters, digits or hyphens. Example: ocean-blue
        /// passes, while "ocean blue" fails even after lowercasing because of the space.
        /// </summary>
        private static readonly Regex PaletteIdPattern = new(@"^[a-z0-9-]{1,40}$");

        public async Task<APIResult> GetThemeDefaults()
        {
            // A non-string stored value is converted with ToString. A blank or missing value falls
            // back to system for the mode and indigo for the palette.
            string mode = (await _componentContext.Config.GetConfig(GetCode(), ThemeDefaultModeKey).ConfigureAwait(false))?.ToString() ?? "";
            string palette = (await _componentContext.Config.GetConfig(GetCode(), ThemeDefaultPaletteKey).ConfigureAwait(false))?.ToString() ?? "";
            return SuccessCodes.Get().Core().CORE_INFO_LOADED.GetAPIResult(new Dictionary<string, object>
            {
                { "Mode", string.IsNullOrWhiteSpace(mode) ? "system" : mode },
                { "Palette", string.IsNullOrWhiteSpace(palette) ? "indigo" : palette }
            });
        }

        /// <summary>
        /// The N format writes the id as 32 hex digits without hyphens, giving one cache entry per
        /// user that Get, Set and failure cleanup all share.
        /// </summary>
        private static string UserThemeCacheKey(Guid userId) => $"user-theme:{userId:N}";

        // The preference's request scope is its own profile row: a signed-in user reads and writes
        // nothing but their own theme, whatever else the profile carries.
        private Guid SignedInUserId()
        {
            // Only a claim whose type is exactly Sub counts, compared with case. A missing or
            // non-Guid value gives Guid.Empty, which callers treat as signed out.
            string userId = _contextAccessor?.HttpContext?.User?.Claims
                ?.FirstOrDefault(c => c.Type == "Sub")?.Value;
            return Guid.TryParse(userId, out Guid id) ? id : Guid.Empty;
        }

        public async Task<APIResult> GetUserTheme()
        {
            try
            {
                Guid userId = SignedInUserId();
                // Signed-out callers get an empty theme with success instead of an error.
                if (userId == Guid.Empty)
                    return SuccessCodes.Get().Core().CORE_INFO_LOADED.GetAPIResult(new UserThemeModel());

                // Cached per user; the profile is read only on a cache miss.
                UserThemeModel theme = await _componentContext.Cache.GetOrCreateAsync(
                    UserThemeCacheKey(userId),
                    async () => ReadUserTheme(await ReadProfileThemeData().ConfigureAwait(false)),
                    CacheProfile.Standard).ConfigureAwait(false);
                // A null value from the cache is replaced by an empty model.
                return SuccessCodes.Get().Core().CORE_INFO_LOADED.GetAPIResult(theme ?? new UserThemeModel());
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

        public async Task<APIResult> SetUserTheme(object obj)
        {
            try
            {
                Guid userId = SignedInUserId();
                if (userId == Guid.Empty)
                    return ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult();

                // An unreadable or empty payload becomes an empty model, which clears the theme
                // below.
                UserThemeModel theme = obj.DeserializeSingleValue<UserThemeModel>() ?? new UserThemeModel();
                // Both fields are trimmed and lowercased, and blank becomes null, meaning not set.
                // Example: Mode " Dark " becomes dark and passes, while sepia fails.
                string mode = string.IsNullOrWhiteSpace(theme.Mode) ? null : theme.Mode.Trim().ToLowerInvariant();
                string palette = string.IsNullOrWhiteSpace(theme.Palette) ? null : theme.Palette.Trim().ToLowerInvariant();
                if (mode != null && !((IList<string>)ThemeModes).Contains(mode))
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Mode must be light, dark or system");
                if (palette != null && !PaletteIdPattern.IsMatch(palette))
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Invalid palette id");

                // Read-modify-write: the profile's theme data may carry other preferences.
                string themeDataJson = await ReadProfileThemeData().ConfigureAwait(false);
                // Unreadable existing data becomes an empty object, so a corrupt ThemeData is
                // overwritten with just the theme block instead of failing the save.
                JsonObject themeData = ParseThemeData(themeDataJson);
                // When both fields are null the theme block is removed. Otherwise the block is
                // written with both fields and the unset one as JSON null. Example: mode dark with
                // no palette stores {"Mode":"dark","Palette":null}.
                if (mode == null && palette == null)
                    themeData.Remove(UserThemeKey);
                else
                    themeData[UserThemeKey] = new JsonObject { ["Mode"] = mode, ["Palette"] = palette };

                // Upserts just the caller's profile.
                APIResult saved = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Authentication().UpsertCurrentUserProfile,
                    Data = new UpsertCurrentUserProfileModel
                    {
                        Data = new Dictionary<string, object> { { "ThemeData", themeData.ToJsonString() } }
                    }
                }).ConfigureAwait(false);
                // A null result from the action also counts as a failure.
                if (saved?.Success != true)
                {
                    // Drop the cached entry so the next read reloads the profile.
                    await _componentContext.Cache.RemoveAsync(UserThemeCacheKey(userId)).ConfigureAwait(false);
                    return saved ?? ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Could not save the theme");
                }

                // Cache the saved value so the next read is a hit.
                var theme_ = new UserThemeModel { Mode = mode, Palette = palette };
                // The cache is set to the normalized values that were just saved, so the next
                // GetUserTheme answers without reading the profile.
                await _componentContext.Cache.SetAsync(UserThemeCacheKey(userId), theme_, CacheProfile.Standard).ConfigureAwait(false);
                return SuccessCodes.Get().Core().CORE_INFO_LOADED.GetAPIResult(theme_);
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

        private async Task<string> ReadProfileThemeData()
        {
            // Asks the authentication provider for the current user's profile. The result is
            // ThemeData as JSON text, or null when the call fails, returns no data or has no such
            // field.
            APIResult profilesResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Authentication().GetUserProfile,
                Data = new { }
            }).ConfigureAwait(false);
            if (profilesResult?.Success != true || profilesResult.Data == null) return null;

            object profile;
            // A collection result contributes its first element; an empty list gives null. Strings
            // and dictionaries are enumerable too, so they are excluded and taken as the profile
            // itself.
            if (profilesResult.Data is System.Collections.IEnumerable enumerable && !(profilesResult.Data is string)
                && profilesResult.Data is not IDictionary<string, object>)
                profile = enumerable.Cast<object>().FirstOrDefault();
            else
                profile = profilesResult.Data;

            // Dictionary profiles are searched for ThemeData ignoring case. JsonElement objects
            // are searched by exact name only, and any other shape gives null.
            object themeData = profile switch
            {
                IDictionary<string, object> dict => dict.FirstOrDefault(p => string.Equals(p.Key, "ThemeData", StringComparison.OrdinalIgnoreCase)).Value,
                System.Text.Json.JsonElement el when el.ValueKind == System.Text.Json.JsonValueKind.Object =>
                    el.TryGetProperty("ThemeData", out var tdProp) ? tdProp : (System.Text.Json.JsonElement?)null,
                _ => null
            };

            // A JSON string is unescaped to its content so it can be parsed as JSON later. Objects
            // and arrays pass through as raw JSON text, null and undefined become null, and any
            // other object uses ToString.
            return themeData switch
            {
                null => null,
                string asString => asString,
                System.Text.Json.JsonElement emptyElement when emptyElement.ValueKind is System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null => null,
                System.Text.Json.JsonElement textElement when textElement.ValueKind == System.Text.Json.JsonValueKind.String => textElement.GetString(),
                System.Text.Json.JsonElement jsonElement => jsonElement.GetRawText(),
                _ => themeData.ToString()
            };
        }

        private static JsonObject ParseThemeData(string json)
        {
            try
            {
                // Blank input parses as an empty object. Invalid JSON, or a non-object root such
                // as [1], becomes a new empty object, so callers never see an exception or a null.
                return JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json) as JsonObject ?? new JsonObject();
            }
            catch (System.Text.Json.JsonException)
            {
                return new JsonObject();
            }
        }

        private static UserThemeModel ReadUserTheme(string themeDataJson)
        {
            // A missing or non-object theme block gives an empty model. A stored mode outside
            // light, dark and system is dropped to null, while the palette is passed through
            // without the id pattern check.
            if (ParseThemeData(themeDataJson)[UserThemeKey] is not JsonObject theme) return new UserThemeModel();
            string mode = ReadStringValue(theme["Mode"]);
            return new UserThemeModel
            {
                Mode = mode != null && ((IList<string>)ThemeModes).Contains(mode) ? mode : null,
                Palette = ReadStringValue(theme["Palette"])
            };
        }

        internal static string ReadStringValue(JsonNode node)
        {
            // Returns text only for a JSON value that holds a non-blank string. Null nodes,
            // objects, arrays and blank strings give null.
            return node is JsonValue value && value.TryGetValue(out string text) && !string.IsNullOrWhiteSpace(text) ? text : null;
        }

        public APIResult GetDownloadedComponentsParameters()
        {
            // Lists the settings each loaded component declares, core first, then providers,
            // plugins and apps; components without a parameter list are omitted.
            TalteRexComponentCollection components = TalteRexComponentsHelper.GetComponentsCollection();
            List<ComponentParameterResponse> result = [];
            if (components.Core != null)
                AddComponentParameters([components.Core], result);
            AddComponentParameters(components.Providers, result);
            AddComponentParameters(components.Plugins, result);
            AddComponentParameters(components.Apps, result);
            return SuccessCodes.Get().Core().COMPONENTS_INFO_LOADED.GetAPIResult(result);
        }

        /// <summary>
        /// Payload of GetInstalledThemes. Target is passed to the theme helper unchanged, and null
        /// means no target.
        /// </summary>
        public sealed class GetInstalledThemesModel
        {
            public string Target { get; set; }
        }

        private static void AddComponentParameters(List<TalteRexComponentPackage> list, List<ComponentParameterResponse> result)
        {
            // A null group is ignored, so the caller can pass every group without checking it.
            if (list == null) return;
            foreach (var component in list)
            {
                if (component?.Parameters == null) continue;
                var response = new ComponentParameterResponse
                {
                    Name = component.Name,
                    Code = component.Code,
                    Provider = component.Provider,
                    Parameters = MapParameters(component.Parameters)
                };
                result.Add(response);
            }
        }

        /// <summary>
        /// Shape sent per component: name, code, provider code (set for plugins) and the parameters
        /// copied by MapParameters.
        /// </summary>
        public class ComponentParameterResponse
        {
            public string Name { get; set; } = "";
            public string Code { get; set; } = "";
            public string Provider { get; set; }
            public List<TalteRexComponentParameter> Parameters { get; set; } = [];
        }

        /// <summary>
        /// Builds new parameter objects holding only the fields listed here, so any other field on
        /// a manifest parameter is not sent. A null selectable list stays null.
        /// </summary>
        private static List<TalteRexComponentParameter> MapParameters(List<TalteRexComponentParameter> parameters)
        {
            if (parameters == null) return [];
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

        private bool IsRootCaller()
        {
            Guid userId = CallerUserId();
            // True only for a signed-in caller whose id the environment reports as the root user.
            // A caller without a parsable id is never root.
            return userId != Guid.Empty && _componentContext.Environment.IsRoot(userId);
        }

        public async Task<APIResult> CreateLauncherTicket()
        {
            if (!IsRootCaller())
                return ErrorCodes.Get().Authorization().UNAUTHORIZED_ACCESS.GetAPIResult();

            // The launcher address comes from the environment, with a built-in local default. A
            // trailing slash is trimmed so the path below joins without a double slash.
            string launcherUrl = (Environment.GetEnvironmentVariable("OBROVIK_LAUNCHER_INTERNAL_URL")
                ?? "http://localhost:8080").TrimEnd('/');
            try
            {
                // Ten-second timeout, and the POST carries no body.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                using var response = await client.PostAsync(launcherUrl + "/launcher/update-ticket", null);
                var body = await response.Content.ReadAsStringAsync();
                using var document = System.Text.Json.JsonDocument.Parse(body);
                // Success needs a 2xx status and a non-empty string under ticket or Ticket. A
                // non-JSON body, or a ticket that is not a string, throws and lands in the catch.
                if (response.IsSuccessStatusCode
                    && (document.RootElement.TryGetProperty("ticket", out var ticketElement)
                        || document.RootElement.TryGetProperty("Ticket", out ticketElement))
                    && ticketElement.GetString() is string ticket && ticket.Length > 0)
                    return SuccessCodes.Get().Core().INSTANCE_INFORMATION_LOADED.GetAPIResult(ticket);

                // Refusals are only logged. Every failure path ends in the same generic error with
                // an empty message.
                Console.WriteLine($"[LauncherTicket] Launcher refused a ticket: HTTP {(int)response.StatusCode}");
            }
            catch (Exception exception)
            {
                // No internal detail is returned; it stays in the instance log.
                Console.WriteLine("[LauncherTicket] Launcher unreachable at " + launcherUrl + ": " + exception.Message);
            }
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("");
        }

        private Guid CallerUserId()
        {
            var user = _contextAccessor.HttpContext?.User;
            // The workspace user-id claim is tried first, then the standard name-identifier claim,
            // then sub. The first one present must parse as a Guid; a present but malformed claim
            // is not retried with the later ones, and Guid.Empty is returned.
            string claim = user?.FindFirstValue(JWTClaimTypes.UserId.ToString())
                ?? user?.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")
                ?? user?.FindFirstValue("sub");
            return Guid.TryParse(claim, out Guid userId) ? userId : Guid.Empty;
        }

        public async Task<APIResult> TestConfigureComponents(object obj)
        {
            try
            {
                var requestData = obj.DeserializeSingleValue<ConfigureComponentsModel>();

                // While the installer is still gathering configuration (no workspace, or the OBROVIK_Temp
                // setup is still active) there is nothing to validate against and configure runs later
                // through the real install pipeline.
                if (InitializationTempStore.IsActive()
                    || ResolveSetupStatus() != Enums.OBROVIKStatus.INITIALIZED.ToString())
                {
                    Console.WriteLine("[Initialization] TestConfigureComponents skipped — config/secret stores not ready during setup");
                    return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
                }

                // Outside setup only the root user may run the tests.
                if (!IsRootCaller())
                    return ErrorCodes.Get().Authorization().UNAUTHORIZED_ACCESS.GetAPIResult();

                // Core is appended after providers, plugins and apps, so it is tested last.
                var allComponents = new List<TalteRexComponentPackage>();
                allComponents.AddRange(TalteRexComponentsHelper.GetProvidersList());
                allComponents.AddRange(TalteRexComponentsHelper.GetPluginsList());
                allComponents.AddRange(TalteRexComponentsHelper.GetAppsList());
                var core = TalteRexComponentsHelper.GetCore();
                if (core != null) allComponents.Add(core);

                foreach (var component in allComponents)
                {
                    try
                    {
                        if (component == null || string.IsNullOrWhiteSpace(component.AssemblyName) || string.IsNullOrWhiteSpace(component.MainFile))
                            continue;

                        var assembly = ComponentAssemblyHelper.GetComponentAssembly(component.AssemblyName, component.Code);
                        if (assembly == null)
                            continue;

                        var type = assembly.GetType(component.MainFile);
                        if (type == null)
                            continue;

                        var service = _serviceProvider.GetService(type);
                        if (service == null)
                            service = ServiceResolverHelper.ResolveComponentService(_serviceProvider, component?.Info?.Type ?? string.Empty, type)
                                ?? throw new TalteRexException(ErrorCodes.Get().Core().INSTANCE_NOT_FOUND);

                        // The method is looked up by name only. An overloaded TestConfiguration
                        // would throw an ambiguous match, which the catch turns into
                        // INVALID_CONFIGURATION for that component.
                        var method = type.GetMethod("TestConfiguration");
                        if (method == null)
                            continue;

                        // Every component gets the same flat settings dictionary and picks out its
                        // own keys.
                        dynamic result = method.Invoke(service, [
                            requestData?.Configs ?? []
                        ]);

                        // Only Task<APIResult> results are checked; a synchronous or differently
                        // typed result counts as passed. The first failing component's result is
                        // returned and the components after it are not tested.
                        if (result is Task<APIResult> task)
                        {
                            APIResult apiResult = await task;
                            if (!apiResult.Success)
                                return apiResult;
                        }
                    }
                    catch (Exception ex)
                    {
                        return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(
                            "Test failed for component " + component?.Code + ": " + ErrorDisclosure.DetailFor(ex));
                    }
                }

                return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(ErrorDisclosure.DetailFor(ex));
            }
        }

        public APIResult ConfigureComponents(object obj)
        {
            try
            {
                var requestData = obj.DeserializeSingleValue<ConfigureComponentsModel>();

                string status = ResolveSetupStatus(out bool statusKnown);
                // An unreadable database refuses the request instead of capturing settings for an
                // instance that may already be set up.
                if (!statusKnown)
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                        "The workspace database could not be read, so the initialization status is unknown.");
                }
                if (status == OBROVIKStatus.INITIALIZED.ToString())
                {
                    return ErrorCodes.Get().Core().OBROVIK_ALREADY_INITIALIZED.GetAPIResult();
                }

                // A second submission after settings were captured is refused, and the earlier
                // snapshot stays as it was.
                if (status == OBROVIKStatus.CONFIGURE_COMPONENTS.ToString())
                {
                    return ErrorCodes.Get().Core().INVALID_PLUGIN_CONFIGURATION.GetAPIResult("");
                }

                var allComponents = new List<TalteRexComponentPackage>();
                allComponents.AddRange(TalteRexComponentsHelper.GetProvidersList());
                allComponents.AddRange(TalteRexComponentsHelper.GetPluginsList());
                allComponents.AddRange(TalteRexComponentsHelper.GetAppsList());
                var core = TalteRexComponentsHelper.GetCore();
                if (core != null) allComponents.Add(core);

                Dictionary<string, object> configurations = requestData?.Configs ?? [];
                // Nothing reaches the database here. The settings wait in the temporary store
                // until InstallComponents replays them through ApplyDeferredSaveConfigurations and
                // commits the store.
                SnapshotConfigurePayloadToTemp(allComponents, configurations);

                // From now on ResolveSetupStatus reads CONFIGURE_COMPONENTS. That makes a repeat
                // call fail and lets ApplyManagedComponentConfigurationAsync skip its own pass.
                InitializationTempStore.SetStatus(OBROVIKStatus.CONFIGURE_COMPONENTS.ToString(), "OBROVIK_STATUS");

                return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(ErrorDisclosure.DetailFor(ex));
            }
        }

        /// <summary>
        /// Splits the flat form payload by component. Each declared parameter whose name is present
        /// with a non-null value goes to that component's secret bag as text if it is a credential,
        /// or to its config bag with the value kept as sent. Example: {HOST: h, PASSWORD: p}
        /// against a provider declaring HOST and a credential PASSWORD yields configs {provider:
        /// {HOST: h}} and secrets {provider: {PASSWORD: p}}. A name that two components both
        /// declare is copied to both.
        /// </summary>
        private static void SnapshotConfigurePayloadToTemp(
            List<TalteRexComponentPackage> components,
            Dictionary<string, object> flatConfigs)
        {
            // The temporary store must exist before any of the Set calls below.
            InitializationTempStore.EnsureCreated();

            Dictionary<string, Dictionary<string, object>> configsByComponent =
                new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Dictionary<string, string>> secretsByComponent =
                new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

            foreach (TalteRexComponentPackage comp in components)
            {
                if (comp?.Parameters == null || string.IsNullOrWhiteSpace(comp.Code)) continue;

                foreach (TalteRexComponentParameter param in comp.Parameters)
                {
                    if (param == null || string.IsNullOrWhiteSpace(param.Name)) continue;
                    if (!flatConfigs.TryGetValue(param.Name, out object value) || value == null) continue;

                    if (param.IsCredential)
                    {
                        if (!secretsByComponent.TryGetValue(comp.Code, out Dictionary<string, string> secretBag))
                        {
                            secretBag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            secretsByComponent[comp.Code] = secretBag;
                        }
                        // Secrets are always stored as text, so a non-string value becomes its
                        // ToString form.
                        secretBag[param.Name] = value.ToString() ?? "";
                    }
                    else
                    {
                        if (!configsByComponent.TryGetValue(comp.Code, out Dictionary<string, object> configBag))
                        {
                            configBag = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            configsByComponent[comp.Code] = configBag;
                        }
                        configBag[param.Name] = value;
                    }
                }
            }

            // Hub channel is stored by core under its own code (see SaveConfiguration).
            if (flatConfigs.TryGetValue("OBROVIK_HUB_CHANNEL", out object hubChannel) && hubChannel != null)
            {
                if (!configsByComponent.TryGetValue("OBROVIK_CORE", out Dictionary<string, object> coreBag))
                {
                    coreBag = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    configsByComponent["OBROVIK_CORE"] = coreBag;
                }
                coreBag["OBROVIK_HUB_CHANNEL"] = hubChannel;
            }

            // Empty groups are not written, so an empty payload leaves the stored settings
            // untouched.
            if (configsByComponent.Count > 0)
            {
                InitializationTempStore.SetConfigs(configsByComponent);
            }

            if (secretsByComponent.Count > 0)
            {
                InitializationTempStore.SetSecrets(secretsByComponent);
            }
        }

        public async Task RunInstallation(object obj)
        {
            RunInstallationModel runModel = obj.DeserializeSingleValue<RunInstallationModel>();
            // The session id routes every progress event, and a missing id becomes Guid.Empty.
            Guid sessionId = runModel?.SessionId ?? Guid.Empty;
            WorkspaceComponentDownloadRequest data = runModel?.Request ?? new WorkspaceComponentDownloadRequest();

            // A seeded standalone instance was built up front with the .obrovik packages of its
            // architecture and owns them directly; it never downloads.
            if (StandaloneMode.IsActive)
            {
                await InstallSse.Step(_eventChannel, sessionId, "System", "Abort",
                    InstallationStepStatus.Failed,
                    "Seeded standalone instance: downloads are disabled", 0);
                _eventChannel.CompleteSession(sessionId);
                return;
            }

            string status = ResolveSetupStatus(out bool statusKnown);
            // Downloads run only on a fresh instance, where the status is known and empty. Any
            // recorded status, including INSTALL_COMPONENTS from an earlier run, aborts, and the
            // session is completed so the client's event stream ends.
            if (!statusKnown || !string.IsNullOrWhiteSpace(status))
            {
                string message = statusKnown ? "Installation aborted: Invalid workspace status" :
                    "Installation aborted: the workspace database is unreachable, so its status is unknown";
                await InstallSse.Step(_eventChannel, sessionId, "System", "Abort",
                    InstallationStepStatus.Failed, message, 0);
                _eventChannel.CompleteSession(sessionId);
                return;
            }

            // Created before any download so that queued versions and bundle settings have
            // somewhere to go.
            InitializationTempStore.EnsureCreated();

            // Managed instances take the component list from their entitlements.
            if (_componentContext.Environment.IsManaged)
            {
                // On managed instances the requested lists are replaced entirely by the catalog
                // built from entitlements, and what the client sent is ignored.
                APIResult catalogResult = await GetCompleteComponentsList(null);
                if (catalogResult.Success && catalogResult.Data is ComponentsResult catalog)
                {
                    data = ManagedEntitlementComponentsHelper.ToDownloadRequest(catalog);
                }
                else
                {
                    await InstallSse.Step(_eventChannel, sessionId, "System", "Abort",
                        InstallationStepStatus.Failed, "Installation aborted: Could not resolve managed components from entitlements", 0);
                    _eventChannel.CompleteSession(sessionId);
                    return;
                }
            }

            // Each package type gets a 30-point progress band: providers 0–30, plugins 30–60, apps
            // 60–90, leaving 90–99 for the plan bundle and 100 for completion. A failed type has
            // already reported and closed the session, so the throw only stops this method; later
            // types are not downloaded and the status is not advanced.
            bool providersSucceeded = await DownloadComponents("Provider", data.Providers, sessionId, 0);
            if (!providersSucceeded) throw new Exception("Provider download failed");

            bool pluginsSucceeded = await DownloadComponents("Plugin", data.Plugins, sessionId, 30);
            if (!pluginsSucceeded) throw new Exception("Plugin download failed");

            bool appsSucceeded = await DownloadComponents("App", data.Apps, sessionId, 60);
            if (!appsSucceeded) throw new Exception("App download failed");

            // The requested codes of all three types form the base set, compared ignoring case,
            // and bundle items found in it are not downloaded a second time.
            await DownloadInstanceBundle(sessionId, new HashSet<string>(
                (data.Providers ?? []).Concat(data.Plugins ?? []).Concat(data.Apps ?? []),
                StringComparer.OrdinalIgnoreCase));

            await InstallSse.Step(_eventChannel, sessionId, "System", "Complete",
                InstallationStepStatus.Success, "Workspace Components Downloaded", 100);

            // The status is written to both the temporary store and config. RunInstallation then
            // refuses to run again, and ConfigureComponents becomes the next accepted step.
            InitializationTempStore.SetStatus(OBROVIKStatus.INSTALL_COMPONENTS.ToString(), "OBROVIK_STATUS");
            await _componentContext.Config.SetConfig(this.GetCode(), "OBROVIK_STATUS", OBROVIKStatus.INSTALL_COMPONENTS.ToString()).ConfigureAwait(false);
            Console.WriteLine("[Initialization] Downloads complete — status=" + OBROVIKStatus.INSTALL_COMPONENTS
                + " path=" + InitializationTempStore.GetDirectory());
            _eventChannel.CompleteSession(sessionId);
        }

        private async Task<bool> DownloadComponents(string type, IReadOnlyList<string> components, Guid sessionId, int basePercentage)
        {
            // Having nothing to download counts as success.
            if (components == null || components.Count == 0) return true;

            // Packages go into a per-type folder in the configuration area: Provider becomes
            // providers, App becomes apps.
            string installationDirectory = $@"{type.ToLower()}s";
            string componentsPath = FileSystem.GetPathInConfigurations(installationDirectory);

            // Path.Combine with a single argument returns that argument unchanged.
            string baseDir = Path.Combine(componentsPath);
            Directory.CreateDirectory(baseDir);

            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true
            };

            using var client = new HttpClient(handler);

            int total = components.Count;
            int index = 0;

            foreach (var component in components)
            {
                index++;

                // Progress before an item is base plus (index-1)/total of the 30-point band,
                // truncated. With base 30 and four plugins, the second plugin starts at 30 + 7 =
                // 37 and finishes at 30 + 15 = 45.
                int percentage = basePercentage + ((int)((index - 1) / (double)total * 30));
                await InstallSse.Step(_eventChannel, sessionId, type, component,
                    InstallationStepStatus.Running, "Downloading " + component, percentage);

                try
                {
                    // Codes that would resolve outside the type folder are rejected before
                    // anything is written.
                    string componentDir = CombineInsideBase(baseDir, component);

                    // The channel is resolved per package: the environment override wins, then the
                    // hub channel core saved, then stable.
                    string channel = _componentContext.Environment.ChannelOverride
                        ?? (await _componentContext.Config.GetConfig("OBROVIK_CORE", "OBROVIK_HUB_CHANNEL").ConfigureAwait(false)) as string
                        ?? "stable";

                    string url = Installation.RegistryEndpoint.BaseUrl(_componentContext.Environment.ApiBaseUrl)
                        + $"/api/v1/packages/dorravel/{component}/versions/latest/download?channel={channel}";

                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/zip"));

                    // Reading only the headers first lets the body stream straight to disk. A
                    // non-2xx status throws into the catch below.
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    // Extract to a staging dir, then swap it in, so a partial extract never
                    // overwrites the running package's directory.
                    string tempZipPath = Path.Combine(Path.GetTempPath(), $"{component}_{Guid.NewGuid()}.zip");
                    // The zip goes to a uniquely named temp file, which is deleted after
                    // extraction whether extraction succeeds or not.
                    await using (var fs = File.Create(tempZipPath))
                    await using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        await stream.CopyToAsync(fs);
                    }

                    try
                    {
                        ComponentFolderHelper.ExtractZipToStaging(tempZipPath, componentDir);
                        ComponentFolderHelper.CommitStaging(componentDir);
                    }
                    finally
                    {
                        File.Delete(tempZipPath);
                    }

                    // Read the version from package.obrovik after extraction.
                    string packageJsonPath = Path.Combine(componentDir, "package.obrovik");

                    // A missing package.obrovik, or one whose version cannot be read, leaves the
                    // version as unknown; the download still counts as a success.
                    string detectedVersion = "unknown";

                    if (File.Exists(packageJsonPath))
                    {
                        try
                        {
                            var json = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(
                                await File.ReadAllTextAsync(packageJsonPath),
                                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                            if (json != null && json.TryGetValue("Version", out var versionProp))
                            {
                                detectedVersion = versionProp?.ToString() ?? "unknown";
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[Version Read Error] " + ex.Message);
                        }
                    }
                    else
                    {
                        Console.WriteLine("[DownloadComponents] package.obrovik not found.");
                    }

                    // The version is only queued in the temporary store and reaches the database
                    // when setup commits.
                    SaveComponentVersion(component, detectedVersion, type);

                    // Progress after the item uses index/total, so the last item of a type lands
                    // exactly at the next band's base.
                    int donePercentage = basePercentage + (int)((index / (double)total) * 30);

                    await InstallSse.Step(_eventChannel, sessionId, type, component,
                        InstallationStepStatus.Success, "Downloaded " + component, donePercentage);
                    continue;
                }
                catch (Exception ex)
                {
                    // The first failing package reports Failed, closes the session and stops the
                    // loop, so packages after it in the list are not attempted.
                    await InstallSse.Step(_eventChannel, sessionId, type, component,
                        InstallationStepStatus.Failed, ex.Message, percentage);
                    _eventChannel.CompleteSession(sessionId);
                    return false;
                }
            }

            return true;
        }

        private static string CombineInsideBase(string baseDir, string name)
        {
            // Both paths are made absolute so the relative path below reflects where the name
            // really lands.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, name ?? ""));
            string relative = Path.GetRelativePath(basePath, fullPath);
            // The name must resolve strictly below the base. Examples: X passes; ../X gives a
            // relative path starting with .. and throws; . or a blank name throws; a rooted name
            // on another drive gives a rooted relative path and throws.
            if (string.IsNullOrWhiteSpace(name) || relative == "." || relative == ".."
                || relative.StartsWith(".." + Path.DirectorySeparatorChar)
                || relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
                || Path.IsPathRooted(relative))
            {
                throw new InvalidOperationException("Invalid component name: " + name);
            }
            // The combination built from the original base is returned, not the resolved full
            // path.
            return Path.Combine(baseDir, name);
        }

        private void SaveComponentVersion(string code, string version, string type, string channel = null)
        {
            Console.WriteLine($"[Initialization] SaveComponentVersion → temp: {code}@{version} ({type})");
            // Without an explicit channel the environment override is queued, and that override
            // may be null.
            InitializationTempStore.QueueVersion(code, version, type, string.IsNullOrWhiteSpace(channel) ? _componentContext.Environment.ChannelOverride : channel);
        }

        private async Task DownloadInstanceBundle(Guid sessionId, IReadOnlySet<string> baseSet)
        {
            var workspaceContext = _serviceProvider.GetRequiredService<ITalteRexContext>();
            // Without an instance token there is no plan bundle, and the client gets no bundle
            // step at all.
            if (string.IsNullOrWhiteSpace(workspaceContext.InstanceJwt))
            {
                Console.WriteLine("[InstanceBundle] No instance token — no plan bundle on this instance.");
                return;
            }

            var client = new InstanceBundleClient(workspaceContext);
            await InstallSse.Step(_eventChannel, sessionId, "System", "Bundle",
                InstallationStepStatus.Running, "Checking what your plan includes", 90);

            InstanceBundle bundle = await client.GetBundleAsync();
            // When the bundle cannot be fetched, the step is reported as skipped and the offered
            // codes and revision are left unrecorded.
            if (bundle == null)
            {
                await InstallSse.Step(_eventChannel, sessionId, "System", "Bundle",
                    InstallationStepStatus.Skipped, "Plan packages unavailable right now — they will be installed on the next start", 90);
                return;
            }

            // On first boot no codes have been offered and there is no stored revision, and the
            // installed check is membership in the base set, so items already downloaded by type
            // are treated as installed.
            List<InstanceBundleItem> toInstall = InstanceBundlePlanner.SelectToInstall(bundle, new HashSet<string>(StringComparer.OrdinalIgnoreCase), null, baseSet.Contains);
            Console.WriteLine($"[InstanceBundle] First boot: {toInstall.Count} item(s) beyond the base set.");

            var settingsResolver = new BundleSettingsResolver(workspaceContext);
            var failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int index = 0; index < toInstall.Count; index++)
            {
                InstanceBundleItem item = toInstall[index];
                // Bundle progress spreads over 90–99. Example: the second of three items (index 1)
                // shows 90 + 3 = 93.
                int percentage = 90 + (int)((index / (double)toInstall.Count) * 9);
                string label = string.IsNullOrWhiteSpace(item.Name) ? item.Code : item.Name;

                // Dependencies are checked against items that failed earlier in this pass. The
                // skipped item is itself added to failed, so the skip cascades to everything
                // downstream.
                if (InstanceBundlePlanner.DependsOnFailed(item, bundle, failed))
                {
                    failed.Add(item.Code);
                    Console.WriteLine("[InstanceBundle] Skipping " + item.Code + ": a package it depends on failed.");
                    await InstallSse.Step(_eventChannel, sessionId, item.WorkspaceType, item.Code,
                        InstallationStepStatus.Skipped, "Skipped " + label + ": a package it depends on failed", percentage);
                    continue;
                }

                await InstallSse.Step(_eventChannel, sessionId, item.WorkspaceType, item.Code,
                    InstallationStepStatus.Running, "Downloading " + label, percentage);

                // Same layout DownloadComponents uses, so components-loader discovers the folder.
                string componentDir = Path.Combine(FileSystem.GetPathInConfigurations(item.TypeFolder), item.Code);
                try
                {
                    string tempZipPath = await client.DownloadAsync(item);
                    try
                    {
                        ComponentFolderHelper.ExtractZipToStaging(tempZipPath, componentDir);
                        ComponentFolderHelper.CommitStaging(componentDir);
                    }
                    finally
                    {
                        File.Delete(tempZipPath);
                    }

                    // The downloaded manifest may name dependencies the bundle did not. If one of
                    // them failed earlier, this item fails too and its folder is removed in the
                    // catch.
                    TalteRexComponentPackage package = await ReadDownloadedPackage(componentDir);

                    if (InstanceBundlePlanner.ManifestDependsOnFailed(package, failed))
                    {
                        throw new InvalidOperationException("a package it depends on failed");
                    }

                    // Plan settings are split using the manifest: names of credential parameters
                    // go to the temporary secret store, everything else to config. Without a
                    // manifest every value is treated as config.
                    if (item.Settings is { Count: > 0 } settings)
                    {
                        Dictionary<string, string> values = await settingsResolver.ResolveAsync(item);
                        HashSet<string> credentialNames = new HashSet<string>(
                            (package?.Parameters ?? []).Where(p => p.IsCredential).Select(p => p.Name),
                            StringComparer.OrdinalIgnoreCase);
                        foreach (KeyValuePair<string, string> entry in values)
                        {
                            if (credentialNames.Contains(entry.Key))
                            {
                                InitializationTempStore.SetSecret(item.Code, entry.Key, entry.Value);
                            }
                            else
                            {
                                InitializationTempStore.SetConfig(item.Code, entry.Key, entry.Value);
                            }
                        }
                        Console.WriteLine("[InstanceBundle] " + item.Code + " settings: " + string.Join(", ", values.Keys));
                    }

                    // The manifest version takes precedence over the bundle's version when both
                    // exist.
                    SaveComponentVersion(item.Code, package?.Version ?? item.Version, item.WorkspaceType, item.Channel);
                    Console.WriteLine($"[InstanceBundle] Downloaded {item.Code}@{item.Version} ({item.Channel}) — {item.Describe()}");
                    await InstallSse.Step(_eventChannel, sessionId, item.WorkspaceType, item.Code,
                        InstallationStepStatus.Success, "Downloaded " + label, percentage);
                }
                catch (Exception ex)
                {
                    // A failing item is reported as Skipped, not Failed, and the pass goes on. Its
                    // staging area and any committed folder are removed so no partial package
                    // folder remains.
                    failed.Add(item.Code);
                    ComponentFolderHelper.CleanupStaging(componentDir);
                    if (Directory.Exists(componentDir)) Directory.Delete(componentDir, true);
                    Console.WriteLine("[InstanceBundle] " + item.Code + " not installed: " + ex.Message);
                    await InstallSse.Step(_eventChannel, sessionId, item.WorkspaceType, item.Code,
                        InstallationStepStatus.Skipped, label + " was not installed: " + ex.Message, percentage);
                }
            }

            // Every bundle item is recorded as offered, including skipped and failed ones,
            // together with the bundle revision. SyncInstanceBundleAsync reads both on later
            // starts.
            await _componentContext.Config.SetConfig(this.GetCode(), "OBROVIK_BUNDLE_OFFERED_CODES",
                InstanceBundlePlanner.SerializeOfferedCodes(bundle.Items.Select(i => i.Code))).ConfigureAwait(false);
            await _componentContext.Config.SetConfig(this.GetCode(), "OBROVIK_BUNDLE_REVISION", bundle.Revision).ConfigureAwait(false);

            await InstallSse.Step(_eventChannel, sessionId, "System", "Bundle",
                InstallationStepStatus.Success,
                failed.Count == 0 ? "Plan packages downloaded" : $"Plan packages downloaded ({failed.Count} skipped)", 99);
        }

        // Installs what the plan bundle newly covers into the already-running instance.
        internal async Task SyncInstanceBundleAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Returns quietly while setup is running, on an uninitialized instance, without an
                // instance token, or when the bundle cannot be fetched.
                if (InitializationTempStore.IsActive()) return;
                APIResult initialized = await IsInitialized();
                if (!initialized.Success) return;

                var workspaceContext = _serviceProvider.GetRequiredService<ITalteRexContext>();
                if (string.IsNullOrWhiteSpace(workspaceContext.InstanceJwt)) return;

                InstanceBundle bundle = await new InstanceBundleClient(workspaceContext).GetBundleAsync(cancellationToken);
                if (bundle == null) return;

                object offeredCodes = await _componentContext.Config.GetConfig(this.GetCode(), "OBROVIK_BUNDLE_OFFERED_CODES").ConfigureAwait(false);
                // Selection is left to the planner, which gets the codes offered before, the
                // stored revision and a check against components already installed.
                HashSet<string> offered = InstanceBundlePlanner.ParseOfferedCodes(offeredCodes);
                string storedRevision = (await _componentContext.Config.GetConfig(this.GetCode(), "OBROVIK_BUNDLE_REVISION").ConfigureAwait(false))?.ToString();

                List<InstanceBundleItem> toInstall = InstanceBundlePlanner.SelectToInstall(
                    bundle, offered, storedRevision, code => InstanceBundlePlanner.IsInstalled(_serviceProvider, code));
                // Nothing to install and an unchanged revision means there is also nothing to
                // record. A changed revision with nothing to install still falls through and
                // updates the stored state.
                if (toInstall.Count == 0 && string.Equals(storedRevision, bundle.Revision, StringComparison.Ordinal))
                {
                    Console.WriteLine("[InstanceBundle] Up to date.");
                    return;
                }

                Console.WriteLine($"[InstanceBundle] Installing {toInstall.Count} item(s) (revision {storedRevision ?? "none"} → {bundle.Revision}).");

                // Installing into a running instance needs the concrete workspace manager, and any
                // other implementation stops the sync.
                if (_componentContext.ManageWorkspace is not Internal.ManageWorkspace manageWorkspace)
                {
                    Console.WriteLine("[InstanceBundle] Core context cannot manage the workspace — skipping.");
                    return;
                }

                var settingsResolver = new BundleSettingsResolver(workspaceContext);
                var failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool restartRequired = false;

                foreach (InstanceBundleItem item in toInstall)
                {
                    // Cancellation between items leaves the offered codes and the revision
                    // unsaved, so the next sync sees the same selection.
                    cancellationToken.ThrowIfCancellationRequested();

                    // As during first boot, an item whose bundle dependency failed is skipped and
                    // marked failed, so the skip cascades.
                    if (InstanceBundlePlanner.DependsOnFailed(item, bundle, failed))
                    {
                        failed.Add(item.Code);
                        Console.WriteLine("[InstanceBundle] Skipping " + item.Code + ": a package it depends on failed.");
                        continue;
                    }

                    (APIResult result, bool restart) = await manageWorkspace.InstallFromRegistry(new RegistryInstallRequest
                    {
                        Code = item.Code, Version = item.Version, Type = item.WorkspaceType,
                        OrganizationSlug = item.OrganizationSlug, Channel = item.Channel, FileHash = item.FileHash
                    }, allowProviderInstall: true);

                    // A failed install is remembered so its dependents are skipped, but the loop
                    // continues with the next item.
                    if (!result.Success)
                    {
                        failed.Add(item.Code);
                        Console.WriteLine($"[InstanceBundle] {item.Code} not installed: {result.Message} {result.AdditionalErrorInformation}");
                        continue;
                    }

                    // A single install asking for a restart is enough for one restart after the
                    // loop.
                    restartRequired |= restart;
                    Console.WriteLine($"[InstanceBundle] Installed {item.Code}@{item.Version} ({item.Channel}) — {item.Describe()}");

                    // Settings are applied only after a successful install. A failure here is
                    // logged, but the item still counts as installed and is not added to failed.
                    if (item.Settings is { Count: > 0 } settings)
                    {
                        try
                        {
                            Dictionary<string, string> values = await settingsResolver.ResolveAsync(item, cancellationToken);
                            APIResult saved = await manageWorkspace.SetConfiguration(item.Code, item.WorkspaceType,
                                values.ToDictionary(kv => kv.Key, kv => (object)kv.Value, StringComparer.OrdinalIgnoreCase));
                            Console.WriteLine(saved.Success
                                ? "[InstanceBundle] " + item.Code + " settings: " + string.Join(", ", values.Keys)
                                : "[InstanceBundle] " + item.Code + " settings not saved: " + saved.Message);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[InstanceBundle] " + item.Code + " settings not resolved: " + ex.Message);
                        }
                    }

                }

                // Offered codes accumulate across syncs, and the whole current bundle is added,
                // including items that failed.
                offered.UnionWith(bundle.Items.Select(i => i.Code));
                await _componentContext.Config.SetConfig(this.GetCode(), "OBROVIK_BUNDLE_OFFERED_CODES",
                    InstanceBundlePlanner.SerializeOfferedCodes(offered)).ConfigureAwait(false);
                await _componentContext.Config.SetConfig(this.GetCode(), "OBROVIK_BUNDLE_REVISION", bundle.Revision).ConfigureAwait(false);

                if (restartRequired)
                {
                    await RequestLauncherRestart();
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Any other error is logged and the method returns normally, so a failing sync
                // never stops the caller.
                Console.WriteLine("[InstanceBundle] Sync failed: " + ex.Message + ". Will retry next boot.");
            }
        }

        private static async Task RequestLauncherRestart()
        {
            // Same launcher address rule as CreateLauncherTicket, with a shorter five-second
            // timeout below.
            string launcherUrl = (Environment.GetEnvironmentVariable("OBROVIK_LAUNCHER_INTERNAL_URL")
                ?? "http://localhost:8080").TrimEnd('/');
            Console.WriteLine($"[InstanceBundle] Restarting Core via {launcherUrl}/launcher/restart-core");
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                // The response is not inspected, and any error is swallowed, so a failed request
                // leaves the instance running unchanged.
                await client.PostAsync(launcherUrl + "/launcher/restart-core", null);
            }
            catch
            {
            }
        }

        private static async Task<TalteRexComponentPackage> ReadDownloadedPackage(string componentDir)
        {
            string packageFile = Path.Combine(componentDir, "package.obrovik");
            // Returns null when package.obrovik is missing. A malformed file throws to the caller's
            // catch.
            if (!File.Exists(packageFile)) return null;
            string json = await File.ReadAllTextAsync(packageFile);
            return System.Text.Json.JsonSerializer.Deserialize<TalteRexComponentPackage>(json,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        public Task<APIResult> CreateSetupSession(object obj)
        {
            try
            {
                WorkspaceComponentDownloadRequest request = obj.DeserializeSingleValue<WorkspaceComponentDownloadRequest>()
                    ?? new WorkspaceComponentDownloadRequest();

                Guid sessionId = Guid.NewGuid();
                // The session is registered before the background work starts, so the first
                // progress events have a session to go to.
                _eventChannel.CreateSession(sessionId);

                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Core().RunInstallation,
                    Data = new RunInstallationModel
                    {
                        Request = request,
                        SessionId = sessionId
                    }
                };

                // RunInstallation runs through the action pipeline on a thread-pool task that is
                // not awaited, and the session id returned below is how the client follows it. A
                // thrown failure, such as a failed download type, is only logged here.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _componentContext.Actions.RunAction(actionRequest);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("[CreateSetupSession] Background installation failed: " + e.Message);
                    }
                });

                return Task.FromResult(SuccessCodes.Get().Core().SESSION_CREATED.GetAPIResult(new { SessionId = sessionId }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message));
            }
        }

        public async Task<APIResult> Initialize(object obj)
        {
            try
            {
                Console.WriteLine("[ManagedFlow] Initialize started");

                InitializeModel requestData = obj.DeserializeSingleValue<InitializeModel>();
                InitializeRequest initializeRequest = new InitializeRequest()
                {
                    Email = requestData?.Email ?? "",
                    Fullname = requestData?.Fullname ?? "",
                    Password = requestData?.Password ?? "",
                    Username = requestData?.Username ?? ""
                };

                APIResult initializedResult = await IsInitialized();
                // An instance that is already initialized is refused.
                if (initializedResult.Success)
                    return ErrorCodes.Get().Core().OBROVIK_ALREADY_INITIALIZED.GetAPIResult("");
                // Any answer other than a plain not-initialized, such as an unreadable store, is
                // returned as it is instead of running the install path.
                if (initializedResult.ErrorCode != ErrorCodes.Get().Core().OBROVIK_NOT_INITIALIZED.GetAPIResult("").ErrorCode)
                    return initializedResult;

                // Managed and standalone instances run the settings pass here with an empty
                // payload.
                if (_componentContext.Environment.IsManaged || StandaloneMode.IsActive)
                {
                    Console.WriteLine("[ManagedFlow] Initialize: managed or standalone workspace detected, applying default configuration");
                    APIResult configResult = await ApplyManagedComponentConfigurationAsync();
                    if (!configResult.Success)
                    {
                        Console.WriteLine("[ManagedFlow] Initialize: managed configuration failed — " + configResult.Message);
                        return configResult;
                    }
                    Console.WriteLine("[ManagedFlow] Initialize: managed configuration applied successfully");
                }

                // No Id is set here. The root-id steps in InstallComponents run only if a
                // component's Install adds Id to this same dictionary, which is passed to every
                // Install call.
                Dictionary<string, object> user = new()
                {
                    { "Email", initializeRequest.Email },
                    { "Fullname", initializeRequest.Fullname },
                    { "Password", initializeRequest.Password },
                    { "Username", initializeRequest.Username }
                };

                APIResult installResult = await InstallComponents(user);
                if (!installResult.Success)
                {
                    Console.WriteLine("[ManagedFlow] Initialize: InstallComponents failed — " + installResult.Message);
                    return installResult;
                }

                Console.WriteLine("[ManagedFlow] Initialize: InstallComponents completed, setting OBROVIK_STATUS=INITIALIZED");
                // Written only after every component installed and the temporary store was
                // committed, so a failed install leaves the instance not initialized.
                await _componentContext.Config.SetConfig(this.GetCode(), "OBROVIK_STATUS", "INITIALIZED").ConfigureAwait(false);
                Console.WriteLine($"[Initialization] After INITIALIZED: temp active={InitializationTempStore.IsActive()}");

                // Components are told the app is ready before the root user is signed in.
                TalteRex.ApplicationBuilderExtensions.RunComponentsAppReady(_serviceProvider);

                var loginRequest = new TalteRexComponentActionRequest
                {
                    Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Authentication().Login,
                    Data = new LoginModel { Email = initializeRequest.Email, Password = initializeRequest.Password }
                };

                // The root user is signed in with the credentials just used, and the login
                // result's data is returned as the initialization result.
                APIResult apiResult = await _componentContext.Actions.RunAction(loginRequest);
                Console.WriteLine("[ManagedFlow] Initialize completed successfully");
                return SuccessCodes.Get().Core().OBROVIK_IS_INITIALIZED.GetAPIResult(apiResult.Data);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ManagedFlow] Initialize failed: " + ex.Message);
                return ErrorCodes.Get().Core().OBROVIK_INITIALIZATION_FAILED.GetAPIResult(ErrorDisclosure.DetailFor(ex));
            }
        }

        private async Task<APIResult> ApplyManagedComponentConfigurationAsync()
        {
            Console.WriteLine("[ManagedFlow] ApplyManagedComponentConfigurationAsync started");

            string status = ResolveSetupStatus();
            Console.WriteLine("[ManagedFlow] Current OBROVIK_STATUS=" + status);
            // A payload already captured by ConfigureComponents is kept as it is.
            if (status == OBROVIKStatus.CONFIGURE_COMPONENTS.ToString())
            {
                Console.WriteLine("[ManagedFlow] Components already configured, skipping managed configuration");
                return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
            }

            ConfigureComponentsModel model = new ConfigureComponentsModel
            {
                Configs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            };

            Console.WriteLine("[ManagedFlow] TestConfigureComponents with empty config");
            // During setup the temporary store is active, so this test returns success without
            // testing anything.
            var test = (await TestConfigureComponents(model));
            if (!test.Success)
            {
                Console.WriteLine("[ManagedFlow] TestConfigureComponents failed — " + test.Message);
                return test;
            }

            Console.WriteLine("[ManagedFlow] ConfigureComponents with empty config");
            // With an empty payload no config or secret bags are written; only the status becomes
            // CONFIGURE_COMPONENTS.
            return ConfigureComponents(model);
        }

        private async Task<APIResult> InstallComponents(Dictionary<string, object> user)
        {
            try
            {
                Console.WriteLine("[ManagedFlow] InstallComponents started");

                Console.WriteLine("[Initialization] Temp active=" + InitializationTempStore.IsActive() + " path=" + InitializationTempStore.GetDirectory());

                // 1. Gather ALL components (providers, plugins, apps)
                List<TalteRexComponentPackage> allComponents = [];
                allComponents.AddRange(TalteRexComponentsHelper.GetProvidersList());
                allComponents.AddRange(TalteRexComponentsHelper.GetPluginsList());
                allComponents.AddRange(TalteRexComponentsHelper.GetAppsList());

                // Identify core and database provider
                var core = TalteRexComponentsHelper.GetCore();
                // Matches the exact database provider code or any code starting with it. The first
                // match in provider, plugin, app order wins.
                var databaseProvider = allComponents.FirstOrDefault(c => string.Equals(c.Code, "OBROVIK_PROVIDER_DATABASE", StringComparison.OrdinalIgnoreCase) ||
                                                                            (c.Code?.StartsWith("OBROVIK_PROVIDER_DATABASE", StringComparison.OrdinalIgnoreCase) ?? false));

                // 2. Recursively resolve dependencies for EVERY component
                HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
                // visited and orderedComponents are shared by every seed below, so each component
                // appears once, at the position of its first resolution.
                List<TalteRexComponentPackage> orderedComponents = [];

                // Phase A: the database plugin and provider (and their mandatory dependencies)
                // go first so that configuration tables exist before anything else writes into them.
                Console.WriteLine("[Initialization] Phase A: database provider/plugin first");

                // The database plugin is seeded before the provider, so it and its dependencies
                // come first in the order.
                var databaseProviderPlugin = allComponents.FirstOrDefault(c =>
                    c.Code?.StartsWith("OBROVIK_PLUGIN_DATABASE_", StringComparison.OrdinalIgnoreCase) ?? false);
                if (databaseProviderPlugin != null)
                {
                    Console.WriteLine("[Initialization] Database plugin seed: " + databaseProviderPlugin.Code);
                    await ResolveComponentWithDependencies(databaseProviderPlugin, visited, orderedComponents);
                }

                if (databaseProvider != null)
                {
                    Console.WriteLine("[Initialization] Database provider seed: " + databaseProvider.Code);
                    await ResolveComponentWithDependencies(databaseProvider, visited, orderedComponents);
                }

                // Phase B: core (depends on the database provider for its schema).
                Console.WriteLine("[Initialization] Phase B: core next");
                if (core != null)
                {
                    Console.WriteLine("[Initialization] Core seed: " + core.Code);
                    await ResolveComponentWithDependencies(core, visited, orderedComponents);
                }
                else
                {
                    Console.WriteLine("[Initialization] WARNING: GetCore() returned null");
                }

                // Phase C: the remaining components.
                Console.WriteLine("[Initialization] Phase C: remaining components");
                // Components already placed in phases A and B are skipped through visited. Core is
                // not in this list and enters only through phase B.
                foreach (var component in allComponents)
                {
                    await ResolveComponentWithDependencies(component, visited, orderedComponents);
                }

                // 3. Print the final correct install order
                Console.WriteLine("[Initialization] Final install order:");
                for (int i = 0; i < orderedComponents.Count; i++)
                {
                    Console.WriteLine($"  [{i + 1}/{orderedComponents.Count}] {orderedComponents[i].Code} ({orderedComponents[i].Info?.Type})");
                }

                // 4. Execute installations phase by phase in correct dependency order
                OBROVIKInstallationPhase[] phases = [OBROVIKInstallationPhase.PreInstall,
                                                  OBROVIKInstallationPhase.Schema,
                                                  OBROVIKInstallationPhase.Data,
                                                  OBROVIKInstallationPhase.PostInstall];

                // Phases run one at a time across all components, so every component finishes PreInstall
                // before any starts Schema, and so on. The first failure returns its result and
                // leaves the temporary store in place.
                foreach (var phase in phases)
                {
                    Console.WriteLine($"[Initialization] === Installing phase {phase} ===");
                    foreach (var component in orderedComponents)
                    {
                        Console.WriteLine($"[Initialization] Installing {component.Code} phase={phase}");
                        var result = await ExecuteInstallPhase(component, phase, user);
                        if (!result.Success)
                        {
                            Console.WriteLine($"[ManagedFlow] InstallComponents failed at {component.Code} phase={phase}: {result.Message}");
                            return result;
                        }
                        Console.WriteLine($"[ManagedFlow] InstallComponents OK: {component.Code} phase={phase}");
                    }

                    // Right after Schema, the root user's actor is created if the user dictionary
                    // has gained a valid Id by then. A failure here is only logged.
                    if (phase == OBROVIKInstallationPhase.Schema && user != null &&
                        user.TryGetValue("Id", out object rootId) && rootId != null &&
                        Guid.TryParse(rootId.ToString(), out Guid rootUserId) && rootUserId != Guid.Empty)
                    {
                        if (!ActorsStore.EnsureUserActor(_serviceProvider, rootUserId))
                            Console.WriteLine($"[Initialization] Root user actor could not be created for {rootUserId}");
                    }
                }

                // A standalone instance downloads nothing, so the versions the download step
                // would have queued are those of the packages just installed from the data root.
                if (StandaloneMode.IsActive)
                {
                    foreach (var component in orderedComponents)
                        SaveComponentVersion(component.Code, component.Version ?? "", component.Info?.Type);
                }

                Console.WriteLine("[Initialization] Install phases done — deferred SaveConfiguration → temp, then Commit");
                // The flat payload captured by ConfigureComponents is replayed through every
                // component's SaveConfiguration.
                Dictionary<string, object> flatPayload = InitializationTempStore.GetFlatPayload();
                APIResult deferredConfig = ApplyDeferredSaveConfigurations(flatPayload);
                if (!deferredConfig.Success)
                {
                    Console.WriteLine("[Initialization] Deferred SaveConfiguration failed — " + deferredConfig.Message);
                    return deferredConfig;
                }

                // The root user id is recorded only when a valid non-empty Id is present.
                if (user != null && user.TryGetValue("Id", out object userId) &&
                    userId != null && Guid.TryParse(userId.ToString(), out Guid rootUserId2) && rootUserId2 != Guid.Empty)
                {
                    Console.WriteLine($"[Initialization] Queuing OBROVIK_ROOT_USER_ID={rootUserId2} into temp");
                    await _componentContext.Config.SetConfig("OBROVIK_CORE", "OBROVIK_ROOT_USER_ID", rootUserId2.ToString())
                        .ConfigureAwait(false);
                }

                Console.WriteLine("[Initialization] Committing temp files into DB (versions, configs, secrets)");
                // Commit moves the queued versions, configs and secrets into the database. The
                // temporary folder is deleted only after Commit returns, so a failing commit
                // leaves it in place.
                await InitializationTempStore.Commit(_serviceProvider).ConfigureAwait(false);

                InitializationTempStore.Delete();
                Console.WriteLine("[Initialization] Temp folder deleted — init persistence complete");

                Console.WriteLine("[ManagedFlow] InstallComponents completed successfully");
                return SuccessCodes.Get().TalteRex().COMPONENTS_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ManagedFlow] InstallComponents ERROR: " + ex.Message);
                return ErrorCodes.Get().TalteRex().COMPONENTS_INSTALLATION_FAILED.GetAPIResult(ErrorDisclosure.DetailFor(ex));
            }
        }

        private APIResult ApplyDeferredSaveConfigurations(Dictionary<string, object> flatConfigs)
        {
            // A null payload is replaced by an empty dictionary, so every component still gets a
            // usable argument.
            flatConfigs ??= new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            List<TalteRexComponentPackage> allComponents = [];
            allComponents.AddRange(TalteRexComponentsHelper.GetProvidersList());
            allComponents.AddRange(TalteRexComponentsHelper.GetPluginsList());
            allComponents.AddRange(TalteRexComponentsHelper.GetAppsList());
            TalteRexComponentPackage core = TalteRexComponentsHelper.GetCore();
            if (core != null) allComponents.Add(core);

            // Every component receives the same flat dictionary and picks its own keys, with core
            // last. Components that cannot be resolved, or lack a public SaveConfiguration, are
            // skipped.
            foreach (TalteRexComponentPackage comp in allComponents)
            {
                try
                {
                    if (comp == null || string.IsNullOrWhiteSpace(comp.AssemblyName) || string.IsNullOrWhiteSpace(comp.MainFile))
                        continue;

                    System.Reflection.Assembly assembly = ComponentAssemblyHelper.GetComponentAssembly(comp.AssemblyName, comp.Code);
                    if (assembly == null) continue;

                    Type type = assembly.GetType(comp.MainFile);
                    if (type == null) continue;

                    object service = _serviceProvider.GetService(type);
                    if (service == null)
                        service = ServiceResolverHelper.ResolveComponentService(
                            _serviceProvider, comp.Info?.Type ?? string.Empty, type);
                    if (service == null)
                        continue;

                    System.Reflection.MethodInfo method = type.GetMethod("SaveConfiguration",
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.Instance);
                    if (method == null) continue;

                    Console.WriteLine("[Initialization] Deferred SaveConfiguration → " + comp.Code);
                    object result = method.Invoke(service, [flatConfigs]);

                    // A non-APIResult return is ignored. The first failing result stops the pass
                    // and is returned.
                    if (result is APIResult apiResult3)
                    {
                        if (!apiResult3.Success) return apiResult3;
                    }
                }
                catch (Exception ex)
                {
                    // Reflection wraps the component's exception, so the inner message is the one
                    // reported.
                    string detail = ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null
                        ? tie.InnerException.Message
                        : ex.Message;
                    Console.WriteLine("[Initialization] Deferred SaveConfiguration failed for " + comp?.Code + ": " + detail);
                    return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(
                        "Failed to save configuration for component " + comp?.Code + ": " + detail);
                }
            }

            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        private static async Task ResolveComponentWithDependencies(
            TalteRexComponentPackage componentPackage,
            HashSet<string> visited,
            List<TalteRexComponentPackage> ordered)
        {
            if (componentPackage == null)
                return;

            // Codes already placed, or being placed further up the recursion, are skipped; this
            // also stops dependency cycles.
            if (visited.Contains(componentPackage.Code))
                return;

            // Visited is marked before recursing, so with A needing B and B needing A, starting
            // from A gives B then A.
            visited.Add(componentPackage.Code);

            var deps = componentPackage.Dependencies;
            // Providers do not pull in plugin dependencies, so a provider that names a plugin can
            // be placed before that plugin.
            bool skipPluginDependencies = string.Equals(componentPackage.Info?.Type, "PROVIDER", StringComparison.OrdinalIgnoreCase);

            async Task Process(IEnumerable<TalteRexComponentDependencyReference> dependencies, Func<string, TalteRexComponentPackage> finder)
            {
                if (dependencies == null) return;
                foreach (var dependency in dependencies)
                {
                    // Dependency lookups search the loaded package lists by exact code, while
                    // visited ignores case.
                    var resolved = finder(dependency.Code);
                    if (resolved != null)
                    {
                        await ResolveComponentWithDependencies(resolved, visited, ordered);
                    }
                    else
                    {
                        // A dependency that is not loaded is logged and ignored, and the component
                        // is still placed.
                        Console.WriteLine("[DependencyResolver] WARNING: Dependency not found: " + dependency.Code);
                    }
                }
            }

            // Order inside one component: mandatory providers, mandatory plugins, optional
            // providers, optional plugins. Each is placed before the component itself.
            await Process(
                deps?.Mandatory?.Providers,
                c =>
                {
                    var providers = TalteRexComponentsHelper.GetComponentsCollection().Providers;
                    return providers?.FirstOrDefault(p => p.Code == c);
                }
            );

            if (!skipPluginDependencies)
            {
                await Process(
                    deps?.Mandatory?.Plugins,
                    c =>
                    {
                        var plugins = TalteRexComponentsHelper.GetComponentsCollection().Plugins;
                        return plugins?.FirstOrDefault(p => p.Code == c);
                    }
                );
            }

            await Process(
                deps?.Optional?.Providers,
                c =>
                {
                    var providers = TalteRexComponentsHelper.GetComponentsCollection().Providers;
                    return providers?.FirstOrDefault(p => p.Code == c);
                }
            );

            if (!skipPluginDependencies)
            {
                await Process(
                    deps?.Optional?.Plugins,
                    c =>
                    {
                        var plugins = TalteRexComponentsHelper.GetComponentsCollection().Plugins;
                        return plugins?.FirstOrDefault(p => p.Code == c);
                    }
                );
            }

            // Post-order: the component is added only after everything it depends on, so the list
            // runs from dependencies to dependents.
            ordered.Add(componentPackage);
        }

        private async Task<APIResult> ExecuteInstallPhase(TalteRexComponentPackage componentPackage, OBROVIKInstallationPhase phase, Dictionary<string, object> user)
        {
            // A missing assembly returns a bare APIResult with default fields, while a missing
            // type returns INVALID_COMPONENT_TYPE.
            System.Reflection.Assembly assembly = ComponentAssemblyHelper.GetComponentAssembly(componentPackage.AssemblyName, componentPackage.Code);
            if (assembly == null)
                return new APIResult();

            Type type = assembly.GetType(componentPackage.MainFile);
            if (type == null)
                return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult();

            object service = _serviceProvider.GetService(type);
            // An unresolvable service, or a service that is not a workspace component, throws
            // instead of returning. InstallComponents and the reconcile loop catch it.
            if (service == null)
                service = ServiceResolverHelper.ResolveComponentService(
                    _serviceProvider, componentPackage.Info?.Type ?? string.Empty, type)
                    ?? throw new TalteRexException(ErrorCodes.Get().Core().INSTANCE_NOT_FOUND);

            if (service is not ITalteRexComponent component)
                throw new TalteRexException(ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE);

            return await component.Install(phase, _componentContext, user);
        }

        public APIResult GetInstalledPlugins()
        {
            List<TalteRexComponentPackage> plugins = TalteRexComponentsHelper.GetPluginsList();
            // Only codes are returned, in the helper's list order, and the same holds for
            // providers and apps below.
            return new APIResult { Success = true, Message = "PLUGINS_FETCHED", Data = plugins.Select(x => x.Code).ToList() };
        }

        public APIResult GetInstalledProviders()
        {
            List<TalteRexComponentPackage> providers = TalteRexComponentsHelper.GetProvidersList();
            return new APIResult { Success = true, Message = "PROVIDERS_FETCHED", Data = providers.Select(x => x.Code).ToList() };
        }

        public APIResult GetInstalledApps()
        {
            List<TalteRexComponentPackage> apps = TalteRexComponentsHelper.GetAppsList();
            return new APIResult { Success = true, Message = "APPS_FETCHED", Data = apps.Select(x => x.Code).ToList() };
        }

        // Themes installed on this instance, optionally filtered by target.
        public APIResult GetInstalledThemes(object obj)
        {
            string target = null;
            // A payload that cannot be read is treated as having no target.
            try { target = obj.DeserializeSingleValue<GetInstalledThemesModel>()?.Target; } catch { }
            return new APIResult { Success = true, Message = "THEMES_FETCHED", Data = ThemePackageHelper.Describe(target) };
        }

        public async Task<APIResult> PreIsInitialized(object obj)
        {
            string targetActionName;
            // The payload must be a string dictionary naming the action; any other shape is
            // reported as an unknown action.
            Dictionary<string, string> dict = obj as Dictionary<string, string>;

            if (dict == null || !dict.TryGetValue("Action", out targetActionName))
                return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult("");

            // The action name is matched with case.
            TalteRexComponentAction entry = _componentContext.GetAllActions()
                .FirstOrDefault(x => x.Name.Equals(targetActionName, StringComparison.InvariantCulture));

            if (entry == null)
                return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult("");

            // Core's own actions skip the check, except the home action. The home action and every
            // other component's actions return the IsInitialized result.
            if (entry.Name != "OBROVIK_CORE_GET_HOME" && entry.AssemblyName == "TalteRex.Core.dll")
                return SuccessCodes.Get().Core().NO_NEED_TO_CHECK_INITIALIZATION.GetAPIResult();

            APIResult isInitialized = await IsInitialized();

            return isInitialized;
        }

        private static object GetWorkspaceValue(Dictionary<string, object> workspaceData, string key)
        {
            // A missing key gives null, so the plan fields are always present in the response.
            return workspaceData.TryGetValue(key, out object value) ? value : null;
        }

        /// <summary>
        /// Standalone instances reconcile the packages on disk with the recorded versions at startup:
        /// new packages run their install phases, downgrades are only recorded, and upgrades run
        /// their update scripts before the new version is recorded.
        /// </summary>
        public async Task ReconcileLocalPackagesAsync()
        {
            // Only standalone instances reconcile. Other instances return at once.
            if (!StandaloneMode.IsActive) return;

            var collection = TalteRexComponentsHelper.GetComponentsCollection();
            var all = new List<TalteRexComponentPackage>();
            if (collection.Core != null) all.Add(collection.Core);
            all.AddRange(collection.Providers ?? []);
            all.AddRange(collection.Plugins ?? []);
            all.AddRange(collection.Apps ?? []);

            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ordered = new List<TalteRexComponentPackage>();
            // Dependency order means providers are installed or updated before what uses them.
            foreach (var component in all)
            {
                await ResolveComponentWithDependencies(component, visited, ordered);
            }

            // The recorded root user id is passed to install phases as Id, and is blank when none
            // is recorded.
            string rootUserId = (string)await _componentContext.Config.GetConfig(this.GetCode(), "OBROVIK_ROOT_USER_ID").ConfigureAwait(false) ?? "";
            var user = new Dictionary<string, object> { { "Id", rootUserId } };

            var registry = _serviceProvider.GetService<TalteRex.Core.Interfaces.IComponentRegistry>();

            foreach (var comp in ordered)
            {
                string code = comp.Code;
                string diskVersion = comp.Version ?? "";
                string type = comp.Info?.Type;
                try
                {
                    string installedVersion = InstalledComponentsStore.GetVersion(_serviceProvider, code);

                    // With no recorded version, a new package runs every install phase and is
                    // recorded only on success, so a failed package is tried again the next time
                    // this runs.
                    if (string.IsNullOrWhiteSpace(installedVersion))
                    {
                        Console.WriteLine($"[Standalone] {code}@{diskVersion} is new on disk — running install phases");
                        APIResult installResult = await RunLocalInstallPhases(comp, registry?.GetComponent(code), user);
                        if (!installResult.Success)
                        {
                            Console.WriteLine($"[Standalone] {code} install failed: {installResult.ErrorCode} {installResult.Message}");
                            continue;
                        }
                        InstalledComponentsStore.Upsert(_serviceProvider, code, diskVersion, type);
                        continue;
                    }

                    // Equal versions are skipped. A null comparison, for versions the helper
                    // cannot compare, with different text falls through to the upgrade path below.
                    int? comparison = ComponentCompatibilityHelper.CompareVersions(diskVersion, installedVersion);
                    if (comparison == 0 || string.Equals(diskVersion, installedVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A downgrade only records the disk version; no update scripts run.
                    if (comparison is < 0)
                    {
                        InstalledComponentsStore.Upsert(_serviceProvider, code, diskVersion, type);
                        Console.WriteLine($"[Standalone] {code} rolled back {installedVersion} → {diskVersion} (version recorded, no update scripts)");
                        continue;
                    }

                    Console.WriteLine($"[Standalone] {code} updated {installedVersion} → {diskVersion} — running InstallUpdate");
                    var existing = registry?.GetComponent(code);
                    // Without a live instance and context, the new version is recorded with no
                    // scripts run. A failure counts only when it carries an error code; a failed
                    // result with no code is still recorded.
                    if (existing?.ComponentInstance is TalteRex.Abstractions.Core.ITalteRexComponent instance
                        && existing.ComponentContext != null)
                    {
                        APIResult updateResult;
                        // Update scripts run inside a system data scope for core, which ends when
                        // the using block ends.
                        using (CoreDataScope.EnterSystemForCore(_serviceProvider, $"update {code}"))
                        {
                            updateResult = await instance.InstallUpdate(
                                existing.ComponentContext, installedVersion, diskVersion);
                        }
                        if (!updateResult.Success && !string.IsNullOrWhiteSpace(updateResult.ErrorCode))
                        {
                            Console.WriteLine($"[Standalone] {code} InstallUpdate failed: {updateResult.ErrorCode} {updateResult.Message} — version left at {installedVersion}; retried on next boot");
                            continue;
                        }
                    }
                    InstalledComponentsStore.Upsert(_serviceProvider, code, diskVersion, type);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Standalone] Reconcile {code} failed: {ex.Message}");
                }
            }

            // Refreshed once after all components, so the store reflects every recorded version.
            ComponentStore.Refresh();
        }

        /// <summary>
        /// Runs the update scripts the last registry apply left pending, now that the packages are
        /// loaded and component data is available.
        /// </summary>
        public async Task RunPendingUpdateScriptsAsync()
        {
            // Maps each component code to the version its update scripts start from. An empty map
            // means there is nothing to do.
            Dictionary<string, string> pending = await PendingUpdateScriptsStore.ReadAsync(_componentContext.Config).ConfigureAwait(false);
            if (pending.Count == 0) return;

            var collection = TalteRexComponentsHelper.GetComponentsCollection();
            var all = new List<TalteRexComponentPackage>();
            if (collection.Core != null) all.Add(collection.Core);
            all.AddRange(collection.Providers ?? []);
            all.AddRange(collection.Plugins ?? []);
            all.AddRange(collection.Apps ?? []);

            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ordered = new List<TalteRexComponentPackage>();
            foreach (var component in all)
            {
                await ResolveComponentWithDependencies(component, visited, ordered);
            }
            // Dependency order is kept, but only pending components remain. Pending codes with no
            // package on disk are never processed and stay pending.
            ordered = ordered.Where(p => pending.ContainsKey(p.Code)).ToList();

            var registry = _serviceProvider.GetService<TalteRex.Core.Interfaces.IComponentRegistry>();

            // Entries that fail get one more pass; those still failing stay pending and are
            // retried on the next boot.
            for (int pass = 0; pass < 2 && ordered.Count > 0; pass++)
            {
                // Each pass retries only what failed in the previous pass, in the same order.
                var failed = new List<TalteRexComponentPackage>();
                foreach (var package in ordered)
                {
                    string code = package.Code;
                    string from = pending[code];
                    // The target version is the recorded one, falling back to the package's own
                    // version and then to empty.
                    string to = InstalledComponentsStore.GetVersion(_serviceProvider, code) ?? package.Version ?? "";
                    try
                    {
                        Console.WriteLine($"[Core] {code}: running the update scripts left for the restart ({from} → {to})");
                        var contextInfo = registry?.GetComponent(code);
                        if (contextInfo?.ComponentInstance is TalteRex.Abstractions.Core.ITalteRexComponent instance
                            && contextInfo.ComponentContext != null)
                        {
                            APIResult scriptsResult;
                            using (CoreDataScope.EnterSystemForCore(_serviceProvider, $"update {code}"))
                            {
                                scriptsResult = await instance.InstallUpdate(contextInfo.ComponentContext, from, to);
                            }
                            // As in reconcile, only a failure with an error code keeps the entry
                            // pending.
                            if (!scriptsResult.Success && !string.IsNullOrWhiteSpace(scriptsResult.ErrorCode))
                            {
                                Console.WriteLine($"[Core] {code} update scripts failed: {scriptsResult.ErrorCode} {scriptsResult.Message}");
                                failed.Add(package);
                                continue;
                            }
                        }

                        // The pending entry is removed even when there is no live instance to run
                        // scripts on.
                        await PendingUpdateScriptsStore.RemoveAsync(_componentContext.Config, code).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[Core] {code} update scripts failed: {ex.Message}");
                        failed.Add(package);
                    }
                }
                ordered = failed;
            }

            // Whatever failed both passes stays in the pending store for the next run.
            if (ordered.Count > 0)
            {
                Console.WriteLine("[Core] Update scripts still pending, retried on the next boot: "
                    + string.Join(", ", ordered.Select(p => p.Code)));
            }

            ComponentStore.Refresh();
        }

        private static Core.Models.ComponentsResult BuildOnDiskComponentsResult()
        {
            // Same shape as the registry catalog, but every package on disk is marked required and
            // core is not listed.
            TalteRex.Core.Models.ComponentInfo ToInfo(TalteRexComponentPackage manifest) => new()
            {
                Name = manifest.Name,
                Code = manifest.Code,
                Version = manifest.Version,
                Dependencies = manifest.Dependencies ?? new TalteRexComponentDependencies(),
                Parameters = manifest.Parameters ?? [],
                IsRequired = true
            };

            var collection = TalteRexComponentsHelper.GetComponentsCollection();
            var result = new Core.Models.ComponentsResult();
            foreach (var provider in collection.Providers ?? [])
            {
                result.Providers.Add(ToInfo(provider));
            }
            foreach (var plugin in collection.Plugins ?? [])
            {
                var info = ToInfo(plugin);
                info.Provider = plugin.Provider ?? string.Empty;
                result.Plugins.Add(info);
            }
            foreach (var app in collection.Apps ?? [])
            {
                result.Applications.Add(ToInfo(app));
            }
            return result;
        }

        private async Task<APIResult> RunLocalInstallPhases(
            TalteRexComponentPackage package,
            Core.Models.ComponentContextInfo contextInfo,
            Dictionary<string, object> user)
        {
            // Runs every value of the phase enum in Enum.GetValues order, which is ascending
            // underlying value, and stops at the first failure.
            foreach (OBROVIKInstallationPhase phase in Enum.GetValues<OBROVIKInstallationPhase>())
            {
                // The live instance in the contextInfo is directly callable with the phase; the
                // assembly path is the fallback when the live instance is missing.
                APIResult result;
                // The live instance from the registry is called directly; otherwise the package is
                // resolved again by reflection.
                if (contextInfo?.ComponentInstance is Abstractions.Core.ITalteRexComponent liveInstance
                    && contextInfo.ComponentContext != null)
                {
                    result = await liveInstance.Install(phase, contextInfo.ComponentContext, user);
                }
                else
                {
                    result = await ExecuteInstallPhase(package, phase, user);
                }

                if (!result.Success)
                {
                    return result;
                }
            }
            return new APIResult { Success = true };
        }
    }
}
