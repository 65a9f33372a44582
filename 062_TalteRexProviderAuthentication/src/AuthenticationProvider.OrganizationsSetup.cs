/*
 * Reads whole authentication tables through database actions and writes organization and
 * membership records back. MigrateToOrganizationsAsync drives the run: it creates each missing
 * table from its definition file, finds the root user, and calls EnsureDefaultOrganizationAsync.
 * It then reads the organizations and memberships again and gives every user who has no membership
 * exactly one row. MoveDefaultOrganizationFlagAsync is separate; like
 * EnsureDefaultOrganizationAsync, it stores the chosen default id in the provider config. Every
 * read goes through ReadAllAsync, whose case-insensitive dictionaries let lookups such as "Id" or
 * "IsDefault" match any column casing.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Provider.Authentication.Extensions;
using Microsoft.Extensions.Logging;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TalteRex.Provider.Authentication;

/// <summary>
/// Organization setup for the Authentication provider.
///
/// Creates any missing organization table from the provider's definition
/// files, ensures a default organization exists, and adds a membership for
/// every user that does not have one yet: the root user becomes Owner,
/// instance admins become Admin, everyone else Member. On standalone
/// instances every user other than root gets a personal organization.
/// </summary>
public partial class AuthenticationProvider : TalteRexProviderBase, IAuthenticationProvider
{
    #region Backfill

    /// <summary>
    /// Returns the insert's failed result if the default organization cannot be created, otherwise
    /// DATA_PHASE_COMPLETED or the result of the membership insert. rootUserId may be Guid.Empty
    /// when no root user exists; the organization is then inserted with no UserId and Owner set to
    /// Guid.Empty, and no membership is added.
    /// </summary>
    private async Task<APIResult> EnsureDefaultOrganizationAsync(
        IComponentContext componentContext,
        Guid rootUserId)
    {
        List<Dictionary<string, object?>> organizations =
            await ReadAllAsync(componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS");

        // Reuse any existing flagged default, otherwise a provisioned id,
        // otherwise a generated one.
        Guid organizationId;
        // Only the first flagged row in read order is reused. If that row's Id does not parse as a
        // Guid, the else branch runs and a new default organization is inserted.
        Dictionary<string, object?>? defaultOrganization = organizations
            .FirstOrDefault(o => IsTrue(o.GetValueOrDefault("IsDefault")));
        if (defaultOrganization != null &&
            Guid.TryParse(
                defaultOrganization.GetValueOrDefault("Id")?.ToString(), out Guid existingId))
        {
            organizationId = existingId;
        }
        else
        {
            // The provisioned id is used only if it parses, is not Guid.Empty and no existing row
            // already has that id; otherwise a random id is generated. For example, if the
            // environment holds an id already taken by a non-default organization, NewGuid is
            // used.
            organizationId = Guid.TryParse(
                    componentContext.Environment.GetEnv(
                        "OBROVIK_DEFAULT_ORGANIZATION_ID"),
                    out Guid provisioned) &&
                provisioned != Guid.Empty &&
                !organizations.Any(o =>
                    string.Equals(
                        o.GetValueOrDefault("Id")?.ToString(),
                        provisioned.ToString(),
                        StringComparison.OrdinalIgnoreCase))
                    ? provisioned
                    : Guid.NewGuid();

            // The slug is checked against every slug read above, so the default organization never
            // reuses an existing slug.
            APIResult organizationResult = await componentContext.Actions.RunAction(
                new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS",
                        UserId = rootUserId != Guid.Empty ? rootUserId : null,
                        Data = new Dictionary<string, object?>
                        {
                            ["Id"] = organizationId,
                            ["Name"] = DefaultOrganizationName,
                            ["Slug"] = UniqueSlug(DefaultOrganizationName, organizations),
                            ["IsDefault"] = true,
                            ["Owner"] = rootUserId,
                            ["OwnerCount"] = 1
                        }
                    }
                });

            // Returning here skips the config write below, so the config only ever names an
            // organization whose record exists.
            if (!organizationResult.Success)
            {
                return organizationResult;
            }
        }

        // Register it as the provider's default organization.
        await componentContext.Config.SetConfig(
            GetCode(),
            OBROVIKConfiguration.Get().Provider().Authentication()
                .AuthenticationProviderDefaultOrganization,
            organizationId.ToString());

        // With no root user there is no owner membership to add, and the phase still counts as
        // completed.
        if (rootUserId == Guid.Empty)
        {
            return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED
                .GetAPIResult();
        }

        List<Dictionary<string, object?>> memberships =
            await ReadAllAsync(componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS");
        // Only membership in this particular organization counts, so a rerun adds no duplicate
        // Owner row, while membership elsewhere does not stop one being added.
        bool rootIsMember = memberships.Any(m =>
            SameId(m, "Organization", organizationId) &&
            SameId(m, "User", rootUserId));
        if (rootIsMember)
        {
            return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED
                .GetAPIResult();
        }

        // Because MigrateToOrganizationsAsync reads the memberships after this insert, root is
        // already in its membership set and is skipped in its user loop.
        return await InsertMembershipsAsync(componentContext,
        [
            NewMembership(organizationId, rootUserId, "Owner", DateTime.UtcNow)
        ]);
    }

    /// <summary>
    /// Runs in a fixed order: tables, root lookup, default organization, then per-user memberships.
    /// The first failed action result is returned unchanged, and any thrown exception becomes a
    /// GENERIC error. Existing tables and users with memberships are skipped, so a rerun after a
    /// partial failure picks up where the last run stopped.
    /// </summary>
    private async Task<APIResult> MigrateToOrganizationsAsync(
        IComponentContext componentContext)
    {
        try
        {
            // Organizations come first, then members, then invitations; each table is created and
            // registered before the next one is checked.
            foreach (string definitionFile in new[]
            {
                OrganizationsDefinitionFile,
                OrganizationMembersDefinitionFile,
                OrganizationInvitationsDefinitionFile
            })
            {
                // The table name is the definition file's name without its extension, and
                // existence is judged by a one-record probe read.
                if (await CollectionExistsAsync(
                        componentContext, CollectionNameOf(definitionFile)))
                {
                    continue;
                }

                // The definition file is read from the installation twice: once to create the
                // table and once to record its collection information. Both steps must succeed
                // before the next file is handled.
                APIResult createCollection = await componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database()
                            .CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel
                        {
                            CollectionDefinition = _componentContext.Storage
                                .ReadFileFromInstallation(definitionFile)
                        }
                    });
                if (!createCollection.Success)
                {
                    return createCollection;
                }

                APIResult insertInformation = await componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database()
                            .InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel
                        {
                            CollectionDefinition = _componentContext.Storage
                                .ReadFileFromInstallation(definitionFile)
                        }
                    });
                if (!insertInformation.Success)
                {
                    return insertInformation;
                }
            }

            List<Dictionary<string, object?>> users =
                await ReadAllAsync(componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_USERS");

            // The root user is the first user whose Id parses, is not empty and is reported as
            // root by the environment. If none qualifies, the result is Guid.Empty.
            Guid rootUserId = users
                .Select(u =>
                    Guid.TryParse(u.GetValueOrDefault("Id")?.ToString(), out Guid id)
                        ? id
                        : Guid.Empty)
                .FirstOrDefault(id => id != Guid.Empty && componentContext.Environment.IsRoot(id));

            APIResult defaultOrganizationResult =
                await EnsureDefaultOrganizationAsync(componentContext, rootUserId);
            if (!defaultOrganizationResult.Success)
            {
                return defaultOrganizationResult;
            }

            // Read again after EnsureDefaultOrganizationAsync so that a newly inserted default
            // organization and its slug are included.
            List<Dictionary<string, object?>> organizations =
                await ReadAllAsync(componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS");

            Guid defaultOrganizationId = organizations
                .Where(o => IsTrue(o.GetValueOrDefault("IsDefault")))
                .Select(o => Guid.TryParse(o.GetValueOrDefault("Id")?.ToString(), out Guid id)
                    ? id
                    : Guid.Empty)
                .FirstOrDefault();

            List<Dictionary<string, object?>> memberships =
                await ReadAllAsync(componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS");

            // Holds users with a membership in any organization. Unparseable User values add
            // Guid.Empty, which never matches because empty user ids are skipped anyway.
            HashSet<Guid> usersWithMembership =
                [.. memberships.Select(m =>
                    Guid.TryParse(m.GetValueOrDefault("User")?.ToString(), out Guid id)
                        ? id
                        : Guid.Empty)];

            // Personal organizations are made only when the instance is standalone and not
            // managed.
            bool standalone = componentContext.Environment.IsStandalone &&
                              !componentContext.Environment.IsManaged;

            DateTime now = DateTime.UtcNow;

            List<Dictionary<string, object?>> roles =
                await ReadAllAsync(componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_ROLES");
            // The Admin role is found by name, ignoring case. The value is an empty string when no
            // role has that name.
            string adminRoleId = roles
                .Where(r => string.Equals(
                    r.GetValueOrDefault("Name")?.ToString(), "Admin", StringComparison.OrdinalIgnoreCase))
                .Select(r => r.GetValueOrDefault("Id")?.ToString() ?? "")
                .FirstOrDefault() ?? "";

            List<Dictionary<string, object?>> userRoles =
                await ReadAllAsync(componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES");
            // The length guard leaves the set empty when there is no Admin role, so a blank Role
            // value can never make someone an admin.
            HashSet<Guid> instanceAdmins =
                [.. userRoles
                    .Where(ur => adminRoleId.Length > 0 &&
                        string.Equals(
                            ur.GetValueOrDefault("Role")?.ToString(), adminRoleId, StringComparison.OrdinalIgnoreCase))
                    .Select(ur =>
                        Guid.TryParse(ur.GetValueOrDefault("User")?.ToString(), out Guid id)
                            ? id
                            : Guid.Empty)];

            var newMemberships = new List<Dictionary<string, object?>>();

            foreach (Dictionary<string, object?> user in users)
            {
                // Users with an unparseable or empty Id are skipped, and so are users who already
                // have a membership; this skip is what makes a rerun add nothing twice.
                if (!Guid.TryParse(user.GetValueOrDefault("Id")?.ToString(), out Guid userId) ||
                    userId == Guid.Empty || usersWithMembership.Contains(userId))
                {
                    continue;
                }

                // When rootUserId is Guid.Empty this is true for every standalone user, so
                // everyone then gets a personal organization.
                if (standalone && userId != rootUserId)
                {
                    // Standalone instance: every user other than root gets a
                    // personal organization of their own with them as its
                    // owner. The root user stays in the default organization.
                    string displayName = user.GetValueOrDefault("Fullname")?.ToString()
                        is { Length: > 0 } fullname
                            ? fullname
                            : user.GetValueOrDefault("Username")?.ToString() ?? "My";

                    // Example: with an empty Fullname and a null Username, the name becomes "My's
                    // organization".
                    string organizationName = PersonalOrganizationName(displayName);
                    // Checked against the growing organizations list, so two users with the same
                    // display name get different slugs.
                    string slug = UniqueSlug(organizationName, organizations);

                    var organizationId = Guid.NewGuid();
                    APIResult organizationResult = await componentContext.Actions.RunAction(
                        new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertRecord,
                            Data = new InsertRecordModel
                            {
                                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS",
                                Data = new Dictionary<string, object?>
                                {
                                    ["Id"] = organizationId,
                                    ["Name"] = organizationName,
                                    ["Slug"] = slug,
                                    ["IsDefault"] = false,
                                    ["Owner"] = userId,
                                    ["OwnerCount"] = 1
                                }
                            }
                        });
                    if (!organizationResult.Success)
                    {
                        return organizationResult;
                    }

                    // Only the slug is kept in memory, because after this point the list is used
                    // solely by UniqueSlug.
                    organizations.Add(new Dictionary<string, object?> { ["Slug"] = slug });
                    // Each organization record is written at once, but the owner memberships wait
                    // for the single batch insert after the loop.
                    newMemberships.Add(
                        NewMembership(organizationId, userId, "Owner", now));
                    continue;
                }

                // Example: root gets Owner, a user holding the Admin role gets Admin, and anyone
                // else gets Member, all in the default organization.
                string role = userId == rootUserId
                    ? "Owner"
                    : instanceAdmins.Contains(userId)
                        ? "Admin"
                        : "Member";

                newMemberships.Add(NewMembership(defaultOrganizationId, userId, role, now));
            }

            // When no user needs a membership, the insert is skipped and the log reports 0.
            if (newMemberships.Count > 0)
            {
                APIResult membershipResult = await InsertMembershipsAsync(componentContext, newMemberships);
                if (!membershipResult.Success)
                {
                    return membershipResult;
                }
            }

            // The count includes personal Owner rows but not root's membership, which
            // EnsureDefaultOrganizationAsync may already have added.
            _logger.LogInformation(
                "Organizations migration: {Count} memberships added (standalone: {Standalone}).",
                newMemberships.Count,
                standalone);

            return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
        }
        catch (Exception exception)
        {
            // The exception message is copied into the returned error text.
            _logger.LogError(exception, "Organizations migration failed");
            return ErrorCodes.Get().Generic().GENERIC
                .GetAPIResult("Organizations migration failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Table name implied by a definition file, for example
    /// OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS.json ->
    /// OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS.
    /// </summary>
    private static string CollectionNameOf(string definitionFile) =>
        Path.GetFileNameWithoutExtension(definitionFile);

    /// <summary>
    /// Probes a table with a one-record read: it exists when the read
    /// either succeeds or reports that no data was found.
    /// </summary>
    private static async Task<bool> CollectionExistsAsync(
        IComponentContext componentContext,
        string collection)
    {
        // A page size of one keeps the probe to at most one row.
        APIResult result = await componentContext.Actions.RunAction(
            new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = collection,
                    SelectSettings = new SelectSettings() { PageSize = 1, Page = 1 }
                }
            });

        // NO_DATA_FOUND means the table exists but is empty. Any other error counts as missing,
        // and the caller then tries to create the table.
        return result.Success ||
            result.ErrorCode == ErrorCodes.Get().Database().NO_DATA_FOUND.Code;
    }

    /// <summary>
    /// JoinedOn and LastActiveOn share one timestamp. The migration passes the same now for its
    /// whole batch.
    /// </summary>
    private static Dictionary<string, object?> NewMembership(
        Guid organizationId,
        Guid userId,
        string role,
        DateTime now) => new()
        {
            ["Organization"] = organizationId,
            ["User"] = userId,
            ["Role"] = role,
            ["JoinedOn"] = now,
            ["LastActiveOn"] = now
        };

    /// <summary>
    /// Sends all rows in one InsertMultipleRecords action and returns that action's result
    /// unchanged.
    /// </summary>
    private async Task<APIResult> InsertMembershipsAsync(
        IComponentContext componentContext,
        List<Dictionary<string, object?>> memberships)
    {
        return await componentContext.Actions.RunAction(
            new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                Data = new InsertMutipleRecordsModel
                {
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS",
                    Data = memberships
                }
            });
    }

    /// <summary>
    /// Reads every record of a table as case-insensitive dictionaries;
    /// an empty list when the table has no rows. Any other read failure
    /// throws an InvalidOperationException.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> ReadAllAsync(
        IComponentContext componentContext,
        string collection)
    {
        APIResult result = await componentContext.Actions.RunAction(
            new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection
                }
            });

        if (!result.Success && result.ErrorCode != ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
        {
            throw new InvalidOperationException("Reading " + collection + " failed: " + result.ErrorCode);
        }

        // A string is an IEnumerable of chars, so it is ruled out explicitly; otherwise a string
        // payload would be looped over one character at a time.
        if (!result.Success || result.Data is not IEnumerable rows || result.Data is string)
        {
            return new List<Dictionary<string, object?>>();
        }

        var records = new List<Dictionary<string, object?>>();
        foreach (object? row in rows)
        {
            // Rows that are not string-keyed dictionaries are dropped without notice.
            if (row is IDictionary<string, object?> values)
            {
                // Copying with OrdinalIgnoreCase is what lets every lookup in this class ignore
                // column casing.
                records.Add(new Dictionary<string, object?>(values, StringComparer.OrdinalIgnoreCase));
            }
        }

        return records;
    }

    #endregion

    #region Default organization

    /// <summary>
    /// The new flag is set before the old flags are cleared, so at no point is no organization
    /// flagged. Failures to clear are only logged, the config is updated afterwards, and on success
    /// Data carries the organization id.
    /// </summary>
    private async Task<APIResult> MoveDefaultOrganizationFlagAsync(Guid organizationId)
    {
        // An empty id is reported as not found without reading the table.
        if (organizationId == Guid.Empty)
        {
            return ErrorCodes.Get().Authentication().ORGANIZATION_NOT_FOUND
                .GetAPIResult("");
        }

        List<Dictionary<string, object?>> organizations;
        try
        {
            organizations =
                await ReadAllAsync(_componentContext, "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS");
        }
        catch (InvalidOperationException exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
        if (!organizations.Any(o => SameId(o, "Id", organizationId)))
        {
            return ErrorCodes.Get().Authentication().ORGANIZATION_NOT_FOUND
                .GetAPIResult("");
        }

        // Collects every other flagged organization, so that several stale defaults are all
        // cleared.
        List<Guid> staleDefaultIds = organizations
            .Where(o => IsTrue(o.GetValueOrDefault("IsDefault")) &&
                !SameId(o, "Id", organizationId))
            .Select(o => Guid.Parse(o["Id"]!.ToString()!))
            .ToList();

        APIResult updateResult = await _componentContext.Actions.RunAction(
            new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS",
                    Id = organizationId,
                    Data = new Dictionary<string, object?> { ["IsDefault"] = true }
                }
            });
        if (!updateResult.Success)
        {
            return updateResult;
        }

        // A failed clear does not stop the loop or the result. More than one row may then stay
        // flagged, and EnsureDefaultOrganizationAsync reuses the first one it reads.
        foreach (Guid staleId in staleDefaultIds)
        {
            APIResult clearResult = await _componentContext.Actions.RunAction(
                new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS",
                        Id = staleId,
                        Data = new Dictionary<string, object?> { ["IsDefault"] = false }
                    }
                });
            if (!clearResult.Success)
            {
                _logger.LogWarning(
                    "SetDefaultOrganization: could not clear the old default flag on {OrganizationId}: {Error}",
                    staleId,
                    clearResult.ErrorCode);
            }
        }

        // Written even when some old flags could not be cleared, because the new default is
        // already flagged.
        await _componentContext.Config.SetConfig(
            GetCode(),
            OBROVIKConfiguration.Get().Provider().Authentication()
                .AuthenticationProviderDefaultOrganization,
            organizationId.ToString());

        return new APIResult { Success = true, Data = organizationId };
    }

    #endregion

    #region Helpers

    /// <summary>
    /// A real bool is used as it is; anything else must parse as "true", ignoring case. Null, "1"
    /// or "yes" all give false.
    /// </summary>
    private static bool IsTrue(object? value) =>
        value is bool boolValue
            ? boolValue
            : bool.TryParse(value?.ToString(), out bool parsed) && parsed;

    private static bool SameId(
        Dictionary<string, object?> row,
        string column,
        Guid id)
    {
        object? value = row.GetValueOrDefault(column);

        // Compares parsed Guids, so the stored value's format and letter case do not matter; null
        // or unparseable values give false.
        return Guid.TryParse(value?.ToString(), out Guid parsed) && parsed == id;
    }

    /// <summary>
    /// A personal organization's name derived from its owner's display name.
    /// </summary>
    private static string PersonalOrganizationName(string displayName)
    {
        // Each run of tabs or line breaks becomes one space. Names longer than 60 characters are
        // cut to 60 and trimmed again, so the suffix follows a clean word end.
        string cleanName = Regex.Replace(displayName, @"[\r\n\t]+", " ").Trim();
        if (cleanName.Length > 60)
        {
            cleanName = cleanName[..60].Trim();
        }

        return cleanName + "'s organization";
    }

    /// <summary>
    /// Derives a unique, user-agnostic slug from a name: lower-case, only
    /// [a-z0-9-], no leading/trailing or repeated hyphens, and never clashing
    /// with an existing organization's slug.
    /// </summary>
    private static string UniqueSlug(
        string name,
        IEnumerable<Dictionary<string, object?>> organizations)
    {
        // Example: "Jane Doe's organization" becomes "jane-doe-s-organization". Characters outside
        // a-z and 0-9, such as accented letters, turn into hyphens.
        string baseSlug = Regex.Replace(name.ToLowerInvariant(), @"[^a-z0-9]+", "-")
            .Trim('-');

        // A name made only of symbols or spaces falls back to "organization".
        if (baseSlug.Length == 0)
        {
            baseSlug = "organization";
        }

        if (baseSlug.Length > 48)
        {
            // Trimming after the cut removes a hyphen left at position 48, so the result may be
            // shorter than 48 characters.
            baseSlug = baseSlug[..48].Trim('-');
        }

        // Rows without a Slug add an empty string, which never matches because baseSlug is never
        // empty.
        var existing = organizations
            .Select(o => o.GetValueOrDefault("Slug")?.ToString() ?? "")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        string candidate = baseSlug;
        while (existing.Contains(candidate))
        {
            // Adds a hyphen and the first six hex characters of a new Guid, trying again until the
            // candidate is unused.
            candidate = $"{baseSlug}-{Guid.NewGuid().ToString("N")[..6]}";
        }

        return candidate;
    }

    #endregion
}
