/*
 * Upgrades the role and organization collections and hands organization requests to the sign-in
 * plugin through CallPlugin. EnsureOrganizationRolesAsync loads every organization and role once
 * and moves roles that have no organization and are not instance-scope to the default
 * organization. It then inserts each standard role an organization lacks, updating the in-memory
 * role list after every write so later lookups see it. AddSystemAdministratorRoleAsync makes sure
 * the Scope attribute exists before it inserts the single instance-scope administrator row. The
 * Add…Async attribute helpers treat ATTRIBUTE_ALREADY_EXISTS as success, so a rerun completes.
 * Each public request method deserializes its payload and passes a non-null model on.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Provider.Authentication.Constants;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Authentication;

public partial class AuthenticationProvider : TalteRexProviderBase, IAuthenticationProvider
{
    /// <summary>
    /// Backfills standard roles for organizations that do not have them yet.
    /// Safe to rerun: existing role rows are matched by organization + name.
    /// On an existing instance run the matching SQL once first so the names
    /// are unique per organization and the legacy instance-wide standard rows
    /// can be reused instead of duplicated.
    /// </summary>
    private async Task<APIResult> EnsureOrganizationRolesAsync(IComponentContext componentContext)
    {
        // DefaultOrganizationIdOf takes the first loaded organization whose IsDefault value IsTrue
        // accepts.
        var organizations = await ReadAllAsync(componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS");
        var defaultOrganizationId = DefaultOrganizationIdOf(organizations);
        // Without a default organization, unassigned roles have nowhere to go, so the backfill
        // stops with ORGANIZATION_NOT_FOUND before any write.
        if (defaultOrganizationId == Guid.Empty)
        {
            return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_NOT_FOUND.GetAPIResult();
        }

        // This list is read once and serves as the index for both loops below; each successful
        // write is mirrored into it instead of rereading the collection.
        var roles = await ReadAllAsync(componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_ROLES");

        // Rows without an organization, other than instance-scope roles, move
        // to the default organization.
        foreach (var role in roles.Where(r => IdOrEmpty(r, "Organization") == Guid.Empty
            && !string.Equals(r.GetValueOrDefault("Scope")?.ToString(),
                "Instance", StringComparison.OrdinalIgnoreCase)))
        {
            // A moved row is marked standard when its name matches a StandardRoles name ignoring
            // case. For example, a legacy row whose name differs from a standard name only in
            // letter case becomes standard, and the second loop then finds it for the default
            // organization.
            var standard = AuthenticationProviderRoles.StandardRoles.Any(s => string.Equals(s.Item1,
                role.GetValueOrDefault("Name")?.ToString(), StringComparison.OrdinalIgnoreCase));
            // The update sends only Organization and IsStandard, keyed by the row's parsed Id.
            var updateResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES",
                    Id = IdOrEmpty(role, "Id"),
                    Data = new Dictionary<string, object>
                    {
                        { "Organization", defaultOrganizationId },
                        { "IsStandard", standard }
                    }
                }
            });
            // Stops at the first failed update, and rows moved earlier stay moved. On a rerun
            // those rows no longer have an empty Organization, so only the remaining ones are
            // selected again.
            if (!updateResult.Success)
            {
                return updateResult;
            }
            // Mirrors the write into the loaded row so StandardRoleId sees it under the default
            // organization. Without this, the second loop would insert a duplicate standard role
            // there.
            role["Organization"] = defaultOrganizationId;
            role["IsStandard"] = standard;
        }

        // Organizations whose Id is missing or not a GUID map to Guid.Empty and are skipped, so no
        // roles are created for them.
        foreach (var organizationId in organizations
            .Select(o => IdOrEmpty(o, "Id"))
            .Where(id => id != Guid.Empty))
        {
            // Each StandardRoles entry is deconstructed into a name and a level; the level is
            // copied into the new row.
            foreach (var (name, level) in AuthenticationProviderRoles.StandardRoles)
            {
                // Presence is matched on organization plus case-insensitive name only, regardless
                // of IsStandard. A custom role already using a standard name therefore prevents
                // the standard one from being inserted.
                if (StandardRoleId(roles, organizationId, name) != Guid.Empty)
                {
                    continue;
                }
                // The Id is generated here rather than read back, so the row can go straight into
                // the in-memory list.
                var created = NewStandardRole(organizationId, name, level);
                var addResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES",
                        Data = created
                    }
                });
                // Logs role, organization and error code, then returns the failure; roles inserted
                // before it remain and are skipped on a rerun.
                if (!addResult.Success)
                {
                    _logger.LogError("Could not add role {Role} to organization {Organization}: {Error}. On an existing instance, run Migrations/organization-roles.sql first so role names are unique per organization.",
                        name, organizationId, addResult.ErrorCode);
                    return addResult;
                }
                // Keeps the index current, so a name repeated in StandardRoles would not be
                // inserted twice for the same organization.
                roles.Add(created);
            }
        }
        // Returned also when no row needed moving or inserting.
        return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).DATA_PHASE_COMPLETED.GetAPIResult();
    }

    /// <summary>
    /// Description simply repeats the name, and IsStandard is always true for rows built here.
    /// </summary>
    private static Dictionary<string, object> NewStandardRole(Guid organizationId, string name, int level) => new()
    {
        { "Id", Guid.NewGuid() },
        { "Name", name },
        { "Description", name },
        { "Level", level },
        { "Organization", organizationId },
        { "IsStandard", true }
    };

    /// <summary>
    /// Returns the Id of the first role with this organization and name, ignoring case, or
    /// Guid.Empty when none matches, because FirstOrDefault on Guid yields Guid.Empty. Callers read
    /// Guid.Empty as absent.
    /// </summary>
    private static Guid StandardRoleId(IEnumerable<Dictionary<string, object>> roles, Guid organizationId, string name)
        => roles.Where(r => IdOrEmpty(r, "Organization") == organizationId
            && string.Equals(r.GetValueOrDefault("Name")?.ToString(), name, StringComparison.OrdinalIgnoreCase))
            .Select(r => IdOrEmpty(r, "Id")).FirstOrDefault();

    /// <summary>
    /// If several organizations are flagged default, the first in read order wins; if none is
    /// flagged, the result is Guid.Empty.
    /// </summary>
    private static Guid DefaultOrganizationIdOf(IEnumerable<Dictionary<string, object>> organizations)
        => organizations.Where(o => IsTrue(o.GetValueOrDefault("IsDefault")))
            .Select(o => IdOrEmpty(o, "Id")).FirstOrDefault();

    /// <summary>
    /// Works whether the stored value is a Guid or text, since it parses ToString(). A missing key,
    /// a null value or unparseable text such as "abc" all give Guid.Empty.
    /// </summary>
    private static Guid IdOrEmpty(Dictionary<string, object> row, string column)
        => Guid.TryParse(row.GetValueOrDefault(column)?.ToString(), out var id) ? id : Guid.Empty;

    // -- Roles workspace actions --------------------------------------------

    public async Task<APIResult> UpdateOrganizationMemberRoles(object obj)
    {
        // A payload that deserializes to null is replaced by an empty model, so the plugin never
        // receives a null request.
        var request = obj.DeserializeSingleValue<UpdateOrganizationMemberRolesModel>() ?? new UpdateOrganizationMemberRolesModel();
        return await CallPlugin(plugin => plugin.UpdateOrganizationMemberRoles(request));
    }

    public async Task<APIResult> SetOrganizationOwner(object obj)
    {
        var request = obj.DeserializeSingleValue<SetOrganizationOwnerModel>() ?? new SetOrganizationOwnerModel();
        return await CallPlugin(plugin => plugin.SetOrganizationOwner(request));
    }

    public async Task<APIResult> GetOrganizationPlan(object obj)
    {
        var request = obj.DeserializeSingleValue<GetOrganizationPlanModel>() ?? new GetOrganizationPlanModel();
        return await CallPlugin(plugin => plugin.GetOrganizationPlan(request));
    }

    public async Task<APIResult> SetOrganizationPlan(object obj)
    {
        var request = obj.DeserializeSingleValue<SetOrganizationPlanModel>() ?? new SetOrganizationPlanModel();
        return await CallPlugin(plugin => plugin.SetOrganizationPlan(request));
    }

    /// <summary>
    /// Registers the instance-scope System Administrator role (level 5) so
    /// SetSystemAdministrator can assign it. A pre-existing legacy role named
    /// "System Administrator" keeps working: the backfill above gives it the
    /// organization instead. Safe to rerun.
    /// </summary>
    private async Task<APIResult> AddSystemAdministratorRoleAsync(IComponentContext componentContext)
    {
        // Roles may predate the Scope attribute.
        var scopeResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).AddAttribute,
            Data = new AddAttributeModel
            {
                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES",
                AttributeInfo = new AttributeInfo
                {
                    Name = "Scope",
                    Datatype = AttributeDataType.ShortText,
                    IsRequired = false,
                    IsUnique = false,
                    IsForeignKey = false
                }
            }
        });
        // An existing Scope attribute counts as success so reruns pass; any other failure returns
        // before any role row is read or written.
        if (!scopeResult.Success
            && scopeResult.ErrorCode != DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_ALREADY_EXISTS.Code)
        {
            return scopeResult;
        }

        // Already present (instance scope, by name): nothing to add. A role
        // with the same name in another organization is a different row.
        var existing = await ReadAllAsync(componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_ROLES");
        // Only a row that is both instance-scope and named System Administrator counts. A
        // same-named row without Scope "Instance" does not, so the instance row is still inserted
        // beside it.
        if (existing.Any(r => string.Equals(r.GetValueOrDefault("Scope")?.ToString(),
                "Instance", StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.GetValueOrDefault("Name")?.ToString(),
                "System Administrator", StringComparison.OrdinalIgnoreCase)))
        {
            // Reports VERSION_UPDATED even though nothing was written, the same code as the insert
            // path, so callers cannot tell the two apart.
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).VERSION_UPDATED.GetAPIResult();
        }

        // The row carries no Id or Organization. Its Scope of "Instance" keeps the backfill filter
        // above from ever moving it into an organization.
        var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES",
                Data = new Dictionary<string, object>
                {
                    { "Name", "System Administrator" },
                    { "Description", "Runs the whole instance under the policies root writes for it" },
                    { "Level", 5 },
                    { "IsStandard", false },
                    { "Scope", "Instance" }
                }
            }
        });
        // A failed insert is returned unchanged, so its database error code reaches the caller.
        return result.Success ? CoreSuccessCodeExtension.Core(SuccessCodes.Get()).VERSION_UPDATED.GetAPIResult() : result;
    }

    // -- Shadow organizations -----------------------------------------------

    public async Task<APIResult> CreateShadowOrganization(object obj)
    {
        // Same null-to-empty-model substitution as the other request methods.
        var request = obj.DeserializeSingleValue<CreateShadowOrganizationModel>() ?? new CreateShadowOrganizationModel();
        return await CallPlugin(plugin => plugin.CreateShadowOrganization(request));
    }

    public async Task<APIResult> ImportOrganizationMember(object obj)
    {
        var request = obj.DeserializeSingleValue<ImportOrganizationMemberModel>() ?? new ImportOrganizationMemberModel();
        return await CallPlugin(plugin => plugin.ImportOrganizationMember(request));
    }

    /// <summary>
    /// Adds the optional boolean IsShadow column to organizations.
    /// </summary>
    private static async Task<APIResult> AddOrganizationIsShadowAsync(IComponentContext componentContext)
    {
        var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).AddAttribute,
            Data = new AddAttributeModel
            {
                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS",
                AttributeInfo = new AttributeInfo
                {
                    Name = "IsShadow",
                    Datatype = AttributeDataType.Boolean,
                    IsRequired = false,
                    IsUnique = false,
                    IsForeignKey = false
                }
            }
        });
        // Success and an already-existing attribute both map to VERSION_UPDATED; any other error
        // is passed through.
        return result.Success || result.ErrorCode == DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_ALREADY_EXISTS.Code
            ? CoreSuccessCodeExtension.Core(SuccessCodes.Get()).VERSION_UPDATED.GetAPIResult()
            : result;
    }

    /// <summary>
    /// Lists members holding the instance-scope System Administrator role.
    /// </summary>
    public async Task<APIResult> GetSystemAdministrators()
        => await CallPlugin(plugin => plugin.GetSystemAdministrators());

    public async Task<APIResult> SetSystemAdministrator(object obj)
    {
        // The deserialized model, or an empty one when the payload yields null, is passed
        // unchanged to the plugin.
        var request = obj.DeserializeSingleValue<SetSystemAdministratorModel>() ?? new SetSystemAdministratorModel();
        return await CallPlugin(plugin => plugin.SetSystemAdministrator(request));
    }

    /// <summary>
    /// Adds the optional RestrictedMembers column as LongString, a type distinct from the String
    /// used for Plan and PlanStatus.
    /// </summary>
    private static async Task<APIResult> AddOrganizationRestrictedMembersAsync(IComponentContext componentContext)
    {
        var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).AddAttribute,
            Data = new AddAttributeModel
            {
                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS",
                AttributeInfo = new AttributeInfo
                {
                    Name = "RestrictedMembers",
                    Datatype = AttributeDataType.LongText,
                    IsRequired = false,
                    IsUnique = false,
                    IsForeignKey = false
                }
            }
        });
        // An already-existing column counts as success, so a rerun still completes.
        return result.Success || result.ErrorCode == DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_ALREADY_EXISTS.Code
            ? CoreSuccessCodeExtension.Core(SuccessCodes.Get()).VERSION_UPDATED.GetAPIResult()
            : result;
    }

    /// <summary>
    /// Adds the optional PlanStatus text column to organizations.
    /// </summary>
    private static async Task<APIResult> AddOrganizationPlanStatusAsync(IComponentContext componentContext)
    {
        var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).AddAttribute,
            Data = new AddAttributeModel
            {
                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS",
                AttributeInfo = new AttributeInfo
                {
                    Name = "PlanStatus",
                    Datatype = AttributeDataType.ShortText,
                    IsRequired = false,
                    IsUnique = false,
                    IsForeignKey = false
                }
            }
        });
        // Same outcome mapping as the other attribute helpers: success or an already-existing
        // column gives VERSION_UPDATED.
        return result.Success || result.ErrorCode == DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_ALREADY_EXISTS.Code
            ? CoreSuccessCodeExtension.Core(SuccessCodes.Get()).VERSION_UPDATED.GetAPIResult()
            : result;
    }

    /// <summary>
    /// Adds the optional Plan text column to organizations.
    /// </summary>
    private static async Task<APIResult> AddOrganizationPlanAsync(IComponentContext componentContext)
    {
        var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).AddAttribute,
            Data = new AddAttributeModel
            {
                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS",
                AttributeInfo = new AttributeInfo
                {
                    Name = "Plan",
                    Datatype = AttributeDataType.ShortText,
                    IsRequired = false,
                    IsUnique = false,
                    IsForeignKey = false
                }
            }
        });
        // Any error other than ATTRIBUTE_ALREADY_EXISTS is returned unchanged.
        return result.Success || result.ErrorCode == DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).ATTRIBUTE_ALREADY_EXISTS.Code
            ? CoreSuccessCodeExtension.Core(SuccessCodes.Get()).VERSION_UPDATED.GetAPIResult()
            : result;
    }
}
