/*
 * Most request methods turn a loosely typed payload into a request model and pass it to the
 * pluggable back end through CallPlugin. When a payload is missing, they substitute an empty
 * string or a fresh model. GetSettings does not use the plugin: it reads the disable-signup
 * configuration value and wraps a boolean flag in a success result. DeclareIsolationAsync asks the
 * database provider to set an isolation level on each declared collection and only logs failures.
 * MigrateToOrganizationRolesAsync adds columns, ensures organization roles, reads the
 * organizations, roles, user roles and members, queues missing role assignments, inserts the
 * queued assignments in one batch, and finally rewrites Admin members to Member.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Provider.Authentication.Extensions;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Authentication;

public partial class AuthenticationProvider : TalteRexProviderBase, IAuthenticationProvider
{
    public async Task<APIResult> Verify(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<VerifyModel>(obj);

        // A null payload or a missing token becomes an empty string, so the plugin always receives
        // a non-null token; what an empty token means is left to the plugin.
        return await CallPlugin(async plugin => await plugin.Verify(requestData?.Token ?? ""));
    }


    public async Task<APIResult> ForgotPassword(object obj)
    {
        var request = ActionHelper.DeserializeSingleValue<ForgotPasswordModel>(obj);

        return await CallPlugin(async plugin => await plugin.ForgotPassword(request?.Email ?? ""));
    }

    public async Task<APIResult> ChangeEmail(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<ChangeEmailModel>(obj);

        // Unlike the neighbouring methods, this passes the whole model; a payload that fails to
        // deserialize becomes a default-constructed ChangeEmailModel.
        return await CallPlugin(async plugin => await plugin.ChangeEmail(requestData ?? new ChangeEmailModel()));
    }



    public async Task<APIResult> IsUsernameAvailable(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<IsUsernameAvailableModel>(obj);

        return await CallPlugin(async plugin => await plugin.IsUsernameAvailable(requestData?.Username ?? ""));
    }

    public async Task<APIResult> IsEmailAvailable(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<IsEmailAvailableModel>(obj);

        return await CallPlugin(async plugin => await plugin.IsEmailAvailable(requestData?.Email ?? ""));
    }

    public async Task<APIResult> GetUserProfile()
    {
        return await CallPlugin(async plugin => await plugin.GetUserProfile());
    }

    public async Task<APIResult> SearchUsers(object obj)
    {
        // The "?? new" fallback means the plugin never receives a null request model, only one
        // with default property values.
        var requestData = ActionHelper.DeserializeSingleValue<SearchUsersModel>(obj) ?? new SearchUsersModel();

        return await CallPlugin(async plugin => await plugin.SearchUsers(requestData));
    }

    public async Task<APIResult> GetUsersByIds(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<GetUsersByIdsModel>(obj) ?? new GetUsersByIdsModel();

        return await CallPlugin(async plugin => await plugin.GetUsersByIds(requestData));
    }

    public async Task<APIResult> ListUsers(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<ListUsersModel>(obj) ?? new ListUsersModel();

        return await CallPlugin(async plugin => await plugin.ListUsers(requestData));
    }

    public async Task<APIResult> GetCurrentAccount()
    {
        return await CallPlugin(async plugin => await plugin.GetCurrentAccount());
    }

    public async Task<APIResult> UpdateCurrentAccount(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<UpdateCurrentAccountModel>(obj) ?? new UpdateCurrentAccountModel();

        return await CallPlugin(async plugin => await plugin.UpdateCurrentAccount(requestData));
    }

    public async Task<APIResult> UpsertCurrentUserProfile(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<UpsertCurrentUserProfileModel>(obj) ?? new UpsertCurrentUserProfileModel();

        return await CallPlugin(async plugin => await plugin.UpsertCurrentUserProfile(requestData));
    }

    public async Task<APIResult> GetUserProfileById(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<GetUserProfileByIdModel>(obj) ?? new GetUserProfileByIdModel();

        return await CallPlugin(async plugin => await plugin.GetUserProfileById(requestData));
    }

    public async Task<APIResult> ListRoles()
    {
        return await CallPlugin(async plugin => await plugin.ListRoles());
    }

    public async Task<APIResult> FindUserIdByEmail(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<FindUserIdByEmailModel>(obj) ?? new FindUserIdByEmailModel();

        return await CallPlugin(async plugin => await plugin.FindUserIdByEmail(requestData));
    }

    public async Task<APIResult> GetUserAccessInfo(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<GetUserAccessInfoModel>(obj) ?? new GetUserAccessInfoModel();

        return await CallPlugin(async plugin => await plugin.GetUserAccessInfo(requestData));
    }

    public async Task<APIResult> GetUserAccountById(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<GetUserAccountByIdModel>(obj) ?? new GetUserAccountByIdModel();

        return await CallPlugin(async plugin => await plugin.GetUserAccountById(requestData));
    }

    public Task<APIResult> GetSettings()
    {
        var disableSignupKey = OBROVIKConfiguration.Get()
            .Provider()
            .Authentication()
            .AuthenticationProviderDisableSignup;
        // The configuration read is awaited synchronously through GetAwaiter().GetResult(), so the
        // caller is blocked until the value arrives and the method then returns an already
        // completed task.
        var rawValue = _componentContext.Config
            .GetConfig(GetCode(), disableSignupKey)
            .ConfigureAwait(false).GetAwaiter().GetResult();
        // The raw value is parsed through its string form: "true" or "True" gives true, while
        // null, "false", "1" or "yes" all give false, so signup stays enabled unless the setting
        // is explicitly true.
        bool signupDisabled = rawValue != null && bool.TryParse(rawValue.ToString(), out var parsedValue) && parsedValue;
        // The response key is a fixed name, independent of the configuration key looked up above.
        var data = new Dictionary<string, object?>
        {
            { "OBROVIK_PROVIDER_AUTHENTICATION_DISABLE_SIGNUP", signupDisabled}
        };

        return Task.FromResult(SuccessCodes.Get().Authentication().SETTINGS_LOADED.GetAPIResult(data));
    }

    public async Task<APIResult> VerifyToken()
    {
        return await CallPlugin(async plugin => await plugin.VerifyToken());
    }


    private static async Task DeclareIsolationAsync(IComponentContext componentContext)
    {
        foreach (var declaration in IsolationDeclarations)
        {
            // Each declaration is handled on its own: a failed result or an exception is written
            // to the console and the loop goes on, so one bad collection never blocks the rest and
            // the caller is never told.
            try
            {
                var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = "OBROVIK_PROVIDER_DATABASE_SET_COLLECTION_ISOLATION",
                    Data = new Dictionary<string, object?>
                    {
                        ["Collection"] = declaration.collection,
                        ["Isolation"] = declaration.isolation,
                        ["IsolationReason"] = declaration.reason
                    }
                });
                if (!result.Success)
                {
                    Console.WriteLine($"[Isolation] {declaration.collection}: {result.ErrorCode} {result.AdditionalErrorInformation}");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[Isolation] " + declaration.collection + ": " + e.Message);
            }
        }
    }

    private async Task<APIResult> MigrateToOrganizationRolesAsync(IComponentContext componentContext)
    {
        try
        {
            // All three columns are optional and non-unique, so rows that existed before the
            // migration stay valid without backfilling.
            foreach (var (collection, name, datatype) in new[]
            {
                ("OBROVIK_PROVIDER_AUTHENTICATION_ROLES", "Organization", AttributeDataType.UniqueIdentifier),
                ("OBROVIK_PROVIDER_AUTHENTICATION_ROLES", "IsStandard", AttributeDataType.Boolean),
                ("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS", "RoleIds", AttributeDataType.Json)
            })
            {
                var addColumn = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().AddAttribute,
                    Data = new AddAttributeModel
                    {
                        Collection = collection,
                        AttributeInfo = new AttributeInfo
                        {
                            Name = name,
                            Datatype = datatype,
                            IsRequired = false,
                            IsUnique = false,
                            IsForeignKey = false
                        }
                    }
                });
                // ATTRIBUTE_ALREADY_EXISTS counts as success, so a rerun passes this step; any
                // other failure returns before any data is read or changed.
                if (!addColumn.Success && addColumn.ErrorCode != ErrorCodes.Get().Database().ATTRIBUTE_ALREADY_EXISTS.Code)
                {
                    return addColumn;
                }
            }

            // The roles are read only after this call, so roleById includes whatever this step
            // created; a failure stops the migration before any member is touched.
            var ensureRoles = await EnsureOrganizationRolesAsync(componentContext);
            if (!ensureRoles.Success)
            {
                return ensureRoles;
            }

            var organizations = await ReadAllAsync(componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS");
            // The default organization's id is used below to exempt its members from the
            // per-organization User role.
            var defaultOrganizationId = DefaultOrganizationIdOf(organizations);

            var roles = await ReadAllAsync(componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_ROLES");
            var userRoles = await ReadAllAsync(componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES");
            var members = await ReadAllAsync(componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS");
            // Rows with no Id are dropped; duplicate Ids would make ToDictionary throw, and the
            // outer catch would turn that into a generic error.
            var roleById = roles.Where(r => IdOrEmpty(r, "Id") != Guid.Empty)
                .ToDictionary(r => IdOrEmpty(r, "Id"), r => r);
            // This set is seeded with the existing (User, Role) pairs and also tracks pairs queued
            // in this run, so each pair is written at most once.
            var held = userRoles.Select(ur => (User: IdOrEmpty(ur, "User"), Role: IdOrEmpty(ur, "Role"))).ToHashSet();
            var newAssignments = new List<Dictionary<string, object?>>();
            var adminMemberIds = new List<Guid>();

            // This rejects unknown role ids, including Guid.Empty, because roleById never holds an
            // empty key. It also rejects pairs already held, and it marks new pairs as held at
            // once so that later members and the admin loop below see them.
            void AssignIfMissing(Guid userId, Guid roleId)
            {
                if (roleById.TryGetValue(roleId, out _) == false)
                {
                    return;
                }
                if (held.Contains((userId, roleId)))
                {
                    return;
                }
                held.Add((userId, roleId));
                newAssignments.Add(new Dictionary<string, object?>
                {
                    ["User"] = userId,
                    ["Role"] = roleId
                });
            }

            foreach (var member in members)
            {
                var organizationId = IdOrEmpty(member, "Organization");
                var userId = IdOrEmpty(member, "User");
                // Members with no organization or no user are skipped, and so are users the
                // environment reports as root.
                if (organizationId == Guid.Empty || userId == Guid.Empty || componentContext.Environment.IsRoot(userId))
                {
                    continue;
                }

                // If the id produced for the organization and role name does not parse as a Guid,
                // the result is Guid.Empty, which AssignIfMissing then ignores.
                Guid RoleIdFor(string roleName) =>
                    Guid.TryParse(StandardRoleId(roles, organizationId, roleName).ToString(), out var roleRowId) ? roleRowId : Guid.Empty;

                var memberRole = OrganizationRoles.Normalize(member.GetValueOrDefault("Role")?.ToString());
                // The role is normalized before comparison, and both Owner and Admin count as
                // administrators.
                var isAdmin = memberRole is "Owner" or "Admin";
                if (organizationId != defaultOrganizationId)
                {
                    AssignIfMissing(userId, RoleIdFor("User"));
                    if (isAdmin)
                    {
                        // The query is copied with ToList because AssignIfMissing adds to held
                        // while the loop runs, and changing a HashSet during enumeration would
                        // throw. For example, an admin of organization B who holds a role named
                        // Editor receives B's Editor row if one exists; otherwise the id is not in
                        // roleById and nothing is queued.
                        foreach (var roleName in held.Where(item => item.User == userId && roleById.ContainsKey(item.Role))
                            .Select(item => roleById[item.Role]["Name"]?.ToString())
                            .ToList())
                        {
                            AssignIfMissing(userId, RoleIdFor(roleName!));
                        }
                    }
                }

                // This applies to every organization, the default one included, and to Owners as
                // well as Admins.
                if (isAdmin)
                {
                    AssignIfMissing(userId, RoleIdFor("Organization Admin"));
                }

                // Only Admin, not Owner, is rewritten to Member once the Organization Admin role
                // has been queued. These updates are written one at a time only after the role
                // assignments have been inserted, so a failure leaves the remaining members as
                // Admin for a rerun.
                if (memberRole == "Admin")
                {
                    adminMemberIds.Add(IdOrEmpty(member, "Id"));
                }
            }

            // The batch insert is skipped when nothing is queued; on a rerun, every pair is found
            // in held and the count is zero.
            if (newAssignments.Count > 0)
            {
                var inserted = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                    Data = new InsertMutipleRecordsModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES",
                        Data = newAssignments
                    }
                });
                if (!inserted.Success)
                {
                    return inserted;
                }
            }

            foreach (var adminMemberId in adminMemberIds)
            {
                var normalized = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS",
                        Id = adminMemberId,
                        Data = new Dictionary<string, object?> { { "Role", "Member" } }
                    }
                });
                if (!normalized.Success)
                {
                    return normalized;
                }
            }

            _logger.LogInformation("Organization roles migration: {Count} role assignments added.", newAssignments.Count);
            // VERSION_UPDATED is returned even when no assignments were added.
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).VERSION_UPDATED.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown while reading, becomes a generic error carrying
            // its message; writes made before the exception stay in place.
            _logger.LogError(ex, "Organization roles migration failed");
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC
                .GetAPIResult("Organization roles migration failed: " + ex.Message);
        }
    }
}
