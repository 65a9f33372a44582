/*
 * Turns source-control push webhooks into commit entries on work items, and manages the links
 * between projects and repositories. RecordPush resolves the pushed repository's link through
 * FindRepositoryLink. For each distinct commit that references work item indexes, it picks a user,
 * builds one commit entry and adds a history row to every matching work item not yet holding that
 * sha. FindWorkItemIdByIndex, CommitAlreadyInHistory and ResolveSourceControlUserId serve that
 * loop, sharing per-push caches it owns. The public methods list sites and repositories, and read,
 * add and remove the project-repository links that RecordPush depends on.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.SourceControl;
using TalteRex.App.Hourglass.Extensions;
using TalteRex.App.Hourglass.Models;
using Microsoft.Extensions.Logging;
using InsertRecordModel = TalteRex.Abstractions.Providers.Database.InsertRecordModel;

namespace TalteRex.App.Hourglass
{
    public partial class HourglassApp : TalteRexAppBase, IHourglassApp
    {
        /// <summary>
        /// Fills a PushOutcome as it goes. Example: three commits, one not distinct, one with no
        /// reference, and one referencing indexes 12 and 15 give Commits 3, Referencing 1, and
        /// Added up to 2.
        /// </summary>
        private async Task<PushOutcome> RecordPush(SourceControlPushEvent push)
        {
            // Commits counts every commit in the push, including the ones skipped below.
            PushOutcome outcome = new PushOutcome { Commits = push.Commits.Count };
            Dictionary<string, object?>? repositoryLink = await FindRepositoryLink(push);
            // With no link, or a link without a readable Project id, nothing is written and Linked
            // stays false.
            if (repositoryLink is null || !TryGetRecordGuid(repositoryLink, "Project", out Guid projectId))
            {
                return outcome;
            }
            outcome.Linked = true;
            // Both caches live only for this push. The work item cache also stores null misses, so
            // an unknown index is looked up once.
            Dictionary<int, Guid?> workItemCache = new();
            Dictionary<string, Guid> userCache = new(StringComparer.OrdinalIgnoreCase);
            // Each push comes from one organisation's webhook, so resolving authors in the project's organisation
            // is equivalent to resolving them across all organisations.
            Guid organizationId = await _componentContext.DataScope.RunAsSystem("hourglass: source control webhook, project organization", () => OrganizationOfProject(projectId));
            // Counts inserted rows, not commits, so one commit recorded on two work items adds
            // two.
            int added = 0;
            foreach (SourceControlCommit commit in push.Commits)
            {
                // Commits whose Distinct flag is false are skipped and are not counted in
                // Referencing.
                if (!commit.Distinct)
                {
                    continue;
                }
                // Group 1 of each match is parsed as an index. Text that fails to parse becomes 0
                // and is dropped with any non-positive value. The set removes repeats, so a
                // message naming 12 twice and 0 once yields {12}.
                HashSet<int> workItemIndexes = WorkItemReferenceRegex.Matches(commit.Message ?? string.Empty)
                    .Select(m => int.TryParse(m.Groups[1].Value, out int i) ? i : 0)
                    .Where(i => i > 0)
                    .ToHashSet();
                // Returning here before user resolution means commits without references cost no
                // lookups.
                if (workItemIndexes.Count == 0)
                {
                    continue;
                }
                outcome.Referencing++;
                // Guid.Empty comes back when the email is blank, the organization is unknown or no
                // member matches.
                Guid userId = await ResolveSourceControlUserId(commit.Author.Email, userCache, organizationId);
                if (userId == Guid.Empty)
                {
                    // Falls back to the pusher. If both miss, Guid.Empty is passed as the
                    // inserting user.
                    userId = await ResolveSourceControlUserId(push.Pusher.Email, userCache, organizationId);
                }
                // Built once per commit and reused for every referenced work item, in the shape
                // {"Commit":{"OldValue":null,"NewValue":{...}}}.
                string changes = JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["Commit"] = new Dictionary<string, object?>
                    {
                        ["OldValue"] = null,
                        ["NewValue"] = BuildCommitEntry(push, commit)
                    }
                });
                // The same commit can reference several work items — record it on each.
                foreach (int workItemIndex in workItemIndexes)
                {
                    // A hit may be a cached null, which the HasValue check below then skips.
                    if (!workItemCache.TryGetValue(workItemIndex, out Guid? workItemId))
                    {
                        // The lookup is scoped to the linked project, so the same index in another
                        // project is not matched.
                        workItemId = await FindWorkItemIdByIndex(projectId, workItemIndex);
                        workItemCache[workItemIndex] = workItemId;
                    }
                    // References to indexes with no work item in this project are dropped
                    // silently.
                    if (!workItemId.HasValue)
                    {
                        continue;
                    }
                    // Idempotency: a redelivered webhook carries the same shas.
                    if (await CommitAlreadyInHistory(workItemId.Value, commit.Sha))
                    {
                        continue;
                    }
                    // CommitSha is stored as its own column next to the serialized entry.
                    APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertRecord,
                        Data = new InsertRecordModel
                        {
                            Collection = "OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY",
                            Data = new Dictionary<string, object?>
                            {
                                { "WorkItem", workItemId.Value },
                                { "Changes", changes },
                                { "CommitSha", commit.Sha }
                            },
                            UserId = userId
                        }
                    });
                    // Only successful inserts are counted. A failure is logged and the remaining
                    // work items are still tried.
                    if (result.Success)
                    {
                        added++;
                    }
                    else
                    {
                        _logger.LogWarning("Delivery {DeliveryId}: failed to add commit {Sha} to work item OBROVIK#{Index}: {Message}", push.DeliveryId, commit.Sha, workItemIndex, result.Message);
                    }
                }
            }
            // One summary line per delivery, logged even when nothing was added.
            _logger.LogInformation("Delivery {DeliveryId}: {Added} commit entr(ies) added", push.DeliveryId, added);
            outcome.Added = added;
            return outcome;
        }

        /// <summary>
        /// Flattens push and commit details into one entry. Author falls back to the username and
        /// Pusher to the login when no display name is set.
        /// </summary>
        private static Dictionary<string, object?> BuildCommitEntry(SourceControlPushEvent push, SourceControlCommit commit)
        {
            return new Dictionary<string, object?>
            {
                ["Provider"] = push.Provider,
                ["Sha"] = commit.Sha,
                ["ShortSha"] = commit.ShortSha,
                ["Message"] = commit.Message,
                ["Url"] = commit.Url,
                ["Author"] = commit.Author.Name ?? commit.Author.Username,
                ["AuthorEmail"] = commit.Author.Email,
                ["AuthorUsername"] = commit.Author.Username,
                ["AuthorProfileUrl"] = commit.Author.ProfileUrl,
                ["Pusher"] = push.Pusher.Name ?? push.Pusher.Login,
                ["PusherLogin"] = push.Pusher.Login,
                ["PusherId"] = push.Pusher.Id,
                ["Repository"] = push.Repository.FullName,
                ["RepositoryUrl"] = push.Repository.Url,
                ["Ref"] = push.Ref,
                ["Timestamp"] = commit.Timestamp
            };
        }

        /// <summary>
        /// Resolves the link for the repository a push came from: by the provider's immutable id,
        /// then by account + full name, which also refreshes a link whose repository was renamed
        /// or transferred.
        /// </summary>
        private async Task<Dictionary<string, object?>?> FindRepositoryLink(SourceControlPushEvent push)
        {
            // Example: "owner/repo" gives account "owner". A name without a slash takes the
            // account from the push instead.
            string fullName = NormalizeRepositoryFullName(push.Repository.FullName);
            string account = fullName.Contains('/')
                ? fullName[..fullName.IndexOf('/')]
                : NormalizeAccountName(push.Account);
            // A missing provider id becomes empty, which skips the id lookup and goes straight to
            // the name lookup.
            string repositoryId = push.Repository.Id ?? string.Empty;

            Dictionary<string, object?>? link = null;
            bool matchedById = false;
            if (!string.IsNullOrEmpty(repositoryId))
            {
                List<Dictionary<string, object?>> byId = await GetRepositoryLinks(new List<DatabaseQuerySearchItem>
                {
                    Filter("Provider", push.Provider),
                    Filter("RepositoryId", repositoryId)
                });
                // If several links share the id, the first returned is used.
                link = byId.FirstOrDefault();
                // Records which lookup matched, because each match kind refreshes different fields
                // below.
                matchedById = link is not null;
            }
            // The name lookup runs only when the id lookup was skipped or found nothing.
            if (link is null && !string.IsNullOrEmpty(fullName))
            {
                List<Dictionary<string, object?>> byName = await GetRepositoryLinks(new List<DatabaseQuerySearchItem>
                {
                    Filter("Provider", push.Provider),
                    Filter("Account", account),
                    Filter("FullName", fullName)
                });
                link = byName.FirstOrDefault();
            }
            // A link whose Id cannot be read is returned as found, with no refresh attempted.
            if (link is null || !TryGetRecordGuid(link, "Id", out Guid linkId))
            {
                return link;
            }

            Dictionary<string, object?> updates = new();
            // Missing or null stored values read as empty strings, so the comparisons below never
            // see null.
            string existingId = link.TryGetValue("RepositoryId", out object? existingIdValue) ? existingIdValue?.ToString() ?? string.Empty : string.Empty;
            string existingName = link.TryGetValue("FullName", out object? existingNameValue) ? existingNameValue?.ToString() ?? string.Empty : string.Empty;
            // A name match on a link that has no stored id records the provider id, so later
            // pushes match by id. A stored id that differs is never overwritten.
            if (!matchedById && string.IsNullOrEmpty(existingId) && !string.IsNullOrEmpty(repositoryId))
            {
                updates["RepositoryId"] = repositoryId;
            }
            // An id match with a different name, compared ordinally, means the repository was
            // renamed or moved. Example: stored "old/repo" and pushed "new/repo" set FullName
            // "new/repo" and Account "new".
            if (matchedById && !string.IsNullOrEmpty(fullName) && !string.Equals(existingName, fullName, StringComparison.Ordinal))
            {
                updates["FullName"] = fullName;
                updates["Account"] = account;
            }
            // Nothing is written when neither refresh applies.
            if (updates.Count > 0)
            {
                APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES",
                        Id = linkId,
                        Data = updates
                    }
                });
                // A failed refresh is only logged. The link is still returned as it was read,
                // without the updates merged in.
                if (!result.Success)
                {
                    _logger.LogWarning("Could not update repository link {Id}: {Message}", linkId, result.Message);
                }
            }
            return link;
        }

        /// <summary>Finds the work item a reference points to — looked up by its index and the pushed repository's project.</summary>
        private async Task<Guid?> FindWorkItemIdByIndex(Guid projectId, int index)
        {
            // Filters on Index alone, so work items with that index from every project come back
            // and are sorted out below.
            APIResult listed = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_WORK_ITEMS", new List<DatabaseQuerySearchItem>
            {
                Filter("Index", index)
            });
            // A failed fetch yields null, so the reference is ignored.
            if (!listed.Success)
            {
                return null;
            }
            // Holds the fallback candidate while the loop looks for a primary-project match.
            Guid? mismatchedProjectWorkItem = null;
            foreach (Dictionary<string, object?> record in EnumerateRecords(listed.Data!))
            {
                // Records without an Id, or whose Index does not parse to the requested value, are
                // skipped.
                if (!TryGetRecordGuid(record, "Id", out Guid workItemId)
                    || !record.TryGetValue("Index", out object? indexValue)
                    || !int.TryParse(indexValue?.ToString(), out int recordIndex)
                    || recordIndex != index)
                {
                    continue;
                }
                // A work item whose own Project equals the linked project returns at once.
                if (TryGetRecordGuid(record, "Project", out Guid workItemProjectId) && workItemProjectId == projectId)
                {
                    return workItemId;
                }
                // Only the first work item listing the project among its projects is kept.
                if (mismatchedProjectWorkItem is null && WorkItemProjectIds(record).Contains(projectId))
                {
                    mismatchedProjectWorkItem = workItemId;
                }
            }
            // A work item whose own project is the pushed repository's project wins; otherwise the
            // first one that lists that project among its projects is used.
            return mismatchedProjectWorkItem;
        }

        /// <summary>
        /// True when some commit already recorded on the work item carries the same sha, so
        /// replaying a push never duplicates its commits.
        /// </summary>
        private async Task<bool> CommitAlreadyInHistory(Guid workItemId, string? sha)
        {
            // A blank sha never counts as recorded, so such commits are always inserted.
            if (string.IsNullOrWhiteSpace(sha))
            {
                return false;
            }
            // Reads every history row of the work item and scans them in memory.
            APIResult listed = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_WORK_ITEM_HISTORY", new List<DatabaseQuerySearchItem>
            {
                Filter("WorkItem", workItemId)
            });
            // A failed fetch reports false, so the insert goes ahead.
            return listed.Success && EnumerateRecords(listed.Data!).Any(record =>
            {
                if (!record.TryGetValue("Changes", out object? changes) || changes is null)
                {
                    return false;
                }
                // Changes may be stored as a string or as an object. Objects are serialized first,
                // and the sha is then matched as a case-insensitive substring of the whole text.
                string json = changes as string ?? JsonSerializer.Serialize(changes);
                return json.Contains(sha, StringComparison.OrdinalIgnoreCase);
            });
        }

        private async Task<Guid> ResolveSourceControlUserId(string? email, Dictionary<string, Guid> cache, Guid organizationId)
        {
            // These early returns are not cached.
            if (string.IsNullOrWhiteSpace(email) || organizationId == Guid.Empty)
            {
                return Guid.Empty;
            }
            // The cache key is the email as received, compared case-insensitively. Only the query
            // value is trimmed.
            if (cache.TryGetValue(email, out Guid cached))
            {
                return cached;
            }
            // Matches a member of the linked project's organisation by their own or a linked account's
            // address; Guid.Empty when nothing matches, in which case the record's author stays unset.
            APIResult found = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().FindUserIdByEmail,
                Data = new FindUserIdByEmailModel
                {
                    Email = email.Trim(),
                    OrganizationId = organizationId
                }
            });
            // A failed call or unparseable data yields Guid.Empty, which is cached too, so a
            // missing member is looked up only once per push.
            Guid resolved = found.Success && Guid.TryParse(found.Data?.ToString(), out Guid id) ? id : Guid.Empty;
            cache[email] = resolved;
            return resolved;
        }

        /// <summary>
        /// Always reports success, with a list of site names that may be empty.
        /// </summary>
        public async Task<APIResult> GetSourceControlSites(object? obj)
        {
            try
            {
                APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = "OBROVIK_PROVIDER_SOURCE_CONTROL_GET_SITES",
                    Data = new { }
                });
                // A failed provider call or a null conversion both give an empty list.
                List<string> sites = result.Success
                    ? ConvertData<List<string>>(result.Data) ?? new List<string>()
                    : new List<string>();
                return new APIResult { Success = true, Data = sites };
            }
            catch (Exception)
            {
                // When the provider can't be reached, offer no sites.
                return new APIResult { Success = true, Data = new List<string>() };
            }
        }

        /// <summary>
        /// Lists every repository reachable through the configured source-control accounts, flagging the
        /// ones already linked to a project.
        /// </summary>
        public async Task<APIResult> GetSourceControlRepositories(object? obj)
        {
            // Errors are logged and answered with success and an empty list.
            try
            {
                APIResult listed = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = "OBROVIK_PROVIDER_SOURCE_CONTROL_GET_REPOSITORIES",
                    Data = new { }
                });
                // A failed listing or a null conversion gives an empty list.
                List<SourceControlRepositoryInfo> repositories = listed.Success
                    ? ConvertData<List<SourceControlRepositoryInfo>>(listed.Data) ?? new List<SourceControlRepositoryInfo>()
                    : new List<SourceControlRepositoryInfo>();
                // Keys have the form "Provider|FullName", for example "GitHub|owner/repo", and are
                // compared case-insensitively.
                Dictionary<string, Guid> linked = new(StringComparer.OrdinalIgnoreCase);
                // An empty filter list reads every repository link.
                List<Dictionary<string, object?>> links = await GetRepositoryLinks(new List<DatabaseQuerySearchItem>());
                foreach (Dictionary<string, object?> link in links)
                {
                    if (TryGetRecordGuid(link, "Project", out Guid projectId))
                    {
                        // If two links share a key, the later one's project wins.
                        linked[$"{link.GetValueOrDefault("Provider")}|{link.GetValueOrDefault("FullName")}"] = projectId;
                    }
                }
                var payload = repositories.Select(r =>
                {
                    // The provider's site name is matched against the link's Provider value.
                    Guid? linkedProject = linked.TryGetValue(r.Site + "|" + r.FullName, out Guid projectId) ? projectId : null;
                    return new { r.Site, r.Account, r.FullName, r.Private, r.Url, LinkedProject = linkedProject };
                }).ToList();
                return new APIResult { Success = true, Data = payload };
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not list source control repositories");
                // The exception is logged and the caller still gets success with an empty list.
                return new APIResult { Success = true, Data = new List<object?>() };
            }
        }

        public async Task<APIResult> GetProjectRepositories(object? obj)
        {
            // The project id arrives as a string and must parse to a non-empty Guid.
            GetProjectRepositoriesModel? input = ActionHelper.DeserializeSingleValue<GetProjectRepositoriesModel>(obj);
            if (!Guid.TryParse(input?.Project, out Guid projectId) || projectId == Guid.Empty)
            {
                return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Project is required");
            }
            // A project the caller cannot see gets the same reply as one that does not exist.
            if (!await CanSeeProject(projectId))
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Project not found");
            }
            try
            {
                APIResult result = await FetchCollectionRecords("OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES", new List<DatabaseQuerySearchItem>
                {
                    Filter("Project", projectId)
                });
                if (!result.Success)
                {
                    return result;
                }
                // Each link is matched against these accounts by site and account name, ignoring
                // case.
                List<SourceControlAccount> accounts = await GetSourceControlAccounts();
                List<Dictionary<string, object?>> links = EnumerateRecords(result.Data!).ToList();
                foreach (Dictionary<string, object?> link in links)
                {
                    string provider = link.TryGetValue("Provider", out object? providerValue) ? providerValue?.ToString() ?? "" : "";
                    string account = link.TryGetValue("Account", out object? accountValue) ? accountValue?.ToString() ?? "" : "";
                    SourceControlAccount? matched = accounts?.FirstOrDefault(x =>
                        string.Equals(x.Site, provider, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(x.Account, account, StringComparison.OrdinalIgnoreCase));
                    link["ConnectionStatus"] = accounts is null ? "ProviderMissing"
                        : matched is null ? "Missing"
                        : !matched.IsActive ? "Inactive"
                        : !matched.HasSecret ? "NoSecret"
                        : "Active";
                }
                // The reply carries the enriched links in place of the raw fetch data.
                result.Data = links;
                return result;
            }
            catch (TalteRexException hwException)
            {
                return hwException.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> AddProjectRepository(object? obj)
        {
            AddProjectRepositoryModel? input = ActionHelper.DeserializeSingleValue<AddProjectRepositoryModel>(obj);

            if (!Guid.TryParse(input?.Project, out Guid projectId) || projectId == Guid.Empty)
            {
                return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Project is required");
            }
            if (!await CanSeeProject(projectId))
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Project not found");
            }
            // The provider is matched against SourceControlProviders ignoring case. A blank or
            // unknown value becomes "GitHub".
            string provider = SourceControlProviders.FirstOrDefault(p => string.Equals(p, input?.Provider?.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? "GitHub";
            // "owner/repo" — or a pasted repository URL — becomes a link keyed by the repository's full
            // name; the account is the owning namespace (a user or an organization).
            string fullName = NormalizeRepositoryFullName(input?.Repository);
            // The first slash splits account from repository.
            int separator = fullName.IndexOf('/');
            // "repo", "/repo" and "owner/" are rejected. "group/sub/repo" passes with account
            // "group".
            if (separator <= 0 || separator == fullName.Length - 1)
            {
                return HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Enter the repository as owner/repo or paste its URL");
            }
            string account = fullName.Substring(0, separator);

            try
            {
                // Searched across all projects, so a repository can be linked to at most one
                // project.
                Dictionary<string, object?>? existing = (await GetRepositoryLinks(new List<DatabaseQuerySearchItem>
                {
                    Filter("Provider", provider),
                    Filter("Account", account),
                    Filter("FullName", fullName)
                })).FirstOrDefault();
                // An existing link refuses the request either way. Only the message says whether
                // it is this project's link.
                if (existing is not null)
                {
                    bool isSameProject = TryGetRecordGuid(existing, "Project", out Guid other) && other == projectId;
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(isSameProject
                        ? "This repository is already linked to this project"
                        : "This repository is already linked to another project");
                }
                // The link is stored without RepositoryId. The first push matched by name fills it
                // in through FindRepositoryLink.
                return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES",
                        Data = new Dictionary<string, object?>
                        {
                            { "Project", projectId },
                            { "Provider", provider },
                            { "Account", account },
                            { "FullName", fullName }
                        },
                        UserId = await GetUserId()
                    }
                });
            }
            catch (TalteRexException hwException)
            {
                return hwException.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public Task<APIResult> RemoveProjectRepository(object? obj)
        {
            // Unlike adding, this does no visibility check of its own and relies on DeleteRecord.
            var input = ActionHelper.DeserializeSingleValue<RemoveProjectRepositoryModel>(obj);
            if (input is null || input.Id == Guid.Empty)
            {
                return Task.FromResult(HourglassAppErrorCodeExtension.HourglassApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id is required"));
            }
            // Going through DeleteRecord applies its collection, authorship and project checks to
            // the link row.
            return DeleteRecord(new DeleteRecordModel { Collection = "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES", Id = input.Id });
        }

        /// <summary>
        /// Removes every link of a project in one bulk delete. DeleteRecord calls it before
        /// removing a project.
        /// </summary>
        private async Task<APIResult> DeleteProjectRepositoryLinks(Guid projectId)
        {
            // Rows whose Id cannot be read are left out of the delete.
            List<Guid> ids = (await GetRepositoryLinks(new List<DatabaseQuerySearchItem> { Filter("Project", projectId) }))
                .Select(row => TryGetRecordGuid(row, "Id", out Guid id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .ToList();
            // With no links, success is returned without calling the provider.
            if (ids.Count == 0)
            {
                return new APIResult { Success = true };
            }
            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_APP_HOURGLASS_PROJECT_REPOSITORIES",
                    Ids = ids
                }
            });
        }
    }
}
