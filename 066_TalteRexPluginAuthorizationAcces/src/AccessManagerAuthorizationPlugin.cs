/*
 * Installs, removes and serves the access-manager authorization plugin, which keeps its policy
 * data in five database collections (attribute types, attributes, component types, components and
 * policies) and answers authorization questions for the platform. Every database read or write
 * goes through `_componentContext.Actions.RunAction` with a `TalteRexComponentActionRequest`, and
 * each step returns that action's failed `APIResult` as soon as one appears. `Install` and
 * `UnInstall` are driven phase by phase: collections and their information are created in
 * dependency order, seeded from the static `PolicyInstallData`, and torn down in the reverse
 * order. The policy CRUD methods accept only those five collection names, check the entitlement
 * limit before adding policies, and clear `AccessManagerHelper`'s cache after each successful
 * write. The authorization queries add the current `HttpContext`, or a context built from stored
 * user and role records, and forward it to `AccessManagerHelper`.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using TalteRex.Plugin.Authorization.AccessManager.Extensions;
using TalteRex.Plugin.Authorization.AccessManager.Models;
using TalteRex.Plugin.Authorization.AccessManager.Helpers;
using TalteRex.Plugin.Authorization.AccessManager.Builders;
using TalteRex.Plugin.Authorization.AccessManager.Constants;

namespace TalteRex.Plugin.Authorization.AccessManager;

/// <summary>
/// Combines the plugin lifecycle from `TalteRexPluginBase` with the `IAuthorizationProviderPlugin`
/// queries. The static `PolicyInstallData` below holds the seed records and also sets the list of
/// collection names that `IsPolicyCollection` accepts. Its records link by Guid: each attribute's
/// and component type's `PolicyAttributeType` is one of the three attribute-type Ids, a component
/// type's `Attributes` is a comma-joined list of attribute Ids, a component's `PolicyComponentType`
/// is a component-type Id, and the RootUser policy's `Subject` is the Id of the "Root Only"
/// component, whose Values require `IsRoot = true`.
/// </summary>
public class AccessManagerAuthorizationPlugin : TalteRexPluginBase, IAuthorizationProviderPlugin
{
    /// <summary>
    /// Supplies the current request's `HttpContext` and its `User`. The constructor stores it
    /// without a null check, and several callers read it through `?.`.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor;
    /// <summary>
    /// Read only by `IsPolicyLimitExceeded`, to get the instance's maximum number of policies.
    /// </summary>
    private readonly IHWSEntitlements _obrovikEntitlements;
    /// <summary>
    /// Shared by every method to run database and authentication actions, read installation files
    /// and list components and actions. The constructor guarantees it is non-null.
    /// </summary>
    private readonly IComponentContext _componentContext;

    // ---------- Constants for default authorization documents ----------
    public static readonly List<(string CollectionName, List<Dictionary<string, object>> Records)> PolicyInstallData = new()
    {
        // ---------- OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTE_TYPES ----------
                (
            "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTE_TYPES",
            new List<Dictionary<string, object>>
            {
                // Subject
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("7d3bc24c-5968-4eed-8d47-fb494a6e1dc8") },
                    { "Name", "Subject" },
                    { "Description", "Subject" }
                },

                // Resource
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("d9798177-95fb-4217-aa8f-2b86ab444bfe") },
                    { "Name", "Resource" },
                    { "Description", "Resource" }
                },

                // Action
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("4bf740d6-eeae-4fff-b20b-0a9ceec017d6") },
                    { "Name", "Action" },
                    { "Description", "Action" }
                },
            }
        ),

        // ---------- OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTES ----------
        (
            "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTES",
            new List<Dictionary<string, object>>
            {
                // MARK: Subject Attributes
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("dc140b8e-1660-4949-ad2d-35c4006119df") },
                    { "Name", "Username" },
                    { "Description", "Username" },
                    { "PolicyAttributeType", Guid.Parse("7d3bc24c-5968-4eed-8d47-fb494a6e1dc8") },
                    { "Conditions", "=,!=,includes" },
                    { "Type", "lookupValue" },
                    { "ForeignCollection", "OBROVIK_PROVIDER_AUTHENTICATION_USERS" },
                    { "ForeignAttribute", "Username" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("de8004ec-7434-477e-9567-eeb73760f539") },
                    { "Name", "Fullname" },
                    { "Description", "Fullname" },
                    { "PolicyAttributeType", Guid.Parse("7d3bc24c-5968-4eed-8d47-fb494a6e1dc8") },
                    { "Conditions", "=,!=" },
                    { "Type", "string" },
                    { "ForeignCollection", "" },
                    { "ForeignAttribute", "" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("401f9ca9-54c7-44a8-a152-f0cd53837142") },
                    { "Name", "Email" },
                    { "Description", "Email" },
                    { "PolicyAttributeType", Guid.Parse("7d3bc24c-5968-4eed-8d47-fb494a6e1dc8") },
                    { "Conditions", "=,!=,includes" },
                    { "Type", "string" },
                    { "ForeignCollection", "" },
                    { "ForeignAttribute", "" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("4e2efe04-f668-481a-ad7e-d4276dcadbb0") },
                    { "Name", "IsVerified" },
                    { "Description", "Is Verified" },
                    { "PolicyAttributeType", Guid.Parse("7d3bc24c-5968-4eed-8d47-fb494a6e1dc8") },
                    { "Conditions", "=,!=" },
                    { "Type", "boolean" },
                    { "ForeignCollection", "" },
                    { "ForeignAttribute", "" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("222dc8f0-cafa-4a1c-942f-90119d102ea2") },
                    { "Name", "Role" },
                    { "Description", "Role" },
                    { "PolicyAttributeType", Guid.Parse("7d3bc24c-5968-4eed-8d47-fb494a6e1dc8") },
                    { "Conditions", "=,!=,includes" },
                    { "Type", "lookupArray" },
                    { "ForeignCollection", "OBROVIK_PROVIDER_AUTHENTICATION_ROLES" },
                    { "ForeignAttribute", "Id" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("7d6cb532-de9b-4701-be00-dbaae7a83cfb") },
                    { "Name", "IsRoot" },
                    { "Description", "Is Root" },
                    { "PolicyAttributeType", Guid.Parse("7d3bc24c-5968-4eed-8d47-fb494a6e1dc8") },
                    { "Conditions", "=,!=" },
                    { "Type", "boolean" },
                    { "ForeignCollection", "" },
                    { "ForeignAttribute", "" },
                },

                // MARK: Resource Attributes
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("ea6a49b3-5b22-4b0c-adb6-7999cf7372ac") },
                    { "Name", "ResourceType" },
                    { "Description", "Resource Type" },
                    { "PolicyAttributeType", Guid.Parse("d9798177-95fb-4217-aa8f-2b86ab444bfe") },
                    { "Conditions", "=" },
                    { "Type", "string" },
                    { "ForeignCollection", "" },
                    { "ForeignAttribute", "" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("b3b0431a-c1b4-44a0-9046-32977afeaf7e") },
                    { "Name", "ResourceName" },
                    { "Description", "Resource Name" },
                    { "PolicyAttributeType", Guid.Parse("d9798177-95fb-4217-aa8f-2b86ab444bfe") },
                    { "Conditions", "=,includes" },
                    { "Type", "string" },
                    { "ForeignCollection", "" },
                    { "ForeignAttribute", "" },
                },

                // MARK: Action Attributes
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("77a5cf81-b831-4a4e-b5d9-5ca27527fa80") },
                    { "Name", "Access" },
                    { "Description", "Access" },
                    { "PolicyAttributeType", Guid.Parse("4bf740d6-eeae-4fff-b20b-0a9ceec017d6") },
                    { "Conditions", "=,!=" },
                    { "Type", "boolean" },
                    { "ForeignCollection", "" },
                    { "ForeignAttribute", "" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("de33f0cb-b8cb-464b-9d11-8906b11abb7b") },
                    { "Name", "Read" },
                    { "Description", "Read" },
                    { "PolicyAttributeType", Guid.Parse("4bf740d6-eeae-4fff-b20b-0a9ceec017d6") },
                    { "Conditions", "=,!=" },
                    { "Type", "boolean" },
                    { "ForeignCollection", "" },
                    { "ForeignAttribute", "" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("feb30057-4323-4cda-8d83-b89f7c5d35d9") },
                    { "Name", "Write" },
                    { "Description", "Write" },
                    { "PolicyAttributeType", Guid.Parse("4bf740d6-eeae-4fff-b20b-0a9ceec017d6") },
                    { "Conditions", "=,!=" },
                    { "Type", "boolean" },
                    { "ForeignCollection", "" },
                    { "ForeignAttribute", "" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("debba13c-3f59-44c0-90b5-d928d50c31cd") },
                    { "Name", "Update" },
                    { "Description", "Update" },
                    { "PolicyAttributeType", Guid.Parse("4bf740d6-eeae-4fff-b20b-0a9ceec017d6") },
                    { "Conditions", "=,!=" },
                    { "Type", "boolean" },
                    { "ForeignCollection", "" },
                    { "ForeignAttribute", "" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("e16f4c03-efc5-4e4d-86d0-d8c03f21624f") },
                    { "Name", "Delete" },
                    { "Description", "Delete" },
                    { "PolicyAttributeType", Guid.Parse("4bf740d6-eeae-4fff-b20b-0a9ceec017d6") },
                    { "Conditions", "=,!=" },
                    { "Type", "boolean" },
                    { "ForeignCollection", "" },
                    { "ForeignAttribute", "" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("5aa3b653-b3d6-4536-af44-be9eedcd2e04") },
                    { "Name", "Execute" },
                    { "Description", "Execute" },
                    { "PolicyAttributeType", Guid.Parse("4bf740d6-eeae-4fff-b20b-0a9ceec017d6") },
                    { "Conditions", "=,!=" },
                    { "Type", "boolean" },
                    { "ForeignCollection", "" },
                    { "ForeignAttribute", "" },
                },
            }
        ),

        // ---------- OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENT_TYPES ----------
        (
            "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENT_TYPES",
            new List<Dictionary<string, object>>
            {
                // MARK: Subject Component Types
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("b48b080e-1352-4735-8516-dfc4390dd203") },
                    { "Name", "Users of Roles" },
                    { "Description", "Users of Roles" },
                    { "PolicyAttributeType", Guid.Parse("7d3bc24c-5968-4eed-8d47-fb494a6e1dc8") },
                    { "Attributes", "222dc8f0-cafa-4a1c-942f-90119d102ea2" },
                    { "PredefinedAttributes", "[{\"value\":\"true\",\"operator\":\"=\",\"attribute\":\"IsVerified\"}]" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("0f7c3e04-6060-48ce-8738-bd25d98a18c2") },
                    { "Name", "Root User" },
                    { "Description", "Root User" },
                    { "PolicyAttributeType", Guid.Parse("7d3bc24c-5968-4eed-8d47-fb494a6e1dc8") },
                    { "Attributes", "7d6cb532-de9b-4701-be00-dbaae7a83cfb" },
                    { "PredefinedAttributes", "[]" },
                },

                // MARK: Resource Component Types
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("16f70c91-d5dd-479e-bfe8-e69d983c615a") },
                    { "Name", "Collection Resource" },
                    { "Description", "Collection Resource" },
                    { "PolicyAttributeType", Guid.Parse("d9798177-95fb-4217-aa8f-2b86ab444bfe") },
                    { "Attributes", "b3b0431a-c1b4-44a0-9046-32977afeaf7e" },
                    { "PredefinedAttributes", "[{\"value\":\"Collection\",\"operator\":\"=\",\"attribute\":\"ResourceType\"}]" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("489886f5-7427-429c-a6f0-18fd6928d000") },
                    { "Name", "System Resource" },
                    { "Description", "System Resource" },
                    { "PolicyAttributeType", Guid.Parse("d9798177-95fb-4217-aa8f-2b86ab444bfe") },
                    { "Attributes", "b3b0431a-c1b4-44a0-9046-32977afeaf7e" },
                    { "PredefinedAttributes", "[{\"value\":\"System\",\"operator\":\"=\",\"attribute\":\"ResourceType\"}]" },
                },

                // MARK: Action Component Types
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("b9bc2f5f-ea20-4f1a-9483-e5bdc69bda13") },
                    { "Name", "Collection Action" },
                    { "Description", "Collection Action" },
                    { "PolicyAttributeType", Guid.Parse("4bf740d6-eeae-4fff-b20b-0a9ceec017d6") },
                    { "Attributes", "de33f0cb-b8cb-464b-9d11-8906b11abb7b,feb30057-4323-4cda-8d83-b89f7c5d35d9,debba13c-3f59-44c0-90b5-d928d50c31cd,e16f4c03-efc5-4e4d-86d0-d8c03f21624f,77a5cf81-b831-4a4e-b5d9-5ca27527fa80" },
                    { "PredefinedAttributes", "[]" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("f9029fc9-a569-4e44-a4d6-fb7cff5590ec") },
                    { "Name", "App Resource" },
                    { "Description", "App Resource" },
                    { "PolicyAttributeType", Guid.Parse("d9798177-95fb-4217-aa8f-2b86ab444bfe") },
                    { "Attributes", "b3b0431a-c1b4-44a0-9046-32977afeaf7e" },
                    { "PredefinedAttributes", "[{\"value\":\"App\",\"operator\":\"=\",\"attribute\":\"ResourceType\"}]" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("1fa1139b-dc5e-4c34-b5c3-9bcaccf6d682") },
                    { "Name", "Plugin Resource" },
                    { "Description", "Plugin Resource" },
                    { "PolicyAttributeType", Guid.Parse("d9798177-95fb-4217-aa8f-2b86ab444bfe") },
                    { "Attributes", "b3b0431a-c1b4-44a0-9046-32977afeaf7e" },
                    { "PredefinedAttributes", "[{\"value\":\"Plugin\",\"operator\":\"=\",\"attribute\":\"ResourceType\"}]" },
                },
            }
        ),

        // ---------- OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENTS ----------
        (
            "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENTS",
            new List<Dictionary<string, object>>
            {
                // MARK: Subject Components
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("2566fc73-d532-4aee-91fa-53d846ea5460") },
                    { "Name", "Root Only" },
                    { "Description", "Root Only" },
                    { "PolicyAttributeType", Guid.Parse("7d3bc24c-5968-4eed-8d47-fb494a6e1dc8") },
                    { "PolicyComponentType", Guid.Parse("0f7c3e04-6060-48ce-8738-bd25d98a18c2") },
                    { "Values", "[{\"value\":\"true\",\"operator\":\"=\",\"attribute\":\"IsRoot\"}]" },
                },

                // MARK: Action Components
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("e6543458-7c83-4552-9a68-bd819ac961c8") },
                    { "Name", "Read/Write" },
                    { "Description", "Read/Write" },
                    { "PolicyAttributeType", Guid.Parse("4bf740d6-eeae-4fff-b20b-0a9ceec017d6") },
                    { "PolicyComponentType", Guid.Parse("b9bc2f5f-ea20-4f1a-9483-e5bdc69bda13") },
                    { "Values", "[{\"value\":\"true\",\"operator\":\"=\",\"attribute\":\"Access\"},{\"value\":\"true\",\"operator\":\"=\",\"attribute\":\"Read\"},{\"value\":\"true\",\"operator\":\"=\",\"attribute\":\"Write\"},{\"value\":\"true\",\"operator\":\"=\",\"attribute\":\"Update\"},{\"value\":\"true\",\"operator\":\"=\",\"attribute\":\"Delete\"}]" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("46b4b21a-c4f7-4e55-a8b7-99d5db7fc047") },
                    { "Name", "ReadOnly" },
                    { "Description", "" },
                    { "PolicyAttributeType", Guid.Parse("4bf740d6-eeae-4fff-b20b-0a9ceec017d6") },
                    { "PolicyComponentType", Guid.Parse("b9bc2f5f-ea20-4f1a-9483-e5bdc69bda13") },
                    { "Values", "[{\"value\":\"true\",\"operator\":\"=\",\"attribute\":\"Read\"}]" },
                },
            }
        ),

        // ---------- OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_POLICIES ----------
        (
            "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_POLICIES",
            new List<Dictionary<string, object>>
            {
                // RootUser policy : allow everything for root users
                new Dictionary<string, object>
                {
                    { "Name", "RootUser" },
                    { "Description", "Root User" },
                    { "Effect", "allow" },
                    { "Subject", "2566fc73-d532-4aee-91fa-53d846ea5460" },
                    { "Resource", "*" },
                    { "Action", "*" },
                    { "Conditions", "[]" },
                },
            }
        )
    };

    /// <summary>
    /// Identifies this component. The same code is passed as `Code` when collection information is
    /// deleted during uninstall.
    /// </summary>
    public override string GetCode()
    {
        return "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER";
    }

    /// <summary>
    /// Names the provider family this plugin belongs to, the authorization provider.
    /// </summary>
    public override string GetProvider()
    {
        return "OBROVIK_PROVIDER_AUTHORIZATION";
    }

    /// <summary>
    /// Marks the component as loaded by setting `Status`. No collections or caches are touched
    /// here.
    /// </summary>
    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Reports success for any input. Nothing from `configs` is kept by this class.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Handles one installation phase per call. The platform is expected to call Schema before
    /// Data, because the Data phase inserts into the collections that Schema creates. Files are
    /// read and actions run through the constructor's `_componentContext`. Any exception thrown in
    /// any phase is turned into a GENERIC error result carrying its message.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        try
        {
            // Definition files in dependency order: attribute types, attributes, component types,
            // components, policies. Each collection comes after the ones whose Ids its seed
            // records reference. Both the Schema and Data phases walk this same list.
            var definitionFilesName = new List<string>
            {
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTE_TYPES.json",
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTES.json",
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENT_TYPES.json",
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENTS.json",
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_POLICIES.json"
            };

            var code = GetCode();
            // PreInstall and PostInstall only report status. Schema creates the collections and
            // Data fills them.
            switch (phase)
            {
                // MARK: Pre Installation Phase
                case OBROVIKInstallationPhase.PreInstall:
                    // Nothing to prepare before the schema exists, so this phase succeeds straight
                    // away.
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
                case OBROVIKInstallationPhase.Schema:
                    // Create Collections
                    foreach (var fileName in definitionFilesName)
                    {
                        // Reads each definition file from the installation storage and asks the
                        // database provider to create a collection from it.
                        var actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(fileName)
                            }
                        };
                        var result = await _componentContext.Actions.RunAction(actionRequest);
                        // Stops at the first collection that cannot be created. Collections
                        // already created earlier in the loop are left in place.
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    // Reached only when every definition file produced a collection.
                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                case OBROVIKInstallationPhase.Data:
                    // Insert Collections Information
                    foreach (var fileName in definitionFilesName)
                    {
                        // Registers each collection's definition with the database provider, which
                        // is separate from creating the collection itself in the Schema phase. The
                        // files are read again here rather than reused from the Schema phase.
                        var actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(fileName)
                            }
                        };
                        var result = await _componentContext.Actions.RunAction(actionRequest);
                        // A failure here returns before any seed record is inserted.
                        if (!result.Success)
                        {
                            return result;
                        }
                    }

                    // Extract user ID for createdBy field
                    var userId = Guid.Empty;
                    // Finds the installing user's Id for the records' creator. A `Guid` value is
                    // used as is; a string or other value is used only if its `ToString` parses as
                    // a Guid. A missing `user`, a missing or null `Id`, or text that does not
                    // parse (for example the number 42) leaves `Guid.Empty`.
                    if (user != null &&
                        user.TryGetValue("Id", out var idValue) &&
                        idValue != null)
                    {
                        // Checks for a boxed `Guid` first, so a parse is needed only when the Id
                        // arrives in another form, such as a JSON string.
                        if (idValue is Guid g)
                            userId = g;
                        else if (Guid.TryParse(idValue.ToString(), out var parsed))
                            userId = parsed;
                    }

                    // Insert default documents for the plugin
                    foreach (var (collectionName, records) in PolicyInstallData)
                    {
                        // Inserts each seed collection from `PolicyInstallData` in list order, all
                        // of a collection's records in one `InsertMultipleRecords` call stamped
                        // with `userId`. Attribute types are inserted first and the RootUser
                        // policy last, so each reference points at a record already inserted.
                        var insertRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                            Data = new InsertMutipleRecordsModel
                            {
                                Collection = collectionName,
                                Data = records,
                                UserId = userId
                            }
                        };
                        var result = await _componentContext.Actions.RunAction(insertRequest);
                        // On a failed insert, collections seeded earlier in the loop keep their
                        // records, and the cache is not cleared.
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    // Drops cached authorization results now that the root policy and its
                    // components exist.
                    AccessManagerHelper.ClearAllCache();
                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                // Nothing remains to do after the data phase, so this reports the component as
                // installed.
                case OBROVIKInstallationPhase.PostInstall:
                    return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }

            // Any phase value without its own case also reports the component as installed.
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            // The exception message is prefixed and returned as a result instead of being thrown
            // to the platform.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Reverses `Install` one phase per call, using the `componentContext` passed in for its
    /// actions. Data removes the registered collection information and Schema drops the
    /// collections. Any exception becomes a GENERIC error result.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            // The reverse of the install order: policies first and attribute types last, so each
            // collection goes before the ones it references.
            var collections = new List<string>
            {
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_POLICIES",
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENTS",
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENT_TYPES",
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTES",
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTE_TYPES"
            };

            // Sent as the owning component's code with each collection-information deletion.
            var code = GetCode();
            switch ((phase))
            {
                // MARK: Pre UnInstallation Phase
                case OBROVIKUnInstallationPhase.PreUninstall:
                    // Nothing to release before the data phase, so this only reports status.
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();

                case OBROVIKUnInstallationPhase.Data:
                    // Deletes the registered information for each collection in the order above,
                    // stopping at the first failure. Collections handled before the failure stay
                    // deleted.
                    foreach (var collection in collections)
                    {
                        var actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel
                            {
                                Code = code,
                                CollectionName = collection
                            }
                        };
                        var result = await componentContext.Actions.RunAction(actionRequest);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                case OBROVIKUnInstallationPhase.Schema:
                    // Drops each collection in the same order. As in the data phase, the first
                    // failure ends the loop and returns that result.
                    foreach (var collection in collections)
                    {
                        var actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollection,
                            Data = new DeleteCollectionModel
                            {
                                Collection = collection
                            }
                        };
                        var result = await componentContext.Actions.RunAction(actionRequest);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                // Nothing remains after the schema phase, so this reports the component as
                // uninstalled.
                case OBROVIKUnInstallationPhase.PostUninstall:
                    return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }

            // Phase values without a case also report the component as uninstalled.
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    public async Task<bool> CreateDefaultAuthorizations()
    {
        try
        {
            return true;
        }
        catch (Exception error)
        {
            Console.WriteLine(error);
            return false;
        }
    }

    /// <summary>
    /// Throws `InvalidOperationException` when the component context or the entitlements service is
    /// missing. The HTTP context accessor is accepted even when it is null.
    /// </summary>
    public AccessManagerAuthorizationPlugin(
        IComponentContext componentContext,
        IHttpContextAccessor contextAccessor,
        IHWSEntitlements obrovikEntitlements
    )     {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in AccessManagerAuthorizationPlugin");
        _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIK Entitlements must be provided via factory in AccessManagerAuthorizationPlugin");
        _contextAccessor = contextAccessor;
    }

    // Collections list
    public async Task<APIResult> GetCollectionsList()
    {
        // A request with no `Data`: the database provider lists every collection.
        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetCollectionsList
        };
        var actionResult = await _componentContext.Actions.RunAction(actionRequest);
        // Any failure is replaced by a fixed ERROR_GETTING_COLLECTION_LIST error, so the
        // provider's own message is not passed on. A success is returned unchanged.
        if (!actionResult.Success)
        {
            return ErrorCodes.Get().Database().ERROR_GETTING_COLLECTION_LIST.GetAPIResult();
        }
        return actionResult;
    }

    // Collection attributes
    public async Task<APIResult> GetCollectionAttributes(object obj)
    {
        // The caller's payload names the collection. A payload that yields no model sends an empty
        // collection name, and the database action decides what that means.
        var requestData = ActionHelper.DeserializeSingleValue<GetCollectionAttributes>(obj);

        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetCollectionAttributes,
            Data = new GetCollectionAttributesModel
            {
                Collection = requestData?.Collection ?? ""
            }
        };
        return await _componentContext.Actions.RunAction(actionRequest);
    }

    public async Task<APIResult> GetCollectionRecords(object obj)
    {
        // Same pattern as `GetCollectionAttributes`, but it reads every record of the named
        // collection, without filter or limit.
        var requestData = ActionHelper.DeserializeSingleValue<GetCollectionRecords>(obj);

        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = requestData?.Collection ?? ""
            }
        };
        return await _componentContext.Actions.RunAction(actionRequest);
    }

    /// <summary>
    /// Lists the installed components of one kind for picking a resource name, without touching the
    /// database. The kind must match "App", "Plugin" or "Provider" exactly, including case.
    /// </summary>
    public APIResult GetResourceNames(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<GetResourceNames>(obj);
        var resourceType = requestData?.ResourceType ?? "";

        // A null component collection is replaced by an empty one, so the switch below still
        // works.
        var components = _componentContext.GetAllComponents() ?? new TalteRexComponentCollection();

        var list = resourceType switch
        {
            "App" => components.Apps,
            "Plugin" => components.Plugins,
            "Provider" => components.Providers,
            _ => null
        };

        // An unknown or empty resource type is not an error; it returns success with an empty
        // list.
        if (list == null)
        {
            return SuccessCodes.Get().AccessManager().DATA_LOADED.GetAPIResult(new List<Dictionary<string, string>>());
        }

        // Components with a blank `Code` are dropped. Each remaining one becomes `{Code, Label}`,
        // sorted by label, where the label falls back to the code when `Info` or its `Label` is
        // null. Example: an app with code "CRM" and no Info gives `{Code: "CRM", Label: "CRM"}`.
        var result = list
            .Where(x => !string.IsNullOrWhiteSpace(x.Code))
            .OrderBy(x => x.Info?.Label ?? x.Code)
            .Select(x => new Dictionary<string, string>
            {
                { "Code", x.Code },
                { "Label", x.Info?.Label ?? x.Code }
            })
            .ToList();

        return SuccessCodes.Get().AccessManager().DATA_LOADED.GetAPIResult(result);
    }

    /// <summary>
    /// Loads policy-editor data: for one named policy collection, or all five when no name is
    /// given. The result is keyed by collection name. Each value is an object with the fixed
    /// `permissionNames` list and `collection`, that collection's records.
    /// </summary>
    public async Task<APIResult> GetPolicyData(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetPolicyDataModel>(obj);
            var collectionName = requestData?.Collection ?? "";
            var httpContext = _contextAccessor.HttpContext;

            // The same five names as in `PolicyInstallData`, and they are compared
            // case-sensitively. A name outside this list gets INVALID_POLICY_COLLECTION_NAME
            // before any database call.
            var validPolicyCollections = new List<string> {
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTES",
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_POLICIES",
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTE_TYPES",
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENTS",
                "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENT_TYPES"
            };

            // A blank or whitespace-only name falls to the else branch and loads every policy
            // collection.
            if (!string.IsNullOrWhiteSpace(collectionName))
            {
                if (!validPolicyCollections.Contains(collectionName))
                {
                    return ErrorCodes.Get().AccessManager().INVALID_POLICY_COLLECTION_NAME.GetAPIResult();
                }

                // The permission labels handed to the caller along with the records. They are not
                // checked against the current user here.
                var permissionNames = new List<string> { "Read", "Write", "Update", "Delete" };
                var result = new Dictionary<string, object>();

                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = collectionName
                    }
                };
                var collectionResult = await _componentContext.Actions.RunAction(actionRequest);

                // `collection` is null whenever the read action's `Data` is not a list of record
                // dictionaries. The action's `Success` flag is not consulted when building this
                // entry.
                result.Add(collectionName, new
                {
                    permissionNames = permissionNames,
                    collection = collectionResult.Data as List<Dictionary<string, object>>
                });
                return SuccessCodes.Get().AccessManager().DATA_LOADED.GetAPIResult(result);
            }
            else
            {
                var result = new Dictionary<string, object>();
                // One `GetRecords` call per collection, run one after another, in the order listed
                // above.
                foreach (var collection in validPolicyCollections)
                {
                    var permissionNames = new List<string> { "Read", "Write", "Update", "Delete" };
                    var actionRequest = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecords,
                        Data = new GetRecordsModel
                        {
                            Collection = collection
                        }
                    };
                    var collectionResult = await _componentContext.Actions.RunAction(actionRequest);
                    result.Add(collection, new
                    {
                        permissionNames = permissionNames,
                        collection = collectionResult.Data as List<Dictionary<string, object>>
                    });
                }
                return SuccessCodes.Get().AccessManager().DATA_LOADED.GetAPIResult(result);
            }
        }
        catch (TalteRexException e)
        {
            // Platform exceptions keep their own result code. Any other exception becomes GENERIC
            // with its message.
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Adds one record to a policy collection on behalf of the current user. Adding to the policies
    /// collection also requires the entitlement limit to leave room. The cache is cleared only when
    /// the insert succeeds.
    /// </summary>
    public async Task<APIResult> InsertPolicyRecord(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<InsertPolicyRecordModel>(obj);
        var collection = requestData?.Collection ?? "";
        // Only the five seeded collection names pass. Any other name, including an empty one, is
        // refused before anything is written.
        if (!IsPolicyCollection(collection))
        {
            return ErrorCodes.Get().AccessManager().INVALID_POLICY_COLLECTION_NAME.GetAPIResult();
        }
        // Only the policies collection is limited. Attributes, types and components can be added
        // without the entitlement check.
        if (collection == "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_POLICIES")
        {
            // A successful result here means another policy may be added; a failure is returned to
            // the caller as is.
            var policyLimitExceedResult = await IsPolicyLimitExceeded();
            if (!policyLimitExceedResult.Success)
            {
                return policyLimitExceedResult;
            }
        }

        // A missing payload inserts an empty record into the collection.
        var data = requestData?.Data ?? new Dictionary<string, object>();
        // Outside a request, or with no accessor, an empty principal is sent, which gives the
        // authentication provider no identity to resolve.
        var user = _contextAccessor?.HttpContext?.User ?? new ClaimsPrincipal();
        var userId = Guid.Empty;

        // Asks the authentication provider for the Guid behind the principal, which becomes the
        // record's creator.
        var getUserIdRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Authentication().GetUserId,
            Data = new GetUserIdModel
            {
                User = user
            }
        };
        var userIdResult = await _componentContext.Actions.RunAction(getUserIdRequest);
        // When the lookup fails or returns no data, the record is inserted with `Guid.Empty` as
        // its user. The cast expects `Data` to be a boxed `Guid`.
        if (userIdResult.Success && userIdResult.Data != null)
        {
            userId = (Guid)userIdResult.Data;
        }

        var insertRecordActionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = collection,
                UserId = userId,
                Data = data
            }
        };
        var result = await _componentContext.Actions.RunAction(insertRecordActionRequest);

        // Clear cache after successful policy modification
        if (result.Success)
        {
            // Policy data changed, so cached authorization results in `AccessManagerHelper` are
            // dropped.
            AccessManagerHelper.ClearAllCache();
        }

        return result;
    }

    /// <summary>
    /// Replaces fields of one record, found by Id, in one of the five policy collections. Unlike
    /// insert, it records no user and has no entitlement check.
    /// </summary>
    public async Task<APIResult> UpdatePolicyRecord(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<UpdatePolicyRecordModel>(obj);
        var collection = requestData?.Collection ?? "";
        if (!IsPolicyCollection(collection))
        {
            return ErrorCodes.Get().AccessManager().INVALID_POLICY_COLLECTION_NAME.GetAPIResult();
        }
        // A payload without an Id targets `Guid.Empty`. A missing `Data` sends an empty field set.
        var id = requestData?.Id ?? Guid.Empty;
        var data = requestData?.Data ?? new Dictionary<string, object>();
        var httpContext = _contextAccessor.HttpContext;

        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel
            {
                Collection = collection,
                Id = id,
                Data = data
            }
        };

        var result = await _componentContext.Actions.RunAction(actionRequest);

        // Clear cache after successful policy modification
        if (result.Success)
        {
            // Cleared only after a successful update, so a failed write leaves the cache as it
            // was.
            AccessManagerHelper.ClearAllCache();
        }

        return result;
    }

    /// <summary>
    /// Deletes one record, by Id, from one of the five policy collections, with the same name check
    /// as insert and update.
    /// </summary>
    public async Task<APIResult> DeletePolicyRecord(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<DeletePolicyRecordModel>(obj);
        var collection = requestData?.Collection ?? "";
        if (!IsPolicyCollection(collection))
        {
            return ErrorCodes.Get().AccessManager().INVALID_POLICY_COLLECTION_NAME.GetAPIResult();
        }
        // Without an Id in the payload, the delete targets `Guid.Empty`.
        var id = requestData?.Id ?? Guid.Empty;
        var httpContext = _contextAccessor.HttpContext;

        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordById,
            Data = new DeleteRecordByIdModel
            {
                Collection = collection,
                Id = id
            }
        };

        var result = await _componentContext.Actions.RunAction(actionRequest);

        // Clear cache after successful policy modification
        if (result.Success)
        {
            // Cleared after a successful delete, so removed policies stop affecting later checks.
            AccessManagerHelper.ClearAllCache();
        }

        return result;
    }

    /// <summary>
    /// Judges the current request's user against one resource and action. The `HttpContext` may be
    /// null outside a request and is passed to the helper as it is.
    /// </summary>
    public async Task<AuthorizationResult> IsAuthorized(string resourceType, string resourceName, string action)
    {
        var httpContext = _contextAccessor?.HttpContext;
        return await AccessManagerHelper.IsAuthorized(resourceType, resourceName, action, httpContext, _componentContext);
    }

    /// <summary>
    /// Checks whether the current request's user satisfies the given policy record for the listed
    /// actions. The decision itself is made in `AccessManagerHelper`.
    /// </summary>
    public async Task<bool> IsPolicyAuthorized(Dictionary<string, object> policy, List<string> actions)
    {
        var httpContext = _contextAccessor?.HttpContext;
        return await AccessManagerHelper.IsPolicyAuthorized(policy, actions, httpContext, _componentContext);
    }

    /// <summary>
    /// Returns the current user's permissions for every resource of one type, keyed as the helper
    /// builds them.
    /// </summary>
    public async Task<Dictionary<string, AuthorizationPermission>> GetAuthorizationByResourceType(ResourceType resourceType)
    {
        var httpContext = _contextAccessor?.HttpContext;
        return await AccessManagerHelper.GetAuthorizationByResourceType(resourceType, httpContext, _componentContext);
    }

    /// <summary>
    /// Returns the current user's permissions grouped by component, as computed by the helper from
    /// the request context.
    /// </summary>
    public async Task<Dictionary<string, Dictionary<string, AuthorizationPermission>>> GetComponentsAuthorization()
    {
        var httpContext = _contextAccessor?.HttpContext;
        return await AccessManagerHelper.GetComponentsAuthorization(httpContext, _componentContext);
    }

    /// <summary>
    /// Checks one action for the current request's user. When `componentCode` is blank, the owning
    /// component is found from the action's name.
    /// </summary>
    public async Task<AuthorizationResult> IsActionAllowed(string componentCode, string actionName)
    {
        // Example: `IsActionAllowed("", "GetPolicyData")` looks up which component's assembly
        // defines `GetPolicyData` and uses that component's code.
        var code = string.IsNullOrWhiteSpace(componentCode) ? GetComponentCode(actionName) : componentCode;
        return await AccessManagerHelper.IsActionAllowed(code, AuthorizationContextBuilder.Build(_contextAccessor?.HttpContext), _componentContext);
    }

    /// <summary>
    /// Maps an action name to the code of the component that registered it, by matching assembly
    /// names.
    /// </summary>
    public string GetComponentCode(string actionName)
    {
        // Takes the first registered action whose name matches exactly. When nothing matches,
        // `assemblyName` is null.
        var assemblyName = _componentContext.GetAllActions()?.FirstOrDefault(a => a.Name == actionName)?.AssemblyName;
        // Compares assembly names case-insensitively. When no resource matches, the default
        // element has no `Component` and the method returns an empty string.
        return AccessManagerHelper.ComponentResources(_componentContext)
            .FirstOrDefault(r => string.Equals(r.Component.AssemblyName, assemblyName, StringComparison.OrdinalIgnoreCase))
            .Component?.Code ?? "";
    }

    /// <summary>
    /// Lists the actions allowed to the current request's user, grouped by the keys the helper
    /// produces.
    /// </summary>
    public async Task<Dictionary<string, List<string>>> GetAllowedActions()
    {
        return await AccessManagerHelper.GetAllowedActions(AuthorizationContextBuilder.Build(_contextAccessor?.HttpContext), _componentContext);
    }

    /// <summary>
    /// Same as `GetAllowedActions`, but the identity and role Ids come from the caller's model
    /// instead of the HTTP request, so it can judge a user who is not the one signed in.
    /// </summary>
    public async Task<Dictionary<string, List<string>>> GetAllowedActionsForUser(GetAllowedActionsForUserModel user)
    {
        return await AccessManagerHelper.GetAllowedActions(new AuthorizationContext
        {
            UserId = user.UserId,
            Username = user.Username,
            Email = user.Email,
            Fullname = user.Fullname,
            IsVerified = user.IsVerified,
            RoleIds = user.RoleIds
        }, _componentContext);
    }

    // Judges the stored user with the roles that belong to no organization.
    public async Task<AuthorizationResult> HasInstanceAccess(Guid userId, string? componentCode, string actionName)
    {
        // Loads the user record by `Id`. An unknown user gets a plain not-authorized result, with
        // no other details set.
        var user = (await GetRecords("OBROVIK_PROVIDER_AUTHENTICATION_USERS", "Id", userId)).FirstOrDefault();
        if (user == null)
        {
            return new AuthorizationResult { IsAuthorized = false };
        }

        // Instance roles are those whose `Organization` is missing, not a Guid, or `Guid.Empty`.
        // Their Ids are kept as strings in a case-insensitive set.
        var instanceRoleIds = (await GetRecords(AccessManagerAuthorizationPluginCollections.Roles))
            .Where(r => !Guid.TryParse(r.GetValueOrDefault("Organization")?.ToString(), out var organization) || organization == Guid.Empty)
            .Select(r => r.GetValueOrDefault("Id")?.ToString())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keeps only those of the user's role links whose role is an instance role. Example: with
        // role A having no organization and role B belonging to one, a user linked to both is
        // judged with `[A]` only.
        var roleIds = (await GetRecords("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", "User", userId))
            .Select(ur => ur.GetValueOrDefault("Role")?.ToString())
            .Where(role => instanceRoleIds.Contains(role))
            .Select(role => Guid.Parse(role!))
            .ToList();

        // A blank component code is resolved from the action name, as in `IsActionAllowed`.
        var code = string.IsNullOrWhiteSpace(componentCode) ? GetComponentCode(actionName) : componentCode;
        // Builds the context from the stored user record instead of the request. Missing text
        // fields become empty strings, and `IsVerified` is true only when `EmailVerified` parses
        // as a boolean true ("true" or "True").
        return await AccessManagerHelper.IsActionAllowed(code, new AuthorizationContext
        {
            UserId = userId,
            Username = user.GetValueOrDefault("Username")?.ToString() ?? "",
            Email = user.GetValueOrDefault("Email")?.ToString() ?? "",
            Fullname = user.GetValueOrDefault("Fullname")?.ToString() ?? "",
            IsVerified = bool.TryParse(user.GetValueOrDefault("EmailVerified")?.ToString(), out var verified) && verified,
            RoleIds = roleIds
        }, _componentContext);
    }

    // Points the "Organization Admin" subject at every role named Admin.
    public async Task<APIResult> SyncOrganizationAdminSubject(object obj)
    {
        // Collects the Ids of every role whose `Name` equals `OrganizationRoles.Admin`, ignoring
        // case, across all organizations.
        var adminRoleIds = (await GetRecords(AccessManagerAuthorizationPluginCollections.Roles))
            .Where(r => string.Equals(r.GetValueOrDefault("Name")?.ToString(), OrganizationRoles.Admin, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.GetValueOrDefault("Id")?.ToString())
            .ToList();
        // Stores one "includes" condition on `Role` whose value joins the Ids with commas.
        // Example: roles R1 and R2 give `Value = "R1,R2"`; with no admin roles, the value is an
        // empty string.
        var values = JsonSerializer.Serialize(new[] { new PolicyComponentValue { Attribute = "Role", Operator = "includes", Value = string.Join(",", adminRoleIds) } });

        // Looks the subject up by its exact name. If several match, only the first is updated.
        var subject = (await GetRecords(AccessManagerAuthorizationPluginCollections.PolicyComponents, "Name", "Organization Admin")).FirstOrDefault();
        // An existing subject has only its `Values` replaced. Otherwise a new component is created
        // with the Subject attribute type and the "Users of Roles" component type from
        // `PolicyInstallData`, under a fresh Id.
        var result = subject != null
            ? await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = AccessManagerAuthorizationPluginCollections.PolicyComponents,
                    Id = Guid.Parse(subject["Id"].ToString()!),
                    Data = new Dictionary<string, object> { { "Values", values } }
                }
            })
            : await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = AccessManagerAuthorizationPluginCollections.PolicyComponents,
                    Data = new Dictionary<string, object>
                    {
                        { "Id", Guid.NewGuid() },
                        { "Name", "Organization Admin" },
                        { "Description", "Organization Admin" },
                        { "PolicyAttributeType", Guid.Parse("7d3bc24c-5968-4eed-8d47-fb494a6e1dc8") },
                        { "PolicyComponentType", Guid.Parse("b48b080e-1352-4735-8516-dfc4390dd203") },
                        { "Values", values }
                    }
                }
            });
        // A failed update or insert returns at once, without clearing the cache.
        if (!result.Success)
        {
            return result;
        }

        // The subject's role list changed, so cached authorization results are dropped. The admin
        // role Ids are returned as the result data.
        AccessManagerHelper.ClearAllCache();
        return SuccessCodes.Get().AccessManager().DATA_LOADED.GetAPIResult(adminRoleIds);
    }

    /// <summary>
    /// Reads a collection, optionally filtered by one equality condition on `name`. A null `name`
    /// reads every record.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> GetRecords(string collection, string? name = null, object? value = null)
    {
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = collection,
                Parameters = name == null ? null : new List<DatabaseQuerySearchItem> { new() { Name = name, Value = value, Condition = AttributeCondition.Equal } }
            }
        });
        // A failed read or non-list data comes back as an empty list, so callers see "no records"
        // rather than an error.
        return result.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
    }

    /// <summary>
    /// Accepts exactly the five collection names seeded by `PolicyInstallData`, compared
    /// case-sensitively.
    /// </summary>
    private static bool IsPolicyCollection(string collection)
    {
        return PolicyInstallData.Any(x => x.CollectionName == collection);
    }

    /// <summary>
    /// Returns success when another policy may be created, and ENTITLEMENT_INSUFICENT when the
    /// plan's maximum is missing, not positive, or already reached.
    /// </summary>
    private async Task<APIResult> IsPolicyLimitExceeded()
    {
        // Check plan allow policy's limit
        var instanceEntitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_AUTHORIZATION_MAX_POLICIES");
        // The result is null when the instance has no such entitlement, because of the
        // null-conditional call.
        var maxAllowed = instanceEntitlement?.GetInt(int.MaxValue);
        // A missing entitlement or a limit of zero or less refuses every new policy, rather than
        // allowing unlimited ones.
        if (!maxAllowed.HasValue || maxAllowed <= 0)
        {
            return ErrorCodes.Get().Core().ENTITLEMENT_INSUFICENT.GetAPIResult();
        }

        // Count existing policies
        var getPoliciesRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_POLICIES"
            }
        };
        // Counts every stored policy, including the seeded RootUser policy. A failed read counts
        // as zero.
        var recordsResult = await _componentContext.Actions.RunAction(getPoliciesRequest);
        var existingRecords = recordsResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
        var usedRecords = existingRecords.Count;
        // Example: with a limit of 10, nine existing policies allow one more, while ten give an
        // error whose message carries the limit.
        if (usedRecords >= maxAllowed)
        {
            return ErrorCodes.Get().Core().ENTITLEMENT_INSUFICENT.GetAPIResult("YOU_CANNOT_CREATE_MORE_POLICIES_THAN_ALLOWED : " + maxAllowed);
        }
        // Reached only when the count is below the limit.
        return SuccessCodes.Get().Core().ENTITLEMENT_VERIFIED.GetAPIResult();
    }
}
