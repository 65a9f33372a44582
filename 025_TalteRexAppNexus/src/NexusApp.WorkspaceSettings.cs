/*
 * Reads and updates the workspace settings (the admin list and the default retention days), runs a
 * throttled retention sweep that blanks old messages, answers translation and question requests
 * through the LLM component action, and writes audit entries. UpdateWorkspaceSettings reuses
 * GetWorkspaceSettings to build its reply, so callers always get the settings as stored after the
 * change. The retention sweep shares _lastRetentionRun with UpdateWorkspaceSettings, which resets
 * it so a new retention value takes effect on the next check. RetentionLock keeps concurrent
 * callers from sweeping at once. TranslateMessage and AskNexus both end in RunLlm, which throws
 * SUMMARY_FAILED on a failed call or a blank reply.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalteRex.App.Nexus.Extension;
using TalteRex.App.Nexus.Interfaces;
using TalteRex.App.Nexus.Models;
using TalteRex.App.Nexus.Services;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.LLM;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Nexus;

public partial class NexusApp : TalteRexAppBase, INexusApp
{
    public Task<APIResult> GetWorkspaceSettings(object obj)
    {
        return Execute(async () =>
        {
            Guid userId = await GetCurrentUserId();
            // The admin flag decides both the IsAdmin field and whether the admin list is filled
            // in below.
            bool admin = await IsWorkspaceAdmin(userId);

            WorkspaceSettingsDto result = new WorkspaceSettingsDto
            {
                IsAdmin = admin,
                IsRoot = IsRoot(userId),
                RetentionDays = await LoadRetentionDays(),
                RetentionChoices = RetentionChoices.ToList(),
            };

            // Non-admins get the retention data only; Admins stays unset for them.
            if (admin)
            {
                List<Guid> ids = await LoadAdminIds();
                Dictionary<Guid, TalteRex.Abstractions.Providers.Authentication.UserSummary> people =
                    await _directory.Resolve(ids);
                // Keeps the stored order of admin ids; an id the directory no longer resolves
                // still appears, with an empty DisplayName.
                result.Admins = ids.Select(id => new PersonRefDto
                {
                    UserId = id,
                    DisplayName = people.TryGetValue(id, out TalteRex.Abstractions.Providers.Authentication.UserSummary? person)
                        ? person.DisplayName
                        : "",
                }).ToList();
            }

            return Success.SETTINGS_LOADED.GetAPIResult(result);
        });
    }

    public Task<APIResult> UpdateWorkspaceSettings(object obj)
    {
        return Execute(async () =>
        {
            UpdateWorkspaceSettingsModel input = Input<UpdateWorkspaceSettingsModel>(obj);
            Guid userId = await GetCurrentUserId();
            // Checked before anything is parsed or saved, so a non-admin request changes nothing.
            await RequireWorkspaceAdmin(userId);

            // A null AdminIds leaves the admin list untouched, while an empty list is a real
            // request to clear it.
            if (input.AdminIds != null)
            {
                // Drops empty ids and duplicates and keeps at most RetentionBatchSize entries, in
                // the order given.
                List<Guid> ids = input.AdminIds
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .Take(RetentionBatchSize)
                    .ToList();

                // A non-root admin must keep their own id in the list; an empty list from a
                // non-root admin fails here for the same reason.
                if (!IsRoot(userId) && !ids.Contains(userId))
                {
                    throw Fail(Errors.CANNOT_REMOVE_SELF_ADMIN);
                }

                Dictionary<Guid, TalteRex.Abstractions.Providers.Authentication.UserSummary> people =
                    await _directory.Resolve(ids);
                // Ids the directory cannot resolve are removed before saving, so only known people
                // are stored.
                ids = ids.Where(people.ContainsKey).ToList();

                // Read before the save so the diff below compares the old list with the new one.
                List<Guid> before = await LoadAdminIds();
                await SaveSetting(SettingAdmins, JsonSerializer.Serialize(ids), userId);

                // For example, before {A, B} and new {B, C} gives one "added" entry for C and one
                // "removed" entry for A; unchanged ids are not audited.
                foreach (Guid id in ids.Except(before))
                {
                    await Audit(userId, "settings.admin.added", null, id);
                }

                foreach (Guid id in before.Except(ids))
                {
                    await Audit(userId, "settings.admin.removed", null, id);
                }
            }

            if (input.RetentionDays.HasValue)
            {
                // Only values listed in RetentionChoices are accepted; anything else fails the
                // whole request.
                if (!RetentionChoices.Contains(input.RetentionDays.Value))
                {
                    throw Fail(Errors.INVALID_RETENTION);
                }

                await SaveSetting(SettingRetentionDays, input.RetentionDays.Value.ToString(), userId);
                await Audit(userId, "settings.retention", null, null,
                    new Dictionary<string, string> { ["Days"] = input.RetentionDays.Value.ToString() });
                // Resetting the last run time makes the next RunRetentionIfDue check run at once
                // with the new value instead of waiting out RetentionEvery.
                _lastRetentionRun = DateTime.MinValue;
            }

            // Returns the freshly loaded settings, so the reply reflects what was saved, including
            // ids dropped above.
            return await GetWorkspaceSettings(obj);
        });
    }

    // ─────────────────────────── Data retention ──────────────────────────────

    private static int ReadRetentionDays(object? value)
    {
        // Convert.ToString gives "" for null, which fails to parse; zero, negative and non-numeric
        // values all become 0, which callers read as "no retention". For example "14" gives 14 and
        // "-3" gives 0.
        return int.TryParse(Convert.ToString(value), out int days) && days > 0
            ? days
            : 0;
    }

    /// <summary>
    /// Deletes up to a batch of messages older than the cutoff. Content is wiped but the
    /// rows stay.
    /// </summary>
    private async Task<int> WipeOlderThan(DateTime cutoff, Guid? channelId)
    {
        List<DatabaseQuerySearchItem> conditions = new List<DatabaseQuerySearchItem>
        {
            NexusStore.Where("IsDeleted", false),
            NexusStore.Where("CreatedOn", cutoff, AttributeCondition.LessThan),
        };

        if (channelId != null)
        {
            conditions.Add(NexusStore.Where("Channel", channelId.Value));
        }

        // At most RetentionBatchSize rows come back per call, so a large backlog is cleared over
        // several runs.
        List<NexusRecord> old = await _store.Find("OBROVIK_APP_NEXUS_MESSAGES", conditions, "CreatedOn", null, RetentionBatchSize);

        foreach (NexusRecord message in old)
        {
            // The row keeps its id, channel and dates, but every content column is blanked and the
            // row is flagged deleted, which also excludes it from the IsDeleted filters used by
            // the AI endpoints.
            Dictionary<string, object?> wiped = new Dictionary<string, object?>
            {
                ["Body"] = "",
                ["Attachments"] = "",
                ["Card"] = "",
                ["Poll"] = "",
                ["PollVotes"] = "",
                ["Reactions"] = "",
                ["EditHistory"] = "",
                ["Event"] = "",
                ["IsPinned"] = false,
                ["IsDeleted"] = true,
            };

            await _store.Update("OBROVIK_APP_NEXUS_MESSAGES", message.Id, wiped);
        }

        // The count lets the caller tell a full batch, which may mean more rows are left, from a
        // partial one.
        return old.Count;
    }

    private async Task RunRetentionIfDue()
    {
        // WaitAsync(0) does not block: if another sweep holds the lock this call just returns. The
        // early return comes before the try, so Release in the finally runs only when the lock was
        // taken.
        if (DateTime.UtcNow - _lastRetentionRun < RetentionEvery || !await RetentionLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            // Stamped before the work starts, so a failing sweep also waits a full RetentionEvery
            // before it is tried again.
            _lastRetentionRun = DateTime.UtcNow;
            bool more = false;

            int days = await LoadRetentionDays();
            if (days > 0)
            {
                int removed = await WipeOlderThan(DateTime.UtcNow.AddDays(-days), null);
                // A full batch means older messages may still remain.
                more = removed == RetentionBatchSize;

                if (removed > 0)
                {
                    _logger.LogInformation("Nexus: retention removed {Count} messages older than {Days} days", removed, days);
                }
            }

            // Channels with their own positive RetentionDays are swept separately, with or without
            // a workspace default.
            List<NexusRecord> overridden = await _store.Find("OBROVIK_APP_NEXUS_CHANNELS",
                new List<DatabaseQuerySearchItem> { NexusStore.Where("RetentionDays", 0, AttributeCondition.GreaterThan) });

            foreach (NexusRecord channel in overridden)
            {
                int channelDays = ReadRetentionDays(channel["RetentionDays"]);
                // A channel override is used only when it is shorter than the workspace default.
                // With a default of 30, a channel set to 7 is wiped at 7 days, while one set to 90
                // is skipped. With no default (0), every positive override runs.
                if (channelDays <= 0 || (days > 0 && channelDays >= days))
                {
                    continue; // The workspace default already removes these messages.
                }

                int removed = await WipeOlderThan(DateTime.UtcNow.AddDays(-channelDays), channel.Id);
                more |= removed == RetentionBatchSize;

                if (removed > 0)
                {
                    _logger.LogInformation("Nexus: retention removed {Count} messages older than {Days} days in {Channel}",
                        removed, channelDays, channel.GetString("Name"));
                }
            }

            if (more)
            {
                // Clearing the time makes the next call sweep again straight away until batches
                // come back partial.
                _lastRetentionRun = DateTime.MinValue; // Keep working through a backlog.
            }
        }
        catch (Exception e)
        {
            // Failures are logged and swallowed so a sweep never breaks the caller that triggered
            // it.
            _logger.LogWarning(e, "Nexus: retention run failed");
        }
        finally
        {
            RetentionLock.Release();
        }
    }

    // ───────────────────────────────── AI ────────────────────────────────────

    /// <summary>
    /// Sends a single chat to the LLM provider through its component action.
    /// </summary>
    private async Task<string> RunLlm(string system, string user, int maxTokens, double temperature = 0.2)
    {
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = LlmChatAction,
            Data = new LLMChatRequestModel
            {
                SystemPrompt = system,
                Messages = new List<LLMChatMessageModel>
                {
                    new LLMChatMessageModel { Role = "user", Content = user },
                },
                MaxTokens = maxTokens,
                Temperature = temperature,
            },
        });

        // Any provider failure is logged with its details and surfaced to the client only as
        // SUMMARY_FAILED.
        if (!result.Success)
        {
            _logger.LogWarning("Nexus: LLM call failed: {Error} {Message} {Info}",
                result.ErrorCode, result.Message, result.AdditionalErrorInformation);
            throw Fail(Errors.SUMMARY_FAILED);
        }

        string? text = ReadLlmText(result.Data)?.Trim();
        // An empty or whitespace reply counts as a failure, so callers never get a blank answer.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw Fail(Errors.SUMMARY_FAILED);
        }

        return text!;
    }

    public Task<APIResult> TranslateMessage(object obj)
    {
        return Execute(async () =>
        {
            TranslateMessageModel input = Input<TranslateMessageModel>(obj);
            // Fails early when no LLM provider is available, before any lookups or rate-limit
            // accounting.
            if (!LlmInstalled())
            {
                throw Fail(Errors.SUMMARY_FAILED);
            }

            Guid userId = await GetCurrentUserId();
            RequireRateLimit(userId);

            NexusRecord message = await _store.GetById("OBROVIK_APP_NEXUS_MESSAGES", input.MessageId)
                                  ?? throw Fail(Errors.MESSAGE_NOT_FOUND);
            // Deleted messages, including those blanked by retention, are reported as not found.
            if (message.GetBool("IsDeleted"))
            {
                throw Fail(Errors.MESSAGE_NOT_FOUND);
            }

            NexusRecord channel = await GetChannelOrThrow(message.GetGuid("Channel") ?? Guid.Empty);
            await RequireReadAccess(channel, userId);
            // Direct channels also need membership on top of the general read check.
            if (IsDirect(channel))
            {
                await RequireMembership(channel.Id, userId);
            }

            string body = message.GetString("Body") ?? "";
            if (body.Trim().Length == 0)
            {
                throw Fail(Errors.MESSAGE_EMPTY);
            }

            // An empty language falls back to English; a longer one is cut to AskMaxSources
            // characters before it reaches the prompt and the cache key.
            string language = string.IsNullOrWhiteSpace(input.Language) ? "English" : input.Language.Trim();
            if (language.Length > AskMaxSources)
            {
                language = language[..AskMaxSources];
            }

            // One translation per message version and language is enough for every reader.
            string key = $"{message.Id}|{message.GetDate("EditedAt")?.Ticks ?? 0}|{language.ToLowerInvariant()}";
            if (!TranslationCache.TryGetValue(key, out string? translation))
            {
                // The token budget is the body length plus 400, capped at 2000: a 100-character
                // body allows 500 tokens and a 3000-character body allows 2000.
                translation = await RunLlm(
                @"You translate chat messages. Output only the translation, nothing else. Keep the meaning and tone. Keep markdown (**bold**, _italic_, `code`, lists, > quotes), emoji, :name: codes, URLs and mention tokens like @[Name](id) exactly as they are. If the text is already in the target language, return it unchanged.",
                $"Translate into {language}:\n\n{body}",
                Math.Min(2000, body.Length + 400), 0.1);

                // The cache is bounded by clearing it whole once it holds more than 2000 entries,
                // not by evicting single entries.
                if (TranslationCache.Count > 2000)
                {
                    TranslationCache.Clear();
                }

                TranslationCache[key] = translation;
            }

            // The translation is returned in the Summary field, under the same result code the
            // summary feature uses.
            return Success.SUMMARY_READY.GetAPIResult(new { Summary = translation, Language = language });
        });
    }

    public Task<APIResult> AskNexus(object obj)
    {
        return Execute(async () =>
        {
            AskNexusModel input = Input<AskNexusModel>(obj);
            if (!LlmInstalled())
            {
                throw Fail(Errors.SUMMARY_FAILED);
            }

            Guid userId = await GetCurrentUserId();
            RequireRateLimit(userId);

            string question = (input.Question ?? "").Trim();
            // Questions shorter than 3 characters or longer than MaxListItems both fail with
            // SEARCH_TOO_SHORT.
            if (question.Length < 3 || question.Length > MaxListItems)
            {
                throw Fail(Errors.SEARCH_TOO_SHORT);
            }

            // By default, the search covers only channels the user is a member of.
            List<NexusRecord> memberships = await _store.Find("OBROVIK_APP_NEXUS_CHANNEL_MEMBERS",
                new List<DatabaseQuerySearchItem> { NexusStore.Where("User", userId) });
            HashSet<Guid> readable = memberships
                .Select(m => m.GetGuid("Channel") ?? Guid.Empty)
                .ToHashSet();

            // A given channel replaces the membership set after its read check, so a readable
            // channel can be searched without membership.
            if (input.ChannelId != null && input.ChannelId.Value != Guid.Empty)
            {
                NexusRecord only = await GetChannelOrThrow(input.ChannelId.Value);
                await RequireReadAccess(only, userId);
                readable = new HashSet<Guid> { input.ChannelId.Value };
            }

            // Each token starts with a letter or digit and has at least three characters.
            // Apostrophes are trimmed afterwards, so the length is checked again: "ab'" matches
            // but becomes "ab" and is dropped. Stop words are removed, and at most 8 distinct
            // terms are kept.
            List<string> terms = Regex.Matches(question.ToLowerInvariant(), @"[\p{L}\p{N}][\p{L}\p{N}'_-]{2,}")
                .Select(m => m.Value.Trim('\''))
                .Where(t => t.Length >= 3 && !StopWords.Contains(t))
                .Distinct()
                .Take(8)
                .ToList();

            // With no usable terms the answer is null and no LLM call is made.
            if (terms.Count == 0)
            {
                return Success.SEARCH_RESULTS.GetAPIResult(new AskNexusDto { Answer = null, Sources = new List<AskSourceDto>() });
            }

            Dictionary<Guid, (NexusRecord Message, int Score)> scores = new Dictionary<Guid, (NexusRecord, int)>();
            foreach (string term in terms)
            {
                // The backslash is escaped first so the escapes added for % and _ are not doubled;
                // "50%_off" becomes "%50\%\_off%".
                string pattern = "%" + term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
                List<DatabaseQuerySearchItem> conditions = new List<DatabaseQuerySearchItem>
                {
                    NexusStore.Where("Body", pattern),
                    NexusStore.Where("IsDeleted", false),
                    NexusStore.Where("Event", null),
                };

                // Only a single channel is filtered in the query; for several channels the filter
                // is applied per row below.
                if (readable.Count == 1)
                {
                    conditions.Add(NexusStore.Where("Channel", readable.First()));
                }

                await AddHistoryCutoff(conditions);
                // Each term fetches at most 180 messages, so a very common term can miss older
                // matches.
                List<NexusRecord> found = await _store.Find("OBROVIK_APP_NEXUS_MESSAGES", conditions, null, "CreatedOn", 180);

                foreach (NexusRecord m in found)
                {
                    if (!readable.Contains(m.GetGuid("Channel") ?? Guid.Empty))
                    {
                        continue;
                    }

                    // The score is the number of distinct terms a message matched; a message
                    // containing both "deploy" and "friday" scores 2 and ranks above single
                    // matches.
                    scores[m.Id] = scores.TryGetValue(m.Id, out (NexusRecord Message, int Score) s)
                        ? (m, s.Score + 1)
                        : (m, 1);
                }
            }

            // Ties in score go to the newer message, and only AskMaxSources messages are kept.
            List<NexusRecord> ranked = scores.Values
                .OrderByDescending(s => s.Score)
                .ThenByDescending(s => s.Message.GetDate("CreatedOn"))
                .Take(AskMaxSources)
                .Select(s => s.Message)
                .ToList();

            if (ranked.Count == 0)
            {
                return Success.SEARCH_RESULTS.GetAPIResult(new AskNexusDto { Answer = null, Sources = new List<AskSourceDto>() });
            }

            // Sources are renumbered oldest first, so [1] in the prompt is the earliest message.
            List<MessageDto> sources = await ToMessageDtos(ranked.OrderBy(r => r.GetDate("CreatedOn")).ToList());

            Dictionary<Guid, string> channelNames = new Dictionary<Guid, string>();
            foreach (Guid id in sources.Select(s => s.ChannelId).Distinct())
            {
                NexusRecord? ch = await _store.GetById("OBROVIK_APP_NEXUS_CHANNELS", id);
                // A missing channel gets an empty label and a direct channel gets a generic label,
                // so direct-channel names are not put into the prompt.
                channelNames[id] = ch == null ? "" : (IsDirect(ch) ? "a direct message" : "#" + ch.GetString("Name"));
            }

            StringBuilder context = new StringBuilder();
            for (int i = 0; i < sources.Count; i++)
            {
                MessageDto s = sources[i];
                // Mention tokens @[Name](36-character id) become @Name, and newlines become spaces
                // so each source stays on one prompt line.
                string body = Regex.Replace(s.Body ?? "", @"@\[([^\]]+)\]\([0-9a-fA-F-]{36}\)", "@$1")
                    .Replace("\n", " ");
                // Long bodies are cut to 600 characters plus an ellipsis to bound the prompt size.
                if (body.Length > 600)
                {
                    body = body[..600] + "…";
                }

                // The app name wins over the author name when a message was posted by an app.
                string who = string.IsNullOrWhiteSpace(s.AppName) ? s.AuthorName : s.AppName;
                context.AppendLine($"[{i + 1}] {s.CreatedOn.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} {who} in {channelNames.GetValueOrDefault(s.ChannelId)}: {body}");
            }

            string language = string.IsNullOrWhiteSpace(input.Language) ? "the language of the question" : input.Language.Trim();
            string answer = await RunLlm(
                @"You answer questions about a team's chat using ONLY the numbered messages provided. Cite the messages you used like [2] or [1][4] right after the facts they support. If the messages do not contain the answer, say you could not find it in the messages; never guess or use outside knowledge. Prefer the most recent information when messages disagree, and mention dates when they matter. Be brief: a short paragraph or a few ""- "" bullets. Plain text with **bold** only. Write in " + language + ".",
                $"Question: {question}\n\nMessages:\n{context}",
                600);

            // Only one- or two-digit citations within 1..sources.Count are kept; "[0]" or "[12]"
            // with five sources are ignored.
            HashSet<int> cited = Regex.Matches(answer, @"\[(\d{1,2})\]")
                .Select(m => int.Parse(m.Groups[1].Value))
                .Where(n => n >= 1 && n <= sources.Count)
                .ToHashSet();

            // If the answer cites nothing, all sources are returned. Otherwise only the cited ones
            // are returned, and each keeps its original number so it matches the brackets in the
            // answer.
            List<AskSourceDto> cited_sources = sources
                .Select((m, i) => new AskSourceDto { Number = i + 1, Message = m, ChannelName = channelNames.GetValueOrDefault(m.ChannelId) ?? "" })
                .Where(s => cited.Count == 0 || cited.Contains(s.Number))
                .ToList();

            return Success.SEARCH_RESULTS.GetAPIResult(new AskNexusDto { Answer = answer, Sources = cited_sources });
        });
    }

    private async Task Audit(Guid actorId, string action, NexusRecord? channel, Guid? targetUserId,
                             Dictionary<string, string>? details = null)
    {
        // Audit failures are logged and swallowed, so a failed audit write never fails the action
        // being audited.
        try
        {
            // Copies the details so adding ChannelName does not change the caller's dictionary.
            Dictionary<string, string> entry = new Dictionary<string, string>(details ?? new Dictionary<string, string>());
            if (channel != null)
            {
                entry["ChannelName"] = IsDirect(channel) ? "direct message" : channel.GetString("Name") ?? "";
            }

            Dictionary<string, object?> record = new Dictionary<string, object?>
            {
                ["Action"] = action,
                ["Details"] = JsonSerializer.Serialize(entry),
            };

            if (channel != null)
            {
                record["Channel"] = channel.Id;
            }

            // Empty target ids are not stored, so the entry simply has no TargetUser.
            if (targetUserId != null && targetUserId.Value != Guid.Empty)
            {
                record["TargetUser"] = targetUserId.Value;
            }

            // The actor id is passed with the insert rather than stored in the record dictionary.
            await _store.Insert("OBROVIK_APP_NEXUS_AUDIT", record, actorId);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Nexus: could not write audit entry {Action}", action);
        }
    }
}
