/*
 * Exposes workspace component management as app actions. GetCollection lists every installed app,
 * plugin, provider and the core component, with a per-type read permission and a frontend module
 * URL for each. The install, update, uninstall and configuration methods deserialize an untyped
 * payload into a model through ActionHelper and forward it to the component context's
 * ManageWorkspace. GetConfigurationOptions turns Users or Roles records fetched through the
 * database GetRecords action into select options. The lifecycle overrides return fixed success
 * results. The methods share the HTTP context accessor, used for the request's Origin header, and
 * the component context, which the constructor requires.
 */
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.WorkspaceManager.Extension;
using TalteRex.App.WorkspaceManager.Interfaces;
using TalteRex.App.WorkspaceManager.Models;

namespace TalteRex.App.WorkspaceManager;

public class WorkspaceManagerApp : TalteRexAppBase, IWorkspaceManagerApp
{
    /// <summary>
    /// Read only by GetCollection, to take the Origin header when it builds module URLs for apps,
    /// plugins and providers.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor;
    /// <summary>
    /// Supplies the component collection, the action runner and ManageWorkspace; the constructor
    /// guarantees it is non-null.
    /// </summary>
    private readonly IComponentContext _componentContext;

    public override string GetCode()
    {
        return "OBROVIK_APP_WORKSPACE_MANAGER";
    }

    /// <summary>
    /// Only sets Status to the shared component-loaded result; no other state is prepared here.
    /// </summary>
    public override void Load()
    {
        Status = TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult();

    }

    /// <summary>
    /// Reports validation success for any dictionary, including an empty one, without reading its
    /// entries.
    /// </summary>
    public override Task<APIResult> TestConfiguration(Dictionary<string, object> configs)
    {
        return Task.FromResult(CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult());
    }

