/*
 * Links external login identities to workspace users, turns stored media rows into avatar links,
 * reports installation and answers role listings. GetRoles works out the caller's organization and
 * reads its roles with the requested paging. If the first page comes back empty, it seeds the
 * standard roles, syncs the organization admin and reads again. Root users also get every
 * instance-scoped role. Each listing carries the Read, Write, Update and Delete permissions the
 * caller holds for this plugin. Every public method catches its own exceptions and reports them as
 * a result or a log entry instead of throwing.
 */
using System.Net;
using System.Security.Cryptography;
using System.Linq.Expressions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Authentication.Identity;

/// <summary>
/// Authentication provider plugin for Dorravel Workspace.
/// </summary>
public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    /// <summary>
    /// Installation does no work and always returns the component-installed success result unless
    /// building that result throws.
    /// </summary>
    public Task<APIResult> Install()
    {
        try
        {
            return Task.FromResult(SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult());
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            // The exception message is passed through as the detail of the generic error.
            return Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message));
        }
    }

    /// <summary>
    /// Any failure while checking the environment is logged and treated as not root, so callers
    /// fall back to non-root behaviour.
    /// </summary>
    private Task<bool> IsRootUser(Guid currentUserId)
    {
        try
        {
            return Task.FromResult(_componentContext.Environment.IsRoot(currentUserId));
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Ensures a row exists in OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES mapping
    /// the given workspace user to an external (provider, subject) identity.
    ///
    /// Idempotent: if a row with the same ProviderSubjectKey already exists, this is a
    /// no-op. If not, a row is inserted with Provider, Subject, and ProviderSubjectKey.
    /// Failures are logged but never thrown.
    /// </summary>
    public async Task EnsureIdentityRowAsync(Guid userId, string provider, string subject)
    {
        // An empty user id or a blank provider or subject returns silently without touching the
        // database.
        if (userId == Guid.Empty || string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(subject))
        {
            return;
        }

        try
        {
            // The provider and subject are joined with a colon, so provider "google" and subject
            // "123" give the key "google:123".
            var providerSubjectKey = $"{provider}:{subject}";

            // The key is matched without case sensitivity, so keys differing only in letter case
            // count as the same identity.
            var existing = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { Name = "ProviderSubjectKey", Condition = AttributeCondition.Equal, Value = providerSubjectKey, CaseSensitive = false }
                });

            // Only a successful lookup with at least one row stops the insert; a failed lookup
            // falls through and inserts.
            if (existing.Success && existing.Data is List<Dictionary<string, object>> rows && rows.Count > 0)
            {
                return;
            }

            // The user id is stored under the column named by UserRoleName next to the provider,
            // subject and combined key.
            var attributes = new Dictionary<string, object>
            {
                { UserRoleName, userId },
                { "Provider", provider },
                { "Subject", subject },
                { "ProviderSubjectKey", providerSubjectKey }
            };

            // The user being linked is also passed as the acting user for the insert.
            await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES", attributes, userId);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to ensure UserIdentities row for user {UserId} provider {Provider}", userId, provider);
        }
    }

    /// <summary>
    /// Returns the /media/{Id} URL under OBROVIK_BASE_URL for a row of OBROVIK_PROVIDER_MEDIA_MEDIA.
    /// Returns empty string if the row can't be loaded or no base URL is configured.
    /// </summary>
    private async Task<string> AvatarUrlForMediaIdAsync(Guid mediaId)
    {
        // The media id is used only to confirm the row exists; nothing from the row goes into the
        // link.
        var filters = new List<DatabaseQuerySearchItem>
        {
            new DatabaseQuerySearchItem { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = mediaId }
        };

        var response = await GetRecordsActionResult("OBROVIK_PROVIDER_MEDIA_MEDIA", filters);
        var data = response.Data as List<Dictionary<string, object>>;
        var first = data?.FirstOrDefault();
        // A missing result, a result of another type or an empty first row all give an empty
        // string.
        if (first == null || first.Count == 0)
        {
            return "";
        }

        var baseUrl = _componentContext.Environment.GetEnv("OBROVIK_BASE_URL");
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return "";
        }

        // A trailing slash on the base URL is trimmed so the path never has a double slash before
        // "media".
        return $"{baseUrl.TrimEnd('/')}/media/{mediaId}";
    }

    public async Task<APIResult> GetRoles(object obj)
    {
        try
        {
            var getRolesModel = ActionHelper.DeserializeSingleValue<GetRolesModel>(obj);

            // A missing model or missing paging values default to -1, which GetRoles uses for its
            // unpaged request.
            var PageSize = getRolesModel?.PageSize ?? -1;
            var Page = getRolesModel?.Page ?? -1;

            // Roles are scoped to the caller's organization when one is known.
            var httpContext = _contextAccessor.HttpContext;
            const string roleTable = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES";
            var selectSettings = new SelectSettings
            {
                PageSize = PageSize,
                Page = Page
            };

            // When the request names an organization to act in, active membership is required and
            // its organization id is used; otherwise the caller's own organization is used, which
            // may be null.
            Guid? orgId = ActInOrganizationId(httpContext) != Guid.Empty
                ? IdOf((await RequireActiveMembershipAsync()).Item2, "Id")
                : CallerOrganizationId();
            // With no organization id there is no filter, and the roles query runs unfiltered.
            var orgFilter = orgId.HasValue
                ? Where(("Organization", orgId.Value))
                : null;
            var orgRoles = await GetRecordsActionResult(roleTable, orgFilter!, selectSettings);
            if (!orgRoles.Success)
            {
                return orgRoles;
            }
            var orgList = orgRoles.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();

            // If the org has no roles yet, ensure the standard roles exist for it before re-querying.
            if (orgId.HasValue && orgList.Count == 0 && Page <= 1)
            {
                // Standard roles are seeded only on the first page or an unpaged request, so an
                // empty later page never triggers seeding.
                await EnsureStandardRolesAsync(orgId.Value);
                await SyncOrganizationAdminSubjectAsync();
                // The same filter and paging are reused so the re-read covers the roles that were
                // just created.
                var created = await GetRecordsActionResult(roleTable, orgFilter!, selectSettings);
                orgList = created.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
            }

            // Root user additionally sees every instance-scoped role.
            if (orgId.HasValue && await IsRootUser(CurrentUserId()))
            {
                // Instance roles are always read unpaged.
                var instanceRoles = await GetRecordsActionResult(roleTable,
                    Where(("Scope", InstanceRoleScope)),
                    new SelectSettings { PageSize = -1, Page = -1 });
                if (instanceRoles.Data is List<Dictionary<string, object>> instanceList)
                {
                    // They are added after the organization page, so the list can hold more rows
                    // than PageSize.
                    orgList.AddRange(instanceList);
                }
            }

            // Allowed actions for the calling user, so callers can gate UI elements
            // (Add/Edit/Delete buttons) without a second roundtrip.
            var allowedData = await _componentContext.Actions.RunAction(
                new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Authorization().GetAllowedActions,
                    Data = new { }
                });
            // A failed call or data of an unexpected shape gives an empty map, which leaves the
            // caller with no permissions.
            var allowedActions = allowedData?.Success == true
                ? (allowedData.Data as Dictionary<string, List<string>>) ?? new Dictionary<string, List<string>>()
                : new Dictionary<string, List<string>>();

            // A "*" key grants every action regardless of the per-plugin lists.
            bool all = allowedActions.ContainsKey("*");
            // Only the action codes listed under this plugin's own code count, compared
            // case-sensitively.
            HashSet<string> allowed = new HashSet<string>(allowedActions.GetValueOrDefault(GetCode()) ?? new List<string>(), StringComparer.Ordinal);
            bool CanAccess(string action) => all || allowed.Contains(action);

            Dictionary<string, string> actionMap = new Dictionary<string, string>
            {
                { "Read", "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_GET_ROLES" },
                { "Write", "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_CREATE_ROLE" },
                { "Update", "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_UPDATE_ROLE" },
                { "Delete", "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_DELETE_ROLE" }
            };
            // For example, allowed codes GET_ROLES and UPDATE_ROLE give the permissions ["Read",
            // "Update"] in the map's order.
            List<string> permissions = actionMap.Where(entry => CanAccess(entry.Value)).Select(entry => entry.Key).ToList();

            var responseData = new
            {
                Permissions = permissions,
                Data = orgList
            };

            return SuccessCodes.Get().IdentityAuthentication().ROLES_FETCHED.GetAPIResult(data: responseData);
        }
        catch (TalteRexException e)
        {
            // Workspace exceptions, such as a failed membership check, keep their own result code
            // instead of becoming a generic error.
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }
}
