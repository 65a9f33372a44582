/*
 * Saves channel workflows, checks organization membership, and runs version update scripts.
 * SaveWorkflow validates and normalizes input, checks the caller's rights on the source and target
 * channels, then inserts or updates the workflow record and reads it back.
 * EnsureOrganizationMember resolves the organization behind the channel store and asks the
 * authentication provider about the user. HandleAction checks a component caller's access, then
 * runs the 0.0.9 and 0.0.10 scripts in that order. UpdateScriptRange runs, in version order, each
 * script above the installed version and at or below the target, and stops at the first failure.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Nexus.Interfaces;
using TalteRex.App.Nexus.Models;
using TalteRex.App.Nexus.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Nexus
{
    public partial class NexusApp : TalteRexAppBase, INexusApp
    {
        /// <summary>
        /// Lowercase string keys naming channel event kinds.
        /// </summary>
        static class ChannelEventTypes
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

        /// <summary>
        /// Creates a workflow when no Id is given, or updates the one with that Id. For an update
        /// the channel comes from the stored record, not from args.ChannelId, so a workflow stays
        /// on its channel.
        /// </summary>
        public async Task<APIResult> SaveWorkflow(ActionCallerContext context, object obj)
        {
            WorkflowInputModel args = Input<WorkflowInputModel>(obj);
            Guid userId = await GetCurrentUserId();
            NexusRecord existing = args.Id is Guid id && id != Guid.Empty
                ? await _store.GetById("OBROVIK_APP_NEXUS_WORKFLOWS", id) ?? throw Fail(Errors.WORKFLOW_NOT_FOUND)
                : null;
            NexusRecord channel = await RequireWebhookManager(existing?.GetGuid("Channel") ?? args.ChannelId, userId);
            RequireNotArchived(channel);
            string name = (args.Name ?? "").Trim();
            string trigger = (args.Trigger ?? "").Trim().ToLowerInvariant();
            string text = (args.Text ?? "").Trim();
            if (name.Length == 0 || name.Length > AskPerTerm || !WorkflowTriggers.Contains(trigger)) throw Fail(Errors.INVALID_WORKFLOW);
            // Keywords are trimmed, lowercased, kept only at 2 to 50 characters, deduplicated and
            // capped at 20. For example [" Help ", "help", "a"] gives ["help"]. Day is clamped, so
            // 9 becomes 6, and any SendAs other than "dm" becomes "channel".
            var config = new WorkflowConfigDto
            {
                Keywords = (args.Keywords ?? new List<string>()).Select(k => k.Trim().ToLowerInvariant()).Where(k => k.Length >= 2 && k.Length <= 50).Distinct().Take(20).ToList(),
                Emoji = (args.Emoji ?? "").Trim(),
                Frequency = (args.Frequency ?? "daily").Trim().ToLowerInvariant(),
                Day = Math.Clamp(args.Day ?? 1, 0, 6),
                Time = NormalizeClock(args.Time) ?? "09:00",
                TimeZone = string.IsNullOrWhiteSpace(args.TimeZone) ? "UTC" : args.TimeZone.Trim(),
                SendAs = args.SendAs == "dm" ? "dm" : "channel",
                TargetChannelId = args.TargetChannelId,
            };
            // The trigger is already in WorkflowTriggers here, so the default arm lets any other
            // listed trigger pass with no config check.
            bool configValid = trigger switch
            {
                "keyword" => config.Keywords.Count > 0,
                "reaction" => config.Emoji.Length > 0 && config.Emoji.Length <= AskMaxSources,
                "schedule" => new[] { "daily", "weekdays", "weekly" }.Contains(config.Frequency) && FindZone(config.TimeZone) != null,
                _ => true,
            };
            if (!configValid) throw Fail(Errors.INVALID_WORKFLOW);
            // A reaction workflow needs a different, non-archived, non-direct target channel that
            // the caller belongs to, and it has no text check. Every other trigger needs text of 1
            // to 200000 characters.
            if (trigger == "reaction")
            {
                NexusRecord target = await GetChannelOrThrow(config.TargetChannelId ?? Guid.Empty);
                RequireNotArchived(target);
                if (IsDirect(target) || target.Id == channel.Id) throw Fail(Errors.INVALID_WORKFLOW);
                await RequireMembership(target.Id, userId);
            }
            else if (text.Length == 0 || text.Length > 200000)
                throw Fail(Errors.INVALID_WORKFLOW);
            // The limit of 10 workflows per channel applies only when creating, so editing a
            // channel that is already at the limit still works.
            if (existing == null &&
                await _store.Count("OBROVIK_APP_NEXUS_WORKFLOWS", new() { NexusStore.Where("Channel", channel.Id, AttributeCondition.Equal) }) >= 10)
                throw Fail(Errors.TOO_MANY_WORKFLOWS);
            var props = new Dictionary<string, object>
            {
                ["Name"] = name,
                ["Trigger"] = trigger,
                ["Config"] = JsonSerializer.Serialize(config),
                ["Text"] = text,
                ["IsEnabled"] = args.IsEnabled ?? existing?.GetBool("IsEnabled") ?? true,
            };
            // NextRunAt is recomputed from the current UTC time on every save of a schedule
            // workflow.
            if (trigger == "schedule") props["NextRunAt"] = NextScheduledRun(config, DateTime.UtcNow);
            Guid workflowId;
            // Channel and RunCount are written only on insert, so updates keep them. Only creation
            // is audited.
            if (existing == null)
            {
                props["Channel"] = channel.Id;
                props["RunCount"] = 0;
                workflowId = await _store.Insert("OBROVIK_APP_NEXUS_WORKFLOWS", props, userId);
                await Audit(userId, "workflow.created", channel, null, new Dictionary<string, string> { ["Name"] = name, ["Trigger"] = trigger });
            }
            else
            {
                workflowId = existing.Id;
                await _store.Update("OBROVIK_APP_NEXUS_WORKFLOWS", workflowId, props);
            }
            // The record is read back so the returned DTO shows the stored values.
            NexusRecord saved = await _store.GetById("OBROVIK_APP_NEXUS_WORKFLOWS", workflowId) ?? throw Fail(Errors.WORKFLOW_NOT_FOUND);
            return Success.WORKFLOW_SAVED.GetAPIResult(ToWorkflowDto(saved));
        }

        /// <summary>
        /// Throws NOT_A_MEMBER when no organization is found, or when the provider call fails or
        /// returns anything other than a boolean true.
        /// </summary>
        private async Task EnsureOrganizationMember(Guid userId)
        {
            Guid organizationId = await _store.OrganizationFor("OBROVIK_APP_NEXUS_CHANNELS") ?? throw Fail(Errors.NOT_A_MEMBER);
            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().IsOrganizationMember,
                Data = new IsOrganizationMemberModel { OrganizationId = organizationId, UserId = userId },
            }, null);
            if (!(result.Success && result.Data is bool isMember && isMember)) throw Fail(Errors.NOT_A_MEMBER);
        }

        /// <summary>
        /// A component caller whose code parses as a GUID must hold the setup-organizations access
        /// for this instance, or it gets a permission-denied result. The 0.0.10 script runs only if
        /// 0.0.9 succeeded, and the first failing result is returned.
        /// </summary>
        public async Task<APIResult> HandleAction(TalteRexComponentActionRequest request, ActionCallerContext caller)
        {
            Guid componentInstance = caller is { Type: CallerType.Component } && Guid.TryParse(caller.ComponentCode, out Guid parsed) ? parsed : Guid.Empty;
            if (componentInstance != Guid.Empty &&
                !await InstanceAccess.HasAsync(_componentContext, componentInstance, "OBROVIK_APP_NEXUS_SETUP_ORGANIZATIONS", "OBROVIK_APP_NEXUS"))
                return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            APIResult updated = await RunInstallUpdateScript(_componentContext, "0.0.9");
            return updated.Success
                ? await RunInstallUpdateScript(_componentContext, "0.0.10")
                : updated;
        }
    }

    internal static class UpdateScriptRange
    {
        /// <summary>
        /// A version string that fails TryParse leaves its bound null, so that side has no limit.
        /// Scripts are sorted as Version values, not as strings, so 0.0.9 runs before 0.0.10. With
        /// current 0.0.8, target 0.0.10 and scripts 0.0.8, 0.0.9, 0.0.10 and 0.0.11, only 0.0.9 and
        /// 0.0.10 run.
        /// </summary>
        public static async Task<APIResult> RunAsync(
            string currentVersion,
            string targetVersion,
            IEnumerable<string> scriptVersions,
            Func<string, Task<APIResult>> run)
        {
            Version.TryParse(currentVersion, out Version current);
            Version.TryParse(targetVersion, out Version target);
            foreach (string version in scriptVersions.OrderBy(v => Version.Parse(v)))
            {
                Version script = Version.Parse(version);
                if (current != null && script <= current) continue;
                if (target != null && script > target) continue;
                APIResult result = await run(version);
                // The first failure stops the loop, and scripts that already ran stay applied. An
                // empty list returns VERSION_UPDATED.
                if (!result.Success) return result;
            }
            return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
        }
    }
}
