/*
 * Runs reviewer actions on posts (reject, cancel, take down what was published) and lists, shows
 * and saves projects, with the access rules that decide who may do each. Every public handler
 * works inside Run and reads its JSON input. RequireProject checks that the project exists and
 * that the caller is a member or a manager before the handler acts. Post handlers then check the
 * post's state, update its row, audit the change with the old and new state, and read the row
 * again to return its view. Whether the caller is a manager is stored in HttpContext.Items for the
 * rest of the request. Saving a project always ends in SaveProjectSettings, which on creation can
 * adopt the legacy settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.MetaAds.Constants;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.MetaAds.Interfaces;
using TalteRex.App.AdsManager.Models;
using TalteRex.App.AdsManager.Meta;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.MetaAds;

public partial class MetaAdsApp : TalteRexAppBase, IMetaAdsApp
{
    /// <summary>
    /// Rejects only a post in PENDING_APPROVAL, and only with a non-blank reason. Project access is
    /// checked before the approver check, so a non-member is refused access before the approver
    /// check runs.
    /// </summary>
    public Task<APIResult> RejectPost(object obj)
    {
        return Run(nameof(RejectPost), async () =>
        {
            // An unreadable input becomes an empty model, so a missing ProjectId fails in
            // RequireProject as REQUIRED_FIELD_MISSING.
            var input = MetaAdsJson.Read<RejectPostModel>(obj) ?? new();
            var project = await RequireProject(input.ProjectId);
            await RequireApprover();
            var row = await RequirePost(project, input.PostId);
            var state = PostState(row);
            if (state != "PENDING_APPROVAL")
            {
                throw Fail(ErrorCodes.Get().MetaAdsApp().POST_NOT_EDITABLE, state);
            }

            // A reason of only spaces trims to empty and is refused like a missing one.
            var reason = input.Reason?.Trim() ?? "";
            if (reason.Length == 0)
            {
                throw Fail(ErrorCodes.Get().MetaAdsApp().REJECTION_REASON_REQUIRED, "");
            }

            await Update("OBROVIK_APP_META_ADS_POSTS", RowId(row), new Dictionary<string, object?>
            {
                ["State"] = "REJECTED",
                ["RejectedBy"] = project.UserId,
                ["RejectedAt"] = DateTime.UtcNow,
                ["RejectionReason"] = reason,
            });
            // The content hash comes from the row as it was read before the update, and the audit
            // records the previous state next to the reason.
            await Audit(project.Id, RowId(row), "REJECT", state, "REJECTED", Text(row, "ContentHash"), project.UserId, reason);
            // The row is read again so the returned view shows the stored rejection fields.
            row = await RequirePost(project, input.PostId);

            return SuccessCodes.Get().MetaAdsApp().POST_REJECTED.GetAPIResult(await PostView(project, row));
        });
    }

    public Task<APIResult> CancelPost(object obj)
    {
        return Run(nameof(CancelPost), async () =>
        {
            var input = MetaAdsJson.Read<PostIdModel>(obj) ?? new();
            var project = await RequireProject(input.ProjectId);
            // Either the draft or the approve permission is enough to cancel; DRAFT_NOT_ALLOWED is
            // raised only when both checks fail.
            if (!await IsPolicyAllowed(DraftPostsAction)
                && !await IsPolicyAllowed(ApprovePostsAction))
            {
                throw Fail(ErrorCodes.Get().MetaAdsApp().DRAFT_NOT_ALLOWED, "");
            }

            var row = await RequirePost(project, input.PostId);
            var state = PostState(row);
            if (!PostStates.Cancellable.Contains(state))
            {
                throw Fail(ErrorCodes.Get().MetaAdsApp().POST_NOT_EDITABLE, state);
            }

            await Update("OBROVIK_APP_META_ADS_POSTS", RowId(row), new Dictionary<string, object?>
            {
                ["State"] = "CANCELLED",
                ["CancelledBy"] = project.UserId,
                ["CancelledAt"] = DateTime.UtcNow,
            });
            await Audit(project.Id, RowId(row), "CANCEL", state, "CANCELLED", Text(row, "ContentHash"), project.UserId, null);
            row = await RequirePost(project, input.PostId);

            return SuccessCodes.Get().MetaAdsApp().POST_CANCELLED.GetAPIResult(await PostView(project, row));
        });
    }

    public Task<APIResult> DeletePublishedPost(object obj)
    {
        return Run(nameof(DeletePublishedPost), async () =>
        {
            var input = MetaAdsJson.Read<PostIdModel>(obj) ?? new();
            var project = await RequireProject(input.ProjectId);
            await RequireApprover();
            var row = await RequirePost(project, input.PostId);
            var state = PostState(row);
            var delivery = ReadDelivery(row);
            // Allowed for PUBLISHED, or for FAILED when at least one target did publish. For
            // example, a FAILED post whose PAGE target shows PUBLISHED can still be taken down.
            if (state != "PUBLISHED" && !(state == "FAILED" && delivery.Values.Any(d => d.Status == "PUBLISHED")))
            {
                throw Fail(ErrorCodes.Get().MetaAdsApp().POST_NOT_EDITABLE, state);
            }

            var client = RequireClient(project);
            var settings = ReadPostingSettings(project.Id);
            var errors = new List<string>();
            // Only targets still marked PUBLISHED and holding a post id are deleted, so a retry
            // skips targets already marked DELETED.
            foreach (var (target, item) in delivery.Where(p => p.Value.Status == "PUBLISHED" && p.Value.PostId is not null))
            {
                try
                {
                    // The PAGE target is deleted with a token for the project's PageId; every
                    // other target uses the project client as it is.
                    var result = target == "PAGE" ? client.WithToken(await PageToken(client, settings.PageId)) : client;
                    await result.Delete(item.PostId!);
                    item.Status = "DELETED";
                    item.Error = null;
                }
                catch (MetaApiException ex)
                {
                    // A failure is kept on that target's delivery entry and the loop goes on, so
                    // one failed target does not stop the others.
                    item.Error = ex.Display;
                    errors.Add(target + ": " + ex.Display);
                }
            }

            // Done only when no target is still PUBLISHED. A PUBLISHED target without a post id
            // was never tried, so it keeps the post from becoming DELETED.
            var done = delivery.Values.All(d => d.Status != "PUBLISHED");
            // On partial failure the old state stays, so the post still qualifies for another
            // attempt.
            var next = done ? "DELETED" : state;
            // The delivery map is stored even when some deletions failed, so the targets that were
            // deleted stay marked DELETED.
            await Update("OBROVIK_APP_META_ADS_POSTS", RowId(row), new Dictionary<string, object?>
            {
                ["State"] = next,
                ["Delivery"] = MetaAdsJson.Serialize(delivery),
            });
            // The audit is written before the error is raised, so failed and partial attempts are
            // recorded with the joined messages.
            await Audit(project.Id, RowId(row), "DELETE_PUBLISHED", state, next, Text(row, "ContentHash"), project.UserId, errors.Count > 0 ? string.Join("; ", errors) : null);

            if (errors.Count > 0)
            {
                // This error comes after the row update, so deletions that did succeed are kept.
                throw Fail(ErrorCodes.Get().MetaAdsApp().DELETE_FAILED, string.Join("; ", errors));
            }

            row = await RequirePost(project, input.PostId);

            return SuccessCodes.Get().MetaAdsApp().POST_DELETED.GetAPIResult(await PostView(project, row));
        });
    }

    public Task<APIResult> ManageProjects(object obj)
    {
        // Returns the loaded result at once, without reading the input or checking any permission.
        return Task.FromResult(SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult());
    }

    /// <summary>The root account, as flagged by the hosting application's claim.</summary>
    private bool IsCurrentUserRoot()
    {
        // Without an HttpContext an empty principal is used, which has no claims, so the result is
        // false.
        var claim = (_contextAccessor?.HttpContext?.User ?? new()).Claims
            .FirstOrDefault(c => c.Type == JWTClaimTypes.IsRoot.ToString());
        // The claim must parse as the boolean true; any other value, or text that does not parse,
        // counts as not root.
        return claim is not null && bool.TryParse(claim.Value, out var root) && root;
    }

    /// <summary>May manage every project: the root account, or anyone with the project-management permission in the host's catalog.</summary>
    private async Task<bool> IsProjectManager()
    {
        if (IsCurrentUserRoot())
        {
            return true;
        }

        // Cached for the request: several handlers ask, and the catalog check is a round trip

        var itemStore = _contextAccessor?.HttpContext?.Items;
        // The cache works only when there is an HttpContext; without one, every call runs the
        // catalog check again. Root is decided before this and is never cached.
        if (itemStore is not null && itemStore.TryGetValue(ManagerItemKey, out var cached) && cached is bool known)
        {
            return known;
        }

        var manager = false;

        try
        {
            var check = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Authorization().IsActionAllowed,
                Data = new TalteRex.Abstractions.Providers.Authorization.IsActionAllowedModel
                {
                    ComponentCode = GetCode(),
                    ActionName = ManageProjectsAction,
                },
            });
            // Manager status is simply whether the authorization action succeeded for
            // ManageProjectsAction in this component.
            manager = check.Success;
        }
        catch (Exception ex)
        {
            // A failed check is logged and treated as not a manager. That false is then cached for
            // the rest of the request.
            _logger.LogWarning("[MetaAds] Checking the manager policy failed: {Message}", ex.Message);
        }

        if (itemStore is not null)
        {
            itemStore[ManagerItemKey] = manager;
        }

        return manager;
    }

    private async Task<HashSet<Guid>> MemberProjectIds(Guid userId)
    {
        // Reads this user's membership rows; rows whose Project does not parse as a Guid are
        // dropped, and duplicates collapse in the set.
        var rows = await Query("OBROVIK_APP_META_ADS_PROJECT_USERS", new List<DatabaseQuerySearchItem> { Eq("User", userId) });

        return rows
            .Select(row => MetaAdsJson.ToGuid(MetaAdsJson.Get(row, "Project")))
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToHashSet();
    }

    /// <summary>
    /// A missing IsActive counts as active. The user id is left at Guid.Empty for listings that do
    /// not act as a user.
    /// </summary>
    private static ProjectScope ToScope(Dictionary<string, object?> row, Guid userId = default)
    {
        return new ProjectScope
        {
            Id = RowId(row),
            Name = Text(row, "Name") ?? "",
            IsActive = MetaAdsJson.Get(row, "IsActive") is null || MetaAdsJson.ToBool(MetaAdsJson.Get(row, "IsActive"), true),
            UserId = userId,
        };
    }

    /// <summary>A project this user may work with — its posts, its Meta connection — as a member, or as a manager. Managing the project itself needs management, rights alone are not enough.</summary>
    private async Task<ProjectScope> RequireProject(string? projectId, bool manage = false)
    {
        var userId = await RequireUser();
        // A text that is not a Guid, or the empty Guid, is reported as a missing ProjectId.
        if (!Guid.TryParse(projectId, out var id) || id == Guid.Empty)
        {
            throw Fail(ErrorCodes.Get().MetaAdsApp().REQUIRED_FIELD_MISSING, "ProjectId");
        }

        var found = await Query("OBROVIK_APP_META_ADS_PROJECTS", new List<DatabaseQuerySearchItem> { Eq("Id", id) });
        // Existence is checked before access, so an unknown id gives NOT_FOUND even to a caller
        // who could not access it.
        var row = found.FirstOrDefault() ?? throw Fail(ErrorCodes.Get().MetaAdsApp().NOT_FOUND, "ProjectId");
        // Managers always pass. For anyone else, manage: true always denies, and otherwise
        // membership is required. Inactive projects are not refused here.
        if (!await IsProjectManager() && (manage || !(await MemberProjectIds(userId)).Contains(id)))
        {
            throw Fail(ErrorCodes.Get().MetaAdsApp().PROJECT_ACCESS_DENIED, "");
        }

        return ToScope(row, userId);
    }

    private async Task<List<ProjectScope>> ActiveProjects()
    {
        // Reads every project, keeps the active ones and sorts them by name, ignoring case.
        var rows = await Query("OBROVIK_APP_META_ADS_PROJECTS");
        return rows.Select(row => ToScope(row))
                   .Where(project => project.IsActive)
                   .OrderBy(project => project.Name, StringComparer.OrdinalIgnoreCase)
                   .ToList();
    }

    /// <summary>
    /// Picks a project among the active ones without any membership check. A given id must name an
    /// active project; with no id, the single active project is chosen.
    /// </summary>
    private async Task<ProjectScope> ResolveProject(string? projectId)
    {
        var active = await ActiveProjects();

        if (!string.IsNullOrWhiteSpace(projectId))
        {
            // An id that does not parse is reported as DATA_NOT_VALID, unlike RequireProject,
            // which reports it as missing.
            if (!Guid.TryParse(projectId, out var id))
            {
                throw Fail(ErrorCodes.Get().MetaAdsApp().DATA_NOT_VALID, "ProjectId");
            }

            return active.FirstOrDefault(project => project.Id == id) ?? throw Fail(ErrorCodes.Get().MetaAdsApp().NOT_FOUND, "ProjectId");
        }

        // Zero or two or more active projects with no id given end in PROJECT_REQUIRED.
        if (active.Count != 1)
        {
            throw Fail(ErrorCodes.Get().MetaAdsApp().PROJECT_REQUIRED, "");
        }

        return active[0];
    }

    public Task<APIResult> GetProjects(object obj)
    {
        return Run(nameof(GetProjects), async () =>
        {
            var userId = await RequireUser();
            var manager = await IsProjectManager();

            // Managers see every project; everyone else only the projects they belong to

            var visible = manager ? null : await MemberProjectIds(userId);

            var rows = await Query("OBROVIK_APP_META_ADS_PROJECTS");
            var visibleRows = rows.Where(row => visible is null || visible.Contains(RowId(row))).OrderBy(row => Text(row, "Name"), StringComparer.OrdinalIgnoreCase).ToList();
            var accountRows = await Query("OBROVIK_APP_META_ADS_AD_ACCOUNTS");
            // Member rows are loaded only for managers, because only they get the member count.
            var members = manager ? await Query("OBROVIK_APP_META_ADS_PROJECT_USERS") : new List<Dictionary<string, object?>>();

            var result = visibleRows.Select(row =>
            {
                var project = ToScope(row);
                // If several ad-account rows point at the project, the first one the query
                // returned supplies the sync fields.
                var account = accountRows.FirstOrDefault(a => MetaAdsJson.ToGuid(MetaAdsJson.Get(a, "Project")) == project.Id);
                var item = new Dictionary<string, object?>
                {
                    ["Id"] = project.Id,
                    ["Name"] = project.Name,
                    ["Description"] = Text(row, "Description"),
                    ["IsActive"] = project.IsActive,
                    ["LastSyncedAt"] = account is null ? null : MetaAdsJson.ToDate(MetaAdsJson.Get(account, "LastSyncedAt")),
                    ["LastSyncError"] = account is null ? null : Text(account, "LastSyncError"),
                };
                if (manager)
                {
                    item["MemberCount"] = members.Count(m => MetaAdsJson.ToGuid(MetaAdsJson.Get(m, "Project")) == project.Id);
                    // Configured is true only when no field in RequiredForMeta is missing from the
                    // project's settings.
                    item["Configured"] = BuildCredentials(ReadProjectSettings(project.Id)).Missing(MetaAdsProjectFields.RequiredForMeta).Count == 0;
                }

                return item;
            }).ToList();

            return SuccessCodes.Get().MetaAdsApp().PROJECTS_LOADED.GetAPIResult(new Dictionary<string, object?>
            {
                ["Projects"] = result,
                ["CanManage"] = manager,
                ["LegacyAvailable"] = manager && visibleRows.Count == 0 && ReadLegacySettings().Count > 0,
            });
        });
    }

    public Task<APIResult> GetProject(object obj)
    {
        return Run(nameof(GetProject), async () =>
        {
            var input = MetaAdsJson.Read<ProjectIdModel>(obj) ?? new();
            var project = await RequireProject(input.ProjectId);
            var manager = await IsProjectManager();
            // First is used because RequireProject has just found this id.
            var row = (await Query("OBROVIK_APP_META_ADS_PROJECTS", new List<DatabaseQuerySearchItem> { Eq("Id", project.Id) })).First();

            var result = new Dictionary<string, object?>
            {
                ["Id"] = project.Id,
                ["Name"] = project.Name,
                ["Description"] = Text(row, "Description"),
                ["IsActive"] = project.IsActive,
                ["CanManage"] = manager,
            };

            if (manager)
            {
                var settings = ReadProjectSettings(project.Id);
                // Lists every known field. IsSet tells whether a secret is stored, but its value
                // is always sent as null; unset fields also send null.
                result["Fields"] = MetaAdsProjectFields.All.Select(field =>
                {
                    var secret = MetaAdsProjectFields.Secrets.Contains(field);
                    var set = settings.ContainsKey(field);
                    return new Dictionary<string, object?>
                    {
                        ["Field"] = field,
                        ["IsSecret"] = secret,
                        ["IsSet"] = set,

                        // Secret values are never sent back

                        ["Value"] = secret || !set ? null : settings[field],
                    };
                }).ToList();
                // Members and invites are loaded only on the manager path.
                result["Members"] = await MembersOf(project.Id);
                result["Invites"] = await InvitesOf(project.Id);
            }

            return SuccessCodes.Get().MetaAdsApp().PROJECT_LOADED.GetAPIResult(result);
        });
    }

    public Task<APIResult> SaveProject(object obj)
    {
        return Run(nameof(SaveProject), async () =>
        {
            var input = MetaAdsJson.Read<SaveProjectModel>(obj) ?? new();
            // The mere presence of a ProjectId decides between update and create.
            var existing = !string.IsNullOrWhiteSpace(input.ProjectId);

            // An update goes through RequireProject with manage: true, so only managers may change
            // an existing project.
            var id = existing ? (await RequireProject(input.ProjectId, manage: true)).Id : Guid.NewGuid();
            var name = input.Name?.Trim() ?? "";
            if (!existing)
            {
                // The name is checked before the manager check, so a non-manager with a blank name
                // gets REQUIRED_FIELD_MISSING rather than CREATE_FORBIDDEN.
                if (name.Length == 0)
                {
                    throw Fail(ErrorCodes.Get().MetaAdsApp().REQUIRED_FIELD_MISSING, MetaAdsAppConstants.PROJECT_NAME);
                }
                if (!await IsProjectManager())
                {
                    throw Fail(ErrorCodes.Get().MetaAdsApp().CREATE_FORBIDDEN, "");
                }

                // New projects start active with a blank description stored as null. After this
                // insert, the member row below gets the caller's id from RequireProject, which
                // passes because the caller is a manager.
                await Insert(MetaAdsAppConstants.TABLE_PROJECTS, new Dictionary<string, object?>
                {
                    [MetaAdsAppConstants.MODEL_ID] = id,
                    [MetaAdsAppConstants.PROJECT_NAME] = name,
                    [MetaAdsAppConstants.PROJECT_DESCRIPTION] = input.Description?.Trim() is { Length: > 0 } description ? description : null,
                    [MetaAdsAppConstants.PROJECT_IS_ACTIVE] = true,
                });

                // The user who creates a project is its first manager

                await Insert(MetaAdsAppConstants.TABLE_MEMBERS, new Dictionary<string, object?>
                {
                    [MetaAdsAppConstants.MODEL_ID] = Guid.NewGuid(),
                    [MetaAdsAppConstants.MEMBER_PROJECT] = id,
                    [MetaAdsAppConstants.MEMBER_USER] = (await RequireProject(id.ToString())).UserId,
                    [MetaAdsAppConstants.MEMBER_MANAGER] = true,
                });
            }
            else
            {
                // Only fields the input carries are changed. A blank name keeps the stored one, a
                // null Description leaves it alone, and a blank one clears it to null.
                var update = new Dictionary<string, object?>();
                if (name.Length > 0)
                {
                    update[MetaAdsAppConstants.PROJECT_NAME] = name;
                }
                if (input.Description is not null)
                {
                    update[MetaAdsAppConstants.PROJECT_DESCRIPTION] = input.Description.Trim() is { Length: > 0 } description ? description : null;
                }
                if (input.IsActive.HasValue)
                {
                    update[MetaAdsAppConstants.PROJECT_IS_ACTIVE] = input.IsActive.Value;
                }

                await Update(MetaAdsAppConstants.TABLE_PROJECTS, id, update);
            }

            // Runs on both paths; creating is true only for a new project, which is the only case
            // where legacy import can happen.
            await SaveProjectSettings(id, !existing, input);

            return SuccessCodes.Get().MetaAdsApp().PROJECT_SAVED.GetAPIResult();
        });
    }

    /// <summary>Merges the dialog's settings into the project's row, and — on first creation — adopts the legacy installation's settings and rows so posting keeps working unchanged.</summary>
    private async Task SaveProjectSettings(Guid id, bool creating, SaveProjectModel input)
    {
        // Legacy import needs both a new project and ImportLegacy set to true.
        var adopted = creating && input.ImportLegacy == true;
        // When adopting, the legacy settings become the base the input is merged into. Otherwise
        // the project's current settings are the base.
        var values = adopted ? ReadLegacySettings() : ReadProjectSettings(id);
        // Adopting always counts as a change, so legacy values are written even when the input has
        // no settings.
        var changed = adopted;
        foreach (var (field, value) in input.Settings ?? new())
        {
            // Field names outside MetaAdsProjectFields.All are skipped without error.
            if (!MetaAdsProjectFields.All.Contains(field))
            {
                continue;
            }

            var text = value?.Trim() ?? "";
            if (text.Length == 0)
            {
                // Blank on a secret keeps the stored one: the dialog never had the value to begin with

                if (!MetaAdsProjectFields.Secrets.Contains(field) && values.Remove(field))
                {
                    changed = true;
                }

                continue;
            }

            // The ad-account id is normalized before the comparison below, so the same id written
            // another way is not seen as a change.
            if (field == "AdAccountId")
            {
                text = MetaCredentials.NormalizeAdAccountId(text);
            }

            // A missing stored value compares as empty, and only a differing value marks the
            // settings changed.
            if ((values.GetValueOrDefault(field) ?? "") != text)
            {
                values[field] = text;
                changed = true;
            }
        }

        if (changed)
        {
            // The settings are written once, after the merge, and only when something changed.
            WriteProjectSettings(id, values);
        }

        if (adopted)
        {
            // Legacy rows are adopted after the settings are written, and only when legacy import
            // was asked for on creation.
            await AdoptLegacyRows(id);
        }
    }
}
