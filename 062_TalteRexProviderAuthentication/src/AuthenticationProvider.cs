/*
 * Installs, removes and updates the authentication provider's collections, and stores its sign-in
 * and sign-up settings. Install and UnInstall are driven phase by phase, and each phase stops at
 * the first failed database action and returns that failure. Install creates the users collection
 * and root user first, then the remaining collections, then registers every collection and seeds
 * roles, a profile, an organization and organization roles. SaveConfiguration normalizes each
 * setting and writes it under the provider code, blocking on every write. InstallUpdate hands a
 * fixed version list to UpdateScriptRange, which calls back into RunInstallUpdateScript for the
 * migration steps.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Email;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using static TalteRex.Provider.Authentication.Constants.AuthenticationProviderRoles;
using static TalteRex.Provider.Authentication.Extensions.AuthenticationProviderOBROVIKConfigurationExtension;
using System.Collections.Generic;

#nullable enable

namespace TalteRex.Provider.Authentication;

public partial class AuthenticationProvider : TalteRexProviderBase, IAuthenticationProvider
{
#if false // repeat: the build takes these fields from AuthenticationProvider.Login.cs
    /// <summary>
    /// Install and UnInstall use this field only to read definition files from the installation;
    /// every database action runs through the componentContext passed to the call.
    /// </summary>
    private readonly IComponentContext _componentContext;
    private readonly ILogger<AuthenticationProvider> _logger;
#endif

    /// <summary>
    /// These three definition file names are appended to Install's table list, so each one is
    /// created in the Schema phase and registered in the Data phase.
    /// </summary>
    private const string OrganizationsDefinitionFile = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS.json";
    private const string OrganizationMembersDefinitionFile = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS.json";
    private const string OrganizationInvitationsDefinitionFile = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS.json";
    private const string DefaultOrganizationName = "Default organization";

    public override bool IsRequired => true;

    public override string GetCode()
    {
        return "OBROVIK_PROVIDER_AUTHENTICATION";
    }

    /// <summary>
    /// Builds the seed rows for the Data phase as (collection name, rows) blocks, currently only
    /// the roles collection. Each StandardRoles entry becomes a standard role with an empty Scope
    /// and its Name copied into Description. One extra, non-standard "System Administrator" row is
    /// appended at level 5 with Instance scope. Every call generates fresh Guid Ids, so two calls
    /// never produce matching rows.
    /// </summary>
    private static List<(string Collection, List<Dictionary<string, object>> Data)> BuildInstallData()
    {
        return new List<(string, List<Dictionary<string, object>>)>
        {
            (
                "OBROVIK_PROVIDER_AUTHENTICATION_ROLES",
                StandardRoles
                    .Select(role => new Dictionary<string, object>
                    {
                        { "Id", Guid.NewGuid() },
                        { "Name", role.Name },
                        { "Description", role.Name },
                        { "Level", role.Level },
                        { "IsStandard", true },
                        { "Scope", "" },
                    })
                    .Append(new Dictionary<string, object>
                    {
                        { "Id", Guid.NewGuid() },
                        { "Name", "System Administrator" },
                        { "Description", "Runs the whole instance under the policies root writes for it" },
                        { "Level", 5 },
                        { "IsStandard", false },
                        { "Scope", "Instance" },
                    })
                    .ToList()
            ),
        };
    }

    /// <summary>
    /// Status reports loaded only when at least one provider plugin is registered.
    /// SaveConfiguration takes its default plugin from the same list.
    /// </summary>
    public override void Load()
    {
        if (_componentContext.GetProviderPlugins().Any())
        {
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }
        else
        {
            Status = ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
        }
    }

#if false // repeat: the build takes TestConfiguration from AuthenticationProvider.OrganizationBilling.cs
    /// <summary>
    /// Always returns a new APIResult; the configs argument is never inspected.
    /// </summary>
    public override async Task<APIResult> TestConfiguration(Dictionary<string, object> configs)
    {
        return await Task.FromResult(new APIResult());
    }
#endif

    /// <summary>
    /// Every setting is read by its OBROVIKConfiguration key, normalized, and written synchronously
    /// under this provider's code, so a missing key still stores a default. A null configs is
    /// treated as empty, which writes all defaults and leaves the default organization untouched.
    /// Exceptions from SetConfig propagate, because nothing here catches them.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        configs ??= new Dictionary<string, object>();

        // A missing or blank cron falls back to "0 0 * * *", which in five-field cron runs once a
        // day at minute 0 of hour 0.
        var authCronKey = OBROVIKConfiguration.Get().Provider().Authentication().AuthenticationProviderAutoCleanOldSessionsCron;
        var authCron = configs.GetValueOrDefault(authCronKey)?.ToString();
        _componentContext.Config
            .SetConfig(GetCode(), authCronKey, string.IsNullOrWhiteSpace(authCron) ? "0 0 * * *" : authCron)
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();

        var defaultPluginKey = OBROVIKConfiguration.Get().Provider().Authentication().AuthenticationProviderDefaultPlugin;
        var defaultPlugin = configs.GetValueOrDefault(defaultPluginKey)?.ToString();
        // A blank value stores the code of the first registered provider plugin.
        if (string.IsNullOrWhiteSpace(defaultPlugin) && !_componentContext.GetProviderPlugins().Any())
        {
            return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
        }
        _componentContext.Config
            .SetConfig(GetCode(), defaultPluginKey, string.IsNullOrWhiteSpace(defaultPlugin) ? _componentContext.GetProviderPlugins().First().GetCode() : defaultPlugin)
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();

        var useExternalKey = OBROVIKConfiguration.Get().Provider().Authentication().AuthenticationProviderUseExternal;
        var useExternal = configs.GetValueOrDefault(useExternalKey)?.ToString();
        // Only text that bool.TryParse reads as true, such as "true" or "True", stores "true".
        // "yes", "1" or a missing key all store "false".
        _componentContext.Config
            .SetConfig(GetCode(), useExternalKey, bool.TryParse(useExternal, out var parsedUseExternal) && parsedUseExternal ? "true" : "false")
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();

        var useExternalUrlKey = OBROVIKConfiguration.Get().Provider().Authentication().AuthenticationProviderUseExternalUrl;
        var useExternalUrl = configs.GetValueOrDefault(useExternalUrlKey)?.ToString();
        // The URL is trimmed and otherwise stored as given, and a missing value becomes an empty
        // string.
        _componentContext.Config
            .SetConfig(GetCode(), useExternalUrlKey, useExternalUrl?.Trim() ?? "")
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();

        var defaultSignupRoleKey = OBROVIKConfiguration.Get().Provider().Authentication().AuthenticationProviderDefaultRoleOnSignup;
        var defaultSignupRole = configs.GetValueOrDefault(defaultSignupRoleKey)?.ToString();
        // A blank value falls back to the Id of the role named "User". That Id is an empty string
        // if the lookup fails. Any other value is trimmed and stored without checking that it
        // names an existing role.
        _componentContext.Config
            .SetConfig(GetCode(), defaultSignupRoleKey, string.IsNullOrWhiteSpace(defaultSignupRole) ? FindRoleIdByName("User") : defaultSignupRole.Trim())
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();

        var verificationKey = OBROVIKConfiguration.Get().Provider().Authentication().AuthenticationProviderEmailVerification;
        var verification = configs.GetValueOrDefault(verificationKey)?.ToString();
        // Uses the same strict true/false normalization as the external-sign-in flag above.
        _componentContext.Config
            .SetConfig(GetCode(), verificationKey, bool.TryParse(verification, out var parsedVerification) && parsedVerification ? "true" : "false")
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();

        var disableSignupKey = OBROVIKConfiguration.Get().Provider().Authentication().AuthenticationProviderDisableSignup;
        var disableSignup = configs.GetValueOrDefault(disableSignupKey)?.ToString();
        // Uses the same rule: anything other than a parseable true stores "false".
        _componentContext.Config
            .SetConfig(GetCode(), disableSignupKey, bool.TryParse(disableSignup, out var parsedDisableSignup) && parsedDisableSignup ? "true" : "false")
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();

        var defaultOrganizationKey = OBROVIKConfiguration.Get().Provider().Authentication().AuthenticationProviderDefaultOrganization;
        // The default organization is changed only when the value parses as a non-empty Guid.
        // Otherwise nothing is written for this key and the current default stays.
        if (Guid.TryParse(configs.GetValueOrDefault(defaultOrganizationKey)?.ToString(), out var chosenDefaultOrganizationId) && chosenDefaultOrganizationId != Guid.Empty)
        {
            MoveDefaultOrganizationFlagAsync(chosenDefaultOrganizationId).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Loads every role record through the GetRecords action, blocking on it, and matches Name
    /// ignoring case. For example, "user" finds a role stored as "User". When several roles share
    /// the name, the first returned wins.
    /// </summary>
    private string FindRoleIdByName(string roleName)
    {
        var rolesResult = _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel { Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES" }
        }, null).ConfigureAwait(false).GetAwaiter().GetResult();

        // A failed action, or data that is not a list of dictionaries, yields an empty string
        // rather than an exception.
        if (!rolesResult.Success || rolesResult.Data is not List<Dictionary<string, object>> roles)
        {
            return "";
        }

        var matchedRole = roles.FirstOrDefault(r =>
            string.Equals(r.GetValueOrDefault("Name")?.ToString(), roleName, StringComparison.OrdinalIgnoreCase));

        // A matched role without an Id also yields an empty string.
        return matchedRole?.GetValueOrDefault("Id")?.ToString() ?? "";
    }

    /// <summary>
    /// Runs one installation phase per call: PreInstall, Schema and Data in that order. Any
    /// exception is caught and returned as a generic error carrying the exception message.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        try
        {
            var providerCode = GetCode();

            // Lists definition file names, not collection names, in creation order with USERS
            // first. UnInstall's list holds the same collections in exactly the reverse order.
            var tables = new List<string>
            {
                "OBROVIK_PROVIDER_AUTHENTICATION_USERS.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_ROLES.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_AUTH_AUDIT_LOG.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_KNOWN_DEVICES.json",
                OrganizationsDefinitionFile,
                OrganizationMembersDefinitionFile,
                OrganizationInvitationsDefinitionFile
            };
            // PreInstall creates only the users collection and then the root user from the supplied
            // user dictionary, so a root account exists before any other collection.
            if (phase == OBROVIKInstallationPhase.PreInstall)
            {
                var usersDefinition = _componentContext.Storage.ReadFileFromInstallation("OBROVIK_PROVIDER_AUTHENTICATION_USERS.json");
                var createUserResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                    Data = new CreateCollectionUsingDefinitionFileObjectModel()
                    {
                        CollectionDefinition = usersDefinition
                    }
                }, null);

                if (createUserResult.Success == false)
                {
                    return createUserResult;
                }

                var rootUserCreated = await CreateRootUser(user, componentContext);
                if (rootUserCreated.Success == false)
                {
                    return rootUserCreated;
                }

                return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKInstallationPhase.Schema)
            {
                // USERS is skipped because PreInstall already created it. If a later table fails,
                // the collections created before it remain.
                foreach (var table in tables)
                {
                    if (table == "OBROVIK_PROVIDER_AUTHENTICATION_USERS.json")
                        continue;
                    var definition = _componentContext.Storage.ReadFileFromInstallation(table);

                    var schemaResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel()
                        {
                            CollectionDefinition = definition
                        }
                    }, null);

                    if (schemaResult.Success == false)
                    {
                        return schemaResult;
                    }

                }

                return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKInstallationPhase.Data)
            {
                // Unlike Schema, this loop also registers USERS, so all fourteen definitions get
                // collection information.
                foreach (var table in tables)
                {
                    var definition = _componentContext.Storage.ReadFileFromInstallation(table);

                    var insertCollectionResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel()
                        {
                            CollectionDefinition = definition
                        }
                    }, null);

                    if (insertCollectionResult.Success == false)
                    {
                        return insertCollectionResult;
                    }
                }

                // Records are attributed to the installing user's Id. A Guid is taken as-is and a
                // string in Guid form is parsed. A missing, null or non-Guid value, such as the
                // number 42, leaves Guid.Empty.
                Guid userId = Guid.Empty;
                if (user != null && user.TryGetValue("Id", out var userIdValue) && userIdValue != null)
                {
                    if (userIdValue is Guid userIdGuid)
                    {
                        userId = userIdGuid;
                    }
                    else if (Guid.TryParse(userIdValue.ToString(), out var userIdParsed))
                    {
                        userId = userIdParsed;
                    }
                }

                // Seeds the role rows from BuildInstallData, attributed to the resolved user Id.
                foreach (var block in BuildInstallData())
                {
                    var dataResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                        Data = new InsertMutipleRecordsModel()
                        {
                            Collection = block.Collection,
                            Data = block.Data,
                            UserId = userId,
                        }
                    }, null);

                    if (dataResult.Success == false)
                    {
                        return dataResult;
                    }
                }

                // Serializing an empty dictionary gives "{}", so the profile starts with empty
                // theme data.
                var initialThemeData = JsonConvert.SerializeObject(new Dictionary<string, object>());
                var profileDict = new Dictionary<string, object>
                {
                    { "User", userId },
                    { "ThemeData", initialThemeData }
                };

                // The profile is linked to the resolved user Id, which is Guid.Empty when none
                // could be resolved. A failed insert ends the phase with that result.
                var profileResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES",
                        Data = profileDict,
                        UserId = userId
                    }
                }, null);

                if (profileResult.Success == false)
                {
                    return profileResult;
                }

                // The default organization is ensured before the organization roles, and either
                // failure ends the phase with that result.
                var organizationResult = await EnsureDefaultOrganizationAsync(componentContext, userId);
                if (organizationResult.Success == false)
                {
                    return organizationResult;
                }

                var rolesAsEntitiesResult = await EnsureOrganizationRolesAsync(componentContext);
                if (rolesAsEntitiesResult.Success == false)
                {
                    return rolesAsEntitiesResult;
                }

                return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
            }

            // Any other phase value does no work and reports the component as installed.
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Reverses Install phase by phase: PreUninstall only acknowledges, Data unregisters collections,
    /// Schema drops them, and PostUninstall drops USERS. Exceptions become the same generic error that
    /// Install returns.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            // Collection names without the .json suffix, ordered as the exact reverse of Install's
            // list so organizations and dependent user tables go before ROLES and USERS.
            var tables = new List<string>
            {
                "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS",
                "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS",
                "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_KNOWN_DEVICES",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                "OBROVIK_PROVIDER_AUTHENTICATION_AUTH_AUDIT_LOG",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES",
                "OBROVIK_PROVIDER_AUTHENTICATION_ROLES",
                "OBROVIK_PROVIDER_AUTHENTICATION_USERS"
            };

            var providerCode = GetCode();

            if (phase == OBROVIKUnInstallationPhase.PreUninstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKUnInstallationPhase.Data)
            {
                // Removes each collection's registered information under this provider's code,
                // stopping at the first failure.
                foreach (var table in tables)
                {
                    var removeCollectionInformationResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                        Data = new DeleteCollectionInformationModel()
                        {
                            Code = providerCode,
                            CollectionName = table
                        }
                    }, null);

                    if (removeCollectionInformationResult.Success == false)
                    {
                        return removeCollectionInformationResult;
                    }
                }

                return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKUnInstallationPhase.Schema)
            {
                // Drops every collection in the list, USERS included.
                foreach (var table in tables)
                {
                    var removeCollectionResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollection,
                        Data = new DeleteCollectionModel()
                        {
                            Collection = table
                        }
                    }, null);

                    if (removeCollectionResult.Success == false)
                    {
                        return removeCollectionResult;
                    }
                }

                return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKUnInstallationPhase.PostUninstall)
            {
                // PostUninstall drops USERS on its own, mirroring Install, where the PreInstall phase
                // is the one that created it.
                var removeCollectionResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().DeleteCollection,
                    Data = new DeleteCollectionModel()
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS"
                    }
                }, null);

                if (removeCollectionResult.Success == false)
                {
                    return removeCollectionResult;
                }
            }

            // Reached after a successful PostUninstall phase, or for any phase value not handled
            // above.
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
    {
        // DeclareIsolationAsync is awaited before any version script runs, and its result is not
        // used.
        await DeclareIsolationAsync(componentContext);
        // The version list is ascending and must match the cases in RunInstallUpdateScript. A
        // listed version without a case falls to that switch's default and succeeds without doing
        // any work.
        return await UpdateScriptRange.RunAsync(currentVersion, targetVersion, new[]
        {
            "0.0.31",
            "0.0.32",
            "0.0.33",
            "0.0.35",
            "0.0.36",
            "0.0.37",
            "0.0.39",
        }, version => RunInstallUpdateScript(componentContext, version));
    }

    /// <summary>
    /// Maps one version string, matched exactly, to its migration and returns that migration's
    /// result. An unknown version, such as "0.0.34", returns VERSION_UPDATED without changing any
    /// data.
    /// </summary>
    public async Task<APIResult> RunInstallUpdateScript(IComponentContext componentContext, string version)
    {
        switch (version)
        {
            case "0.0.31":
                return await MigrateToOrganizationsAsync(componentContext);
            case "0.0.32":
                return await MigrateToOrganizationRolesAsync(componentContext);
            case "0.0.33":
                return await AddOrganizationPlanAsync(componentContext);
            case "0.0.35":
                return await AddOrganizationPlanStatusAsync(componentContext);
            case "0.0.36":
                return await AddSystemAdministratorRoleAsync(componentContext);
            case "0.0.37":
                return await AddOrganizationRestrictedMembersAsync(componentContext);
            case "0.0.39":
                return await AddOrganizationIsShadowAsync(componentContext);
            default:
                return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
        }
    }   // RunInstallUpdateScript
}
