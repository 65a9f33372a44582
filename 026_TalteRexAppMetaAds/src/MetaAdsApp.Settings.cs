/*
 * Lists a person's pending project invitations and a project's members from workspace tables, and
 * pages through the authentication provider's user list. It also copies settings from the old
 * ComponentConfig keys and gives rows that have no project to a chosen project. The publishing
 * pass goes through each active project: it expires unapproved posts whose time has passed, then
 * sends each due post to its Page and Instagram targets. A post whose errors are all transient is
 * retried within a window; otherwise it fails. Delivery state is saved after each target, so a
 * retry only resends what has not been published yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.MetaAds.Constants;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.MetaAds.Interfaces;
using TalteRex.App.AdsManager.Meta;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.MetaAds;

public partial class MetaAdsApp : TalteRexAppBase, IMetaAdsApp
{
    // The pending invitations sent to a person's email address.
    private async Task<List<Dictionary<string, object?>>> InvitesFor(Guid userId)
    {
        // Without a directory entry or an email address the person has no invites. Both this
        // address and each invite's address go through NormalizeEmail, so the two sides compare on
        // equal terms.
        var directory = await UsersByIds(new[] { userId });
        var email = NormalizeEmail(directory.GetValueOrDefault(userId)?["Email"] as string);
        if (email.Length == 0) return new();

        var pending = await PendingInvites();
        var mine = pending.Where(row => NormalizeEmail(Text(row, "Email")) == email).ToList();
        if (mine.Count == 0) return new();

        // Projects are keyed by Id, so two project rows with the same Id would make ToDictionary
        // throw.
        var memberOf = await MemberProjectIds(userId);
        var projects = (await Query("OBROVIK_APP_META_ADS_PROJECTS")).Select(row => ToScope(row)).ToDictionary(p => p.Id);
        // Senders are fetched in one batch; an invite without a readable InvitedBy is looked up as
        // Guid.Empty.
        var senders = await UsersByIds(mine.Select(row =>
            MetaAdsJson.ToGuid(MetaAdsJson.Get(row, "InvitedBy")) ?? Guid.Empty));

        var invites = new List<Dictionary<string, object?>>();
        foreach (var row in mine)
        {
            var projectId = MetaAdsJson.ToGuid(MetaAdsJson.Get(row, "Project")) ?? Guid.Empty;
            // An invite whose project no longer exists is left in the table but not shown.
            if (!projects.TryGetValue(projectId, out var project)) continue;

            // Listing also removes invites to projects the person has already joined, so they
            // never show up again.
            if (memberOf.Contains(projectId))
            {
                await DeleteInvite(RowId(row));
                continue;
            }
            var sender = senders.GetValueOrDefault(MetaAdsJson.ToGuid(MetaAdsJson.Get(row, "InvitedBy")) ?? Guid.Empty);
            // InvitedBy uses Fullname only when it is non-empty; after that, ?? passes over only
            // null, so an empty Username is still chosen before Email.
            invites.Add(new Dictionary<string, object?>
            {
                ["Id"] = RowId(row),
                ["ProjectId"] = projectId,
                ["ProjectName"] = project.Name,
                ["InvitedBy"] = sender?["Fullname"] is string { Length: > 0 } fullname ? fullname : sender?["Username"] ?? sender?["Email"],
                ["ExpiresAt"] = MetaAdsJson.ToDate(MetaAdsJson.Get(row, "ExpiresAt")),
            });
        }
        return invites;
    }

    // ----- People -----

    private async Task<List<Dictionary<string, object?>>> MembersOf(Guid projectId)
    {
        // The people behind the rows are read in one batch; a row without a readable User gives a
        // member with null name fields.
        var rows = await Query("OBROVIK_APP_META_ADS_PROJECT_USERS", new() { Eq("Project", projectId) });
        var directory = await UsersByIds(rows.Select(row =>
            MetaAdsJson.ToGuid(MetaAdsJson.Get(row, "User")) ?? Guid.Empty));

        // Sorts by Fullname, or Username when Fullname is null, ignoring case; an empty Fullname
        // is not null, so it sorts first.
        return rows.Select(row =>
        {
            var userId = MetaAdsJson.ToGuid(MetaAdsJson.Get(row, "User"));
            var user = userId is { } id ? directory.GetValueOrDefault(id) : null;
            return new Dictionary<string, object?>
            {
                ["UserId"] = userId,
                ["Username"] = user?["Username"],
                ["Fullname"] = user?["Fullname"],
                ["Email"] = user?["Email"],
                ["AddedOn"] = MetaAdsJson.ToDate(MetaAdsJson.Get(row, "CreatedOn")),
            };
        }).OrderBy(member => member["Fullname"] as string ?? member["Username"] as string, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ----- Users -----
    // Lists the users through the authentication provider, in pages of at most a thousand.

    private async Task<List<Dictionary<string, object?>>> UserDirectory()
    {
        var users = new List<Dictionary<string, object?>>();
        var skip = 0;
        while (true)
        {
            var auth = ProviderActionsExtension.Provider(Actions.Get()).Authentication();
            var result = await _componentContext.Actions.RunAction(
                new TalteRexComponentActionRequest { Action = auth.ListUsers, Data = new ListUsersModel { Skip = skip, Take = 1000 } });
            // A failed page throws, and the pages read before it are lost.
            if (!result.Success) throw new MetaAdsResultException(result);

            var payload = MetaAdsJson.ToElement(result.Data);
            // A reply with no Users array ends the listing.
            if (!payload.TryGetProperty("Users", out var page) || page.ValueKind != JsonValueKind.Array) break;

            foreach (var user in page.EnumerateArray())
            {
                // Entries without a parseable Id are dropped.
                if (!Guid.TryParse(MetaAdsJson.Prop(user, "Id"), out var id)) continue;
                users.Add(new Dictionary<string, object?>
                {
                    ["Id"] = id,
                    ["Username"] = MetaAdsJson.Prop(user, "Username") ?? "",
                    ["Fullname"] = MetaAdsJson.Prop(user, "DisplayName") ?? "",
                    ["Email"] = MetaAdsJson.Prop(user, "Email") ?? "",
                });
            }
            // A missing Total counts as 0, so the loop stops after the first page. With Total
            // 2500, pages start at 0, 1000 and 2000; the third page holds 500 users and ends the
            // loop.
            var total = payload.TryGetProperty("Total", out var total_) && total_.TryGetInt32(out var totalCount) ? totalCount : 0;
            if (page.GetArrayLength() < 1000 || skip + 1000 >= total) break;
            skip += 1000;
        }
        // Fullname is the provider's DisplayName or "", so users without one sort first.
        return users.OrderBy(user => user["Fullname"] as string, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ----- Migration from the old ComponentConfig keys -----

    private Dictionary<string, string> ReadLegacySettings()
    {
        var settings = new Dictionary<string, string>();
        // Each old key maps to a setting field. If two keys map to the same field, the later one
        // in ToField's order overwrites the earlier.
        foreach (var (legacyKey, field) in MetaAdsLegacyKeys.ToField)
        {
            try
            {
                // Keys listed in Secrets are read from the secret store and the rest from plain
                // config. The method is synchronous, so each read blocks until it finishes.
                var raw = MetaAdsLegacyKeys.Secrets.Contains(legacyKey)
                    ? _componentContext.Config.GetSecret(GetCode(), legacyKey).ConfigureAwait(false).GetAwaiter().GetResult()
                    : _componentContext.Config.GetConfig(GetCode(), legacyKey).ConfigureAwait(false).GetAwaiter().GetResult()?.ToString();

                var value = raw?.Trim() ?? "";
                // A blank value leaves the field out, rather than saving an empty setting.
                if (value.Length == 0) continue;
                settings[field] = field == "AdAccountId" ? MetaCredentials.NormalizeAdAccountId(value) : value;
            }
            catch (Exception ex)
            {
                // Only the message is logged; the failing key is skipped and the others are still
                // read.
                _logger.LogWarning("[MetaAds] Reading the old key {Key} failed: {Message}", legacyKey, ex.Message);
            }
        }
        return settings;
    }

    /// <summary>
    /// Only rows whose Project is not a Guid are changed, so running this again leaves
    /// already-assigned rows alone.
    /// </summary>
    private async Task AdoptLegacyRows(Guid projectId)
    {
        foreach (var table in new[] { "OBROVIK_APP_META_ADS_AD_ACCOUNTS", "OBROVIK_APP_META_ADS_CAMPAIGNS", "OBROVIK_APP_META_ADS_INSIGHTS", "OBROVIK_APP_META_ADS_REPORTS" })
        {
            var rows = await Query(table);
            foreach (var row in rows.Where(row => MetaAdsJson.ToGuid(MetaAdsJson.Get(row, "Project")) is null))
            {
                await Update(table, RowId(row), new Dictionary<string, object?> { ["Project"] = projectId });
            }
        }
    }

    // ----- Publishing loop -----

    // One pass runs at a time; a pass that finds another one running returns at once as skipped.
    public Task<APIResult> RunPublishJob(object obj) => Run(nameof(RunPublishJob), async () =>
    {
        // WaitAsync(0) does not wait; when the gate is held, this call ends at once.
        if (!await PublishGate.WaitAsync(0))
        {
            // A skipped pass still reports success, with Skipped set.
            return SuccessCodes.Get().MetaAdsApp().PUBLISH_RUN_COMPLETED.GetAPIResult(new Dictionary<string, object?> { ["Skipped"] = true });
        }

        try
        {
            // These keys must match the strings PublishOne returns, because counts[outcome]++
            // throws on an unknown key.
            var counts = new Dictionary<string, int>
            {
                ["Published"] = 0,
                ["Waiting"] = 0,
                ["Retrying"] = 0,
                ["Failed"] = 0,
                ["Expired"] = 0,
            };

            foreach (var project in await ActiveProjects())
            {
                // A failing project is logged and the other projects still run.
                try { await PublishDue(project, counts); }
                catch (Exception ex) { _logger.LogError(ex, "[MetaAds] Publishing for project {Project} failed", project.Name); }
            }

            // The cleanup time is stamped before the cleanup runs, so a cleanup that throws waits
            // another 24 hours. The gate is still released by the finally block.
            if (DateTime.UtcNow - _lastMediaCleanup > TimeSpan.FromHours(24))
            {
                _lastMediaCleanup = DateTime.UtcNow;
                await CleanUpMedia();
            }
            return SuccessCodes.Get().MetaAdsApp().PUBLISH_RUN_COMPLETED.GetAPIResult(counts);
        }
        finally { PublishGate.Release(); }
    });

    private async Task PublishDue(ProjectScope project, Dictionary<string, int> counts)
    {
        // One timestamp is used for the whole pass, so expiry and due checks agree.
        var now = DateTime.UtcNow;
        var posts = await Query("OBROVIK_APP_META_ADS_POSTS", new() { InProject(project) });

        // Posts without a publish time never expire here.
        foreach (var row in posts.Where(row => PostState(row) == "PENDING_APPROVAL"
            && PublishAtOf(row) is { } due && due < now))
        {
            await Update("OBROVIK_APP_META_ADS_POSTS", RowId(row), new Dictionary<string, object?> { ["State"] = "EXPIRED" });
            await Audit(project.Id, RowId(row), "EXPIRE", "PENDING_APPROVAL", "EXPIRED", Text(row, "ContentHash"),
                note: "Not approved before its publish time");
            counts["Expired"]++;
        }

        // A SCHEDULED post with no publish time, or a PUBLISHING post with no NextAttemptAt,
        // counts as due. Posts are handled earliest first.
        var due_ = posts
            .Where(row => (PostState(row) == "SCHEDULED" && (PublishAtOf(row) ?? now) <= now)
                       || (PostState(row) == "PUBLISHING" && (MetaAdsJson.ToDate(MetaAdsJson.Get(row, "NextAttemptAt")) ?? now) <= now))
            .OrderBy(row => PublishAtOf(row) ?? now)
            .ToList();
        // Settings and the client are read only when some post is due.
        if (due_.Count == 0) return;

        var settings = ReadPostingSettings(project.Id);

        MetaClient? client = null;
        string? clientError = null;
        // A client that cannot be built does not stop the pass; its message goes to each post as a
        // transient error.
        try { client = RequireClient(project); }
        catch (MetaAdsResultException failure) { clientError = (failure.Result.Message + " " + failure.Result.AdditionalErrorInformation).Trim(); }
        // Page tokens are shared by all posts of this project in this pass, so each Page's token
        // is fetched once.
        var pageTokens = new Dictionary<string, string>();

        foreach (var candidate in due_)
        {
            // Read the row again for this pass, with the fields that can have changed.
            var row = (await Query("OBROVIK_APP_META_ADS_POSTS", new() { Eq("Id", RowId(candidate)) })).FirstOrDefault();
            // Skips posts deleted, or moved to another state, since the list was read.
            if (row is null || (PostState(row) != "SCHEDULED" && PostState(row) != "PUBLISHING")) continue;

            var outcome = await PublishOne(project, settings, client, clientError, pageTokens, row);
            counts[outcome]++;
        }
    }

    private async Task<string> PublishOne(
        ProjectScope project, PostingSettings settings, MetaClient? client, string? clientError,
        Dictionary<string, string> pageTokens, Dictionary<string, object?> row)
    {
        var postId = RowId(row);
        var wasState = PostState(row);
        // Attempts grows on every pass that handles the post, and picks the retry delay below.
        var attempts = MetaAdsJson.ToInt(MetaAdsJson.Get(row, "Attempts")) + 1;

        // Only the first attempt changes state and writes an audit entry; retries only bump
        // Attempts.
        if (wasState == "SCHEDULED")
        {
            await Update("OBROVIK_APP_META_ADS_POSTS", postId, new Dictionary<string, object?>
            {
                ["State"] = "PUBLISHING",
                ["Attempts"] = attempts,
            });
            await Audit(project.Id, postId, "PUBLISH_START", "SCHEDULED", "PUBLISHING", Text(row, "ContentHash"));
        }
        else
        {
            await Update("OBROVIK_APP_META_ADS_POSTS", postId, new Dictionary<string, object?> { ["Attempts"] = attempts });
        }

        var delivery = ReadDelivery(row);
        var media = await MediaRows(project, PostMediaIds(row));
        var urls = new Dictionary<Guid, string>();
        var errors = new List<string>();
        var transientOnly = true;
        var waiting = false;

        foreach (var target in PostTargetsOf(row))
        {
            var state = delivery[target];
            // Targets published on an earlier pass are not sent again.
            if (state.Status == "PUBLISHED") continue;

            try
            {
                // A missing client is treated as transient, so the post can still retry within the
                // window.
                if (client is null) throw new TransientPublishException(clientError ?? "The project's Meta keys are not set");

                // The SaveDelivery callback lets the target methods store progress partway
                // through.
                var outcome = target == "PAGE"
                    ? await PublishToPage(client, settings, pageTokens, row, media, state, item => MediaUrl(item, urls), () => SaveDelivery(postId, delivery))
                    : await PublishToInstagram(client, settings, row, media, state, item => MediaUrl(item, urls), () => SaveDelivery(postId, delivery));
                waiting |= outcome == PublishOutcome.Waiting;
                state.Error = null;
            }
            catch (MetaApiException meta)
            {
                state.Error = meta.Display;
                errors.Add($"{target}: {meta.Display}");
                // transientOnly is combined over all targets. A single permanent Meta error makes
                // the whole post fail, even if another target only hit a network error.
                transientOnly &= meta.IsTransient || meta.IsRateLimit || meta.HttpStatus >= 500
                    || meta.Code is 1 or 2;
            }
            catch (TransientPublishException transient)
            {
                state.Error = transient.Message;
                errors.Add($"{target}: {transient.Message}");
            }
            catch (HttpRequestException network)
            {
                state.Error = network.Message;
                errors.Add($"{target}: {network.Message}");
            }
            catch (MetaAdsResultException failure)
            {
                // Errors from the app's own checks are permanent.
                state.Error = (failure.Result.Message + " " + failure.Result.AdditionalErrorInformation).Trim();
                errors.Add($"{target}: {state.Error}");
                transientOnly = false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[MetaAds] Publishing post {Post} to {Target} failed", postId, target);
                state.Error = ex.Message;
                errors.Add($"{target}: {ex.Message}");
                transientOnly = false;
            }

            // Saved after every target, so a later crash keeps what earlier targets achieved.
            await SaveDelivery(postId, delivery);
        }

        var now = DateTime.UtcNow;
        // Detail lists each target's permalink, or its post id when there is no permalink.
        if (errors.Count == 0 && !waiting)
        {
            await Update("OBROVIK_APP_META_ADS_POSTS", postId, new Dictionary<string, object?>
            {
                ["State"] = "PUBLISHED",
                ["PublishedAt"] = now,
                ["NextAttemptAt"] = null,
                ["FailureReason"] = null,
            });
            await Audit(project.Id, postId, "PUBLISHED", "PUBLISHING", "PUBLISHED", Text(row, "ContentHash"),
                note: string.Join(" ", delivery.Select(pair => $"{pair.Key}: {pair.Value.Permalink ?? pair.Value.PostId}")));
            return "Published";
        }

        // Attempts goes back to its value from before this pass, so waiting passes do not use up
        // the retry delays.
        if (errors.Count == 0)
        {
            // A target that is still waiting is checked again on the next pass.
            await Update("OBROVIK_APP_META_ADS_POSTS", postId, new Dictionary<string, object?> { ["NextAttemptAt"] = null, ["Attempts"] = attempts - 1 });
            return "Waiting";
        }

        var reason = string.Join("; ", errors);
        var due = PublishAtOf(row) ?? now;
        // A retry happens only while every error is transient and the time is still within
        // RetryWindow after the publish time.
        if (transientOnly && now < due.Add(PostRules.RetryWindow))
        {
            // The delay grows with the attempt number and stays at the last entry after that. With
            // three delays, attempt 5 uses index min(4, 2) = 2.
            var delay = RetryDelays[Math.Min(attempts - 1, RetryDelays.Length - 1)];
            await Update("OBROVIK_APP_META_ADS_POSTS", postId, new Dictionary<string, object?>
            {
                ["NextAttemptAt"] = now.Add(delay),
                ["FailureReason"] = reason,
            });
            _logger.LogWarning("[MetaAds] Post {Post} will be retried in {Minutes} min: {Reason}", postId, delay.TotalMinutes, reason);
            return "Retrying";
        }

        // A permanent failure, or a failure outside the window, is final: it is audited and
        // reported through NotifyFailure.
        await Update("OBROVIK_APP_META_ADS_POSTS", postId, new Dictionary<string, object?>
        {
            ["State"] = "FAILED",
            ["NextAttemptAt"] = null,
            ["FailureReason"] = reason,
        });
        await Audit(project.Id, postId, "FAIL", "PUBLISHING", "FAILED", Text(row, "ContentHash"), note: reason);
        await NotifyFailure(project, settings, row, reason);
        return "Failed";
    }

    // A Page's access token, read from the Page and kept in the cache when one is given.
    private async Task<string> PageToken(MetaClient client, string pageId, Dictionary<string, string>? cache = null)
    {
        // A cached token is returned without a request.
        if (cache is not null && cache.TryGetValue(pageId, out var recalled)) return recalled;

        var page = await client.Get(pageId, new() { ["fields"] = "access_token" });
        // A Page that returns no access_token ends the call with the missing-permission error.
        var token = MetaAdsJson.Prop(page, "access_token")
            ?? throw Fail(ErrorCodes.Get().MetaAdsApp().META_PERMISSION_MISSING, "pages_manage_posts (no Page access token)");

        // Only a token that was actually read is cached.
        if (cache is not null) cache[pageId] = token;
        return token;
    }
}
