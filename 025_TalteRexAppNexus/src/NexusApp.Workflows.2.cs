/*
 * Creates or updates a channel workflow from loosely typed input. It loads an existing record when
 * an id is given, checks the caller against a non-archived channel through RequireWebhookManager,
 * then normalizes and validates the name, trigger, text and a trigger-specific config. It inserts
 * or updates the stored row and returns the row read back as a DTO. New workflows are capped per
 * channel and audited, and an update keeps the stored channel.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Nexus.Interfaces;
using TalteRex.App.Nexus.Models;
using TalteRex.App.Nexus.Services;

namespace TalteRex.App.Nexus;

#region App

public partial class NexusApp : TalteRexAppBase, INexusApp
{
    // ---------- CreateWorkflow ----------

    #region CreateWorkflow
    private async Task<APIResult> CreateWorkflowCore(object obj)
    {
        WorkflowInputModel input = Input<WorkflowInputModel>(obj);
        Guid userId = await GetCurrentUserId();

        NexusRecord? existing = null;
        // A null or empty Id means create; any other id must match a stored workflow, or
        // WORKFLOW_NOT_FOUND is thrown.
        if (input.Id is Guid id && id != Guid.Empty)
        {
            existing = await _store.GetById("OBROVIK_APP_NEXUS_WORKFLOWS", id)
                ?? throw Fail(Errors.WORKFLOW_NOT_FOUND);
        }

        // On update the stored channel takes precedence over input.ChannelId, so passing another
        // channel id cannot move a workflow.
        NexusRecord channel = await RequireWebhookManager(existing?.GetGuid("Channel") ?? input.ChannelId, userId);
        RequireNotArchived(channel);

        string name = (input.Name ?? "").Trim();
        string trigger = (input.Trigger ?? "").Trim().ToLowerInvariant();
        string text = (input.Text ?? "").Trim();
        // The trigger is matched after trimming and lowercasing, and the name must be 1 to
        // AskPerTerm characters long.
        if (name.Length == 0 || name.Length > AskPerTerm || !WorkflowTriggers.Contains(trigger))
        {
            throw Fail(Errors.INVALID_WORKFLOW);
        }

        // Keywords are lowercased, kept at 2 to 50 characters, deduplicated, then cut to 20; [" Hi
        // ", "hi", "x"] becomes ["hi"]. Day 9 clamps to 6. SendAs becomes "dm" only for exactly
        // "dm", and anything else becomes "channel".
        WorkflowConfigDto config = new WorkflowConfigDto
        {
            Keywords = (input.Keywords ?? new List<string>())
                .Select(k => k.Trim().ToLowerInvariant())
                .Where(k => k.Length >= 2 && k.Length <= 50)
                .Distinct()
                .Take(20)
                .ToList(),
            Emoji = (input.Emoji ?? "").Trim(),
            Frequency = (input.Frequency ?? "daily").Trim().ToLowerInvariant(),
            Time = NormalizeClock(input.Time) ?? "09:00",
            Day = Math.Clamp(input.Day ?? 1, 0, 6),
            TimeZone = string.IsNullOrWhiteSpace(input.TimeZone) ? "UTC" : input.TimeZone.Trim(),
            SendAs = input.SendAs == "dm" ? "dm" : "channel",
            TargetChannelId = input.TargetChannelId
        };

        // Only these three triggers get config checks; any other trigger that passed
        // WorkflowTriggers is accepted as is.
        bool valid = trigger switch
        {
            "keyword" => config.Keywords.Count > 0,
            "reaction" => config.Emoji.Length > 0 && config.Emoji.Length <= AskMaxSources,
            "schedule" => new[] { "daily", "weekdays", "weekly" }.Contains(config.Frequency)
                          && FindZone(config.TimeZone) != null,
            _ => true
        };
        if (!valid)
        {
            throw Fail(Errors.INVALID_WORKFLOW);
        }

        // A reaction workflow posts into another channel, which must not be archived, must not be
        // direct and must not be the source channel, and the caller must be a member of it.
        // Reaction workflows skip the text check, so their text may be empty.
        if (trigger == "reaction")
        {
            NexusRecord target = await GetChannelOrThrow(config.TargetChannelId ?? Guid.Empty);
            RequireNotArchived(target);
            if (IsDirect(target) || target.Id == channel.Id)
            {
                throw Fail(Errors.INVALID_WORKFLOW);
            }
            await RequireMembership(target.Id, userId);
        }
        else if (text.Length == 0 || text.Length > 4000)
        {
            throw Fail(Errors.INVALID_WORKFLOW);
        }

        if (existing == null)
        {
            // The cap applies only on create, so a channel with 10 workflows can still edit them,
            // but an eleventh insert fails.
            int count = await _store.Count("OBROVIK_APP_NEXUS_WORKFLOWS", new List<DatabaseQuerySearchItem>
            {
                NexusStore.Where("Channel", channel.Id, AttributeCondition.Equal)
            });
            if (count >= 10)
            {
                throw Fail(Errors.TOO_MANY_WORKFLOWS);
            }
        }

        Dictionary<string, object> values = new Dictionary<string, object>
        {
            ["Name"] = name,
            ["Trigger"] = trigger,
            ["Config"] = JsonSerializer.Serialize(config),
            ["Text"] = text
        };
        // An explicit input value wins; otherwise new workflows start enabled and updates keep
        // their stored flag.
        values["IsEnabled"] = input.IsEnabled ?? (existing == null || existing.GetBool("IsEnabled"));
        if (trigger == "schedule")
        {
            // NextRunAt is recomputed from the current time on every save of a schedule workflow.
            values["NextRunAt"] = NextScheduledRun(config, DateTime.UtcNow);
        }

        Guid workflowId;
        if (existing == null)
        {
            // Channel and RunCount are set only on insert, so updates leave them untouched.
            values["Channel"] = channel.Id;
            values["RunCount"] = 0;
            workflowId = await _store.Insert("OBROVIK_APP_NEXUS_WORKFLOWS", values, userId);
            await Audit(userId, "workflow.created", channel, null, new Dictionary<string, string>
            {
                ["Name"] = name,
                ["Trigger"] = trigger
            });
        }
        else
        {
            workflowId = existing.Id;
            await _store.Update("OBROVIK_APP_NEXUS_WORKFLOWS", workflowId, values);
        }

        // Reading the row back makes the returned DTO reflect what the store actually holds.
        NexusRecord saved = await _store.GetById("OBROVIK_APP_NEXUS_WORKFLOWS", workflowId)
            ?? throw Fail(Errors.WORKFLOW_NOT_FOUND);
        return Success.WORKFLOW_SAVED.GetAPIResult(ToWorkflowDto(saved));
    }
    #endregion

    private static class ChannelEventTypes
    {
        public const string Joined = "joined";
        public const string Left = "left";
        public const string Added = "added";
        public const string Removed = "removed";
        public const string Topic = "topic";
        public const string Renamed = "renamed";
        public const string Description = "description";
        public const string Archived = "archived";
        public const string Unarchived = "unarchived";
        public const string Digest = "digest";
    }
}

#endregion