    /// <summary>
    /// Returns the set-successfully result without storing or reading the supplied entries.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Returns the installed result for every phase, context and user; the catch only covers
    /// building that result.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
    {
        try
        {
            return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_INSTALLED.GetAPIResult();

        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// A null componentContext fails fast with InvalidOperationException, while contextAccessor is
    /// stored as given.
    /// </summary>
    public WorkspaceManagerApp(
        IHttpContextAccessor contextAccessor,
        IComponentContext componentContext
    )
    {
        _contextAccessor = contextAccessor;
        _componentContext = componentContext ?? throw new InvalidOperationException(
            "ComponentContext is required"
        );
    }

    /// <summary>
    /// Fetches all components, runs three authorization lookups at once, and then flattens apps,
    /// plugins, providers and finally core into one list returned under HOME_LOADED. A
    /// TalteRexException keeps its own result; any other exception becomes GENERIC carrying the
    /// exception message.
    /// </summary>
    public async Task<APIResult> GetCollection()
    {
        try
        {
            var context = _contextAccessor.HttpContext;
            TalteRexComponentCollection components = _componentContext.GetAllComponents();
            // If components is null, each null-conditional count concatenates as an empty string,
            // so the log reads " Apps,  Plugins,  Providers".
            Console.WriteLine("Components Retrieved: " + components?.Apps?.Count + " Apps, " + 
                             components?.Plugins?.Count + " Plugins, " + 
                             components?.Providers?.Count + " Providers");
            Console.WriteLine("Components: " + components?.ToString());
            var componentList = new List<object>();

            // Apps are checked against the Component resource type, while plugins and providers
            // each get their own request below.
            TalteRexComponentActionRequest permissionsRequest = new TalteRexComponentActionRequest
            {
                Action = AuthorizationProviderActionsExtension.Authorization(ProviderActionsExtension.Provider(Actions.Get())).GetAuthorizationByResourceType,
                Data = new GetAuthorizationByResourceTypeModel
                {
                    ResourceType = ResourceType.Component
                }
            };
            TalteRexComponentActionRequest pluginPermissionsRequest = new TalteRexComponentActionRequest
            {
                Action = AuthorizationProviderActionsExtension.Authorization(ProviderActionsExtension.Provider(Actions.Get())).GetAuthorizationByResourceType,
                Data = new GetAuthorizationByResourceTypeModel
                {
                    ResourceType = ResourceType.Plugin
                }
            };
            TalteRexComponentActionRequest providerPermissionsRequest = new TalteRexComponentActionRequest
            {
                Action = AuthorizationProviderActionsExtension.Authorization(ProviderActionsExtension.Provider(Actions.Get())).GetAuthorizationByResourceType,
                Data = new GetAuthorizationByResourceTypeModel
                {
                    ResourceType = ResourceType.Provider
                }
            };

            // Task.WhenAll returns results in argument order, so index 0 is apps, 1 is plugins and
            // 2 is providers; the casts below rely on that order.
            APIResult[] results = await Task.WhenAll(
                _componentContext.Actions.RunAction(permissionsRequest),
                _componentContext.Actions.RunAction(pluginPermissionsRequest),
                _componentContext.Actions.RunAction(providerPermissionsRequest)
            );

            // The Success flags are not checked here. Any Data that is not a Dictionary<string,
            // AuthorizationPermission> casts to null, which gives every component of that type
            // hasPermission false.
            Dictionary<string, AuthorizationPermission>? permissions =
                results[0].Data as Dictionary<string, AuthorizationPermission>;
            Dictionary<string, AuthorizationPermission>? pluginPermissions =
                results[1].Data as Dictionary<string, AuthorizationPermission>;
            Dictionary<string, AuthorizationPermission>? providerPermissions =
                results[2].Data as Dictionary<string, AuthorizationPermission>;

            // Local helper that captures componentList and appends one anonymous entry per
            // package; its permissions parameter hides the outer apps map.
            void AddComponents(
                List<TalteRexComponentPackage>? list,
                Dictionary<string, AuthorizationPermission>? permissions
            )
            {
                if (list == null) return;

                foreach (TalteRexComponentPackage componentPackage in list)
                {
                    TalteRexComponentInfo? info = componentPackage.Info;
                    List<TalteRexComponentAction>? backendActions = componentPackage?.Backend?.Actions;
                    List<TalteRexComponentParameter>? parameters = componentPackage?.Parameters;
                    TalteRexComponentDependencies? dependencies = componentPackage?.Dependencies;

                    // Packages without Info or with a blank Code are dropped from the result
                    // entirely, not just marked as unpermitted.
                    if (info == null || string.IsNullOrWhiteSpace(componentPackage?.Code)) continue;
                    // True only when a map exists, holds an entry under the package's Code, and
                    // that entry grants Read.
                    bool hasPermission = permissions != null &&
                     permissions.TryGetValue(componentPackage.Code, out var perm) &&
                     perm.Read;

                    string modRemoteUrl = "";
                    // A non-null override wins even when it is an empty string; only null falls
                    // through to the built URL.
                    if (componentPackage?.Frontend?.RemoteUrlOverride != null)
                    {
                        modRemoteUrl = componentPackage?.Frontend?.RemoteUrlOverride ?? "";
                    }
                    else
                    {
                        string componentCode = componentPackage?.Code ?? "";
                        // Pluralizes the lowercased type by appending "s", for example "App"
                        // becomes "apps"; a null Type yields just "s". The code is not lowercased.
                        string componentType = info?.Type?.ToLower() + "s";
                        string origin = _contextAccessor.HttpContext?.Request?.Headers["Origin"].ToString() ?? "";
                        modRemoteUrl = $"{origin}/components/{componentType}/{componentCode}/dist/remoteEntry.js";
                    }


                    // The member names chosen here are the field names each entry in the result
                    // list carries.
                    componentList.Add(
                        new

                        {
                            media = info.Media,
                            icon = info.Icon,
                            label = info.Label,
                            isProtected = componentPackage?.IsProtected,
                            routeSlug = info.RouteSlug,
                            i18n = info.I18n,
                            type = info.Type,
                            tags = info.Tags,
                            provider = componentPackage?.Provider,
                            actions = backendActions,
                            parameters = parameters,
                            frontend = componentPackage?.Frontend,
                            code = componentPackage?.Code,
                            version = componentPackage?.Version,
                            hasPermission = hasPermission,
                            remoteUrl = modRemoteUrl,
                            dependencies = dependencies
                        }
                    );
                }
            }

            // Null groups are replaced by empty lists before the call. Entries are appended in the
            // order apps, plugins, providers, with core added last.
            AddComponents(components?.Apps ?? new List<TalteRexComponentPackage>(), permissions);
            AddComponents(components?.Plugins ?? new List<TalteRexComponentPackage>(), pluginPermissions);
            AddComponents(components?.Providers ?? new List<TalteRexComponentPackage>(), providerPermissions);

            TalteRexComponentPackage? coreComp = components.Core;
            if (coreComp != null)
            {
                // Core modules do not use the request Origin. Unless overridden, the URL is a
                // fixed path built from code and version, and a blank version falls back to
                // "0.0.1"; for example, code "shell" with an empty version ends in
                // "/core/shell/0.0.1/dist/remoteEntry.js".
                string coreRemoteUrl = "";
                if (coreComp?.Frontend?.RemoteUrlOverride != null)
                {
                    coreRemoteUrl = coreComp?.Frontend?.RemoteUrlOverride ?? "";
                }
                else
                {
                    string componentCode = coreComp?.Code ?? "";
                    string version = !string.IsNullOrWhiteSpace(coreComp?.Version) ? coreComp.Version : "0.0.1";
                    coreRemoteUrl = $"https://cdn.example/workspace/components/core/{componentCode}/{version}/dist/remoteEntry.js";
                }
                // The core entry always has hasPermission true without any lookup, and unlike
                // other entries it has no provider field.
                componentList.Add(
                    new
                    {
                        media = coreComp.Info.Media,
                        icon = coreComp.Info.Icon,
                        label = coreComp.Info.Label,
                        isProtected = coreComp.IsProtected,
                        routeSlug = coreComp.Info.RouteSlug,
                        i18n = coreComp.Info.I18n,
                        type = coreComp.Info.Type,
                        tags = coreComp.Info.Tags,
                        actions = coreComp?.Backend?.Actions,
                        parameters = coreComp?.Parameters,
                        dependencies = coreComp?.Dependencies,
                        frontend = coreComp?.Frontend,
                        code = coreComp?.Code,
                        version = coreComp?.Version,
                        hasPermission = true,
                        remoteUrl = coreRemoteUrl
                    }
                );
            }

            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).HOME_LOADED.GetAPIResult(componentList);
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Forwards only code, version and type to ManageWorkspace.Install and returns its result
    /// unchanged. There is no catch, so deserialization or install exceptions reach the caller.
    /// </summary>
    public async Task<APIResult> InstallComponent(object obj)
    {
        InstallComponentModel requestData = ActionHelper.DeserializeSingleValue<InstallComponentModel>(obj);
        return await _componentContext.ManageWorkspace.Install(requestData.Code, requestData.Version, requestData.Type);
    }

    /// <summary>
    /// Like InstallComponent, it passes code, version and type straight to ManageWorkspace.Update
    /// with no local exception handling.
    /// </summary>
    public async Task<APIResult> UpdateComponent(object obj)
    {
        UpdateComponentModel requestData = ActionHelper.DeserializeSingleValue<UpdateComponentModel>(obj);
        return await _componentContext.ManageWorkspace.Update(requestData.Code, requestData.Version, requestData.Type);
    }

    /// <summary>
    /// Passes code and type to ManageWorkspace.Uninstall and returns its result as is; exceptions
    /// propagate.
    /// </summary>
    public async Task<APIResult> UninstallComponent(object obj)
    {
        UninstallComponentModel requestData = ActionHelper.DeserializeSingleValue<UninstallComponentModel>(obj);
        return await _componentContext.ManageWorkspace.Uninstall(requestData.Code, requestData.Type);
    }

    /// <summary>
    /// Returns ManageWorkspace's configuration result unchanged for the given code and type;
    /// exceptions propagate.
    /// </summary>
    public async Task<APIResult> GetConfiguration(object obj)
    {
        GetConfigurationModel requestData = ActionHelper.DeserializeSingleValue<GetConfigurationModel>(obj);
        return await _componentContext.ManageWorkspace.GetConfiguration(requestData.Code, requestData.Type);
    }

    /// <summary>
    /// A failed ManageWorkspace result passes through unchanged, while success is rewrapped under
    /// this app's SET_CONFIGURATION code with the same Data. Every exception, TalteRexException
    /// included, becomes GENERIC with its message.
    /// </summary>
    public async Task<APIResult> SetComponentConfiguration(object obj)
    {
        try
        {
            SetComponentConfigurationModel requestData = ActionHelper.DeserializeSingleValue<SetComponentConfigurationModel>(obj);
            APIResult result = await _componentContext.ManageWorkspace.SetConfiguration(
                requestData.Code,
                requestData.Type,
                requestData.Configuration
            );
            if (!result.Success) return result;
            return WorkspaceManagerAppSuccessCodeExtension.WorkspaceManagerApp(SuccessCodes.Get()).SET_CONFIGURATION
                .GetAPIResult(result.Data);
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Same pattern as SetComponentConfiguration: a failure passes through, success is rewrapped as
    /// TEST_CONFIGURATION keeping Data, and any exception becomes GENERIC.
    /// </summary>
    public async Task<APIResult> TestComponentConfiguration(object obj)
    {
        try
        {
            TestComponentConfigurationModel requestData = ActionHelper.DeserializeSingleValue<TestComponentConfigurationModel>(obj);
            APIResult result = await _componentContext.ManageWorkspace.TestConfiguration(
                requestData.Code,
                requestData.Type,
                requestData.Configuration
            );
            if (!result.Success) return result;
            return WorkspaceManagerAppSuccessCodeExtension.WorkspaceManagerApp(SuccessCodes.Get()).TEST_CONFIGURATION
                .GetAPIResult(result.Data);
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Resolves a named options source into label/value pairs. A blank source is an error,
    /// "ProviderPlugins" gives an empty list, Users and Roles query their collections, and anything
    /// else is rejected.
    /// </summary>
    public async Task<APIResult> GetConfigurationOptions(object obj)
    {
        try
        {
            GetConfigurationOptionsModel requestData = ActionHelper.DeserializeSingleValue<GetConfigurationOptionsModel>(obj);
            // The null-conditionals let a null payload or a null OptionsSource reach the
            // "required" error instead of throwing; surrounding whitespace is trimmed before any
            // comparison.
            string optionsSource = requestData?.OptionsSource?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(optionsSource))
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("OptionsSource is required");
            }

            // Matched case-insensitively, and answered with an empty option list without any
            // database call.
            if (string.Equals(optionsSource, "ProviderPlugins", StringComparison.OrdinalIgnoreCase))
            {
                return WorkspaceManagerAppSuccessCodeExtension.WorkspaceManagerApp(SuccessCodes.Get()).CONFIGURATION_OPTIONS_LOADED
                    .GetAPIResult(new List<SelectableItemDto>());
            }

            // Only Users and Roles map to a collection; an empty string marks the source as
            // unsupported.
            string collection = ResolveOptionsCollection(optionsSource);
            if (string.IsNullOrEmpty(collection))
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("OptionsSource is not supported");
            }

            TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection
                }
            };

            // A failed record fetch is returned as is, so the caller sees the database provider's
            // own error code.
            APIResult recordsResult = await _componentContext.Actions.RunAction(request);
            if (!recordsResult.Success)
            {
                return recordsResult;
            }

            // Data of any other shape is treated as no records, which yields an empty option list
            // rather than an error.
            List<Dictionary<string, object>> records = recordsResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
            List<SelectableItemDto> options = BuildSelectOptions(records);

            return WorkspaceManagerAppSuccessCodeExtension.WorkspaceManagerApp(SuccessCodes.Get()).CONFIGURATION_OPTIONS_LOADED
                .GetAPIResult(options);
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Compares case-insensitively, so "users" and "USERS" both map to the users collection;
    /// unknown sources return an empty string for the caller to check.
    /// </summary>
    private static string ResolveOptionsCollection(string optionsSource)
    {
        if (string.Equals(optionsSource, "Users", StringComparison.OrdinalIgnoreCase))
        {
            return "OBROVIK_PROVIDER_AUTHENTICATION_USERS";
        }

        if (string.Equals(optionsSource, "Roles", StringComparison.OrdinalIgnoreCase))
        {
            return "OBROVIK_PROVIDER_AUTHENTICATION_ROLES";
        }

        return "";
    }

    /// <summary>
    /// Keeps the records' order and skips any record whose Id is missing or blank. The label is the
    /// first non-blank of Fullname, Username, Email, Name, Label, Description and Code, falling
    /// back to the Id. Example: {Id: 7, Fullname: " ", Username: "u1"} gives label "u1" and value
    /// "7".
    /// </summary>
    private static List<SelectableItemDto> BuildSelectOptions(List<Dictionary<string, object>> records)
    {
        var options = new List<SelectableItemDto>();
        foreach (Dictionary<string, object> record in records)
        {
            string id = GetRecordString(record, "Id");
            if (string.IsNullOrWhiteSpace(id)) continue;

            string label = FirstNonEmpty(
                GetRecordString(record, "Fullname"),
                GetRecordString(record, "Username"),
                GetRecordString(record, "Email"),
                GetRecordString(record, "Name"),
                GetRecordString(record, "Label"),
                GetRecordString(record, "Description"),
                GetRecordString(record, "Code"),
                id
            );

            options.Add(new SelectableItemDto
            {
                label = label,
                value = id
            });
        }

        return options;
    }

    /// <summary>
    /// A missing key or a null value gives an empty string; anything else is converted with
    /// ToString and trimmed, so a numeric Id 42 becomes "42".
    /// </summary>
    private static string GetRecordString(Dictionary<string, object> record, string key)
    {
        if (!record.TryGetValue(key, out object? value) || value == null)
        {
            return "";
        }

        return value.ToString()?.Trim() ?? "";
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, or an empty string if none
    /// qualifies. BuildSelectOptions always passes a non-blank Id last, so its labels are never
    /// empty.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }

}
