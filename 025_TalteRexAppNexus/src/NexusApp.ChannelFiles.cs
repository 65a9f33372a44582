/*
 * Serves a channel's file and link messages and sends push notifications about new messages.
 * GetChannelFiles checks that the caller can read the channel, then fetches two sets of messages
 * bounded by the plan's history cutoff: those that reference media and those whose body holds a
 * link. It merges the two sets and maps them to DTOs. NotifyMembers narrows push subscriptions to
 * eligible recipients, then sends one payload per subscription on a background task. Subscriptions
 * that the send reports as gone are added to a static set shared across requests.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.App.Nexus.Constants;
using TalteRex.App.Nexus.Interfaces;
using TalteRex.App.Nexus.Models;
using TalteRex.App.Nexus.Services;

namespace TalteRex.App.Nexus;

public partial class NexusApp(
    ITalteRexContext context,
    IComponentContext componentContext,
    IHttpContextAccessor? httpContextAccessor = null,
    ILogger<NexusApp>? logger = null,
    IHWSEntitlements? entitlements = null
) : TalteRexAppBase, INexusApp
{
    #region API actions

    [Action(
        "GetChannelFiles",
        "Newest-first file messages of a channel, up to the plan's retention window.",
        new string[] { "nexus", "files" },
        Source.Server
    )]
    [ActionParameter("ChannelId", "The chat channel's ID", typeof(Guid), required: true)]
    public async Task<APIResult> GetChannelFiles(object? obj)
    {
        var input = Input<ChannelIdModel>(obj);
        Guid senderId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        // Access is checked before the plan lookup or any record query, so a caller without read
        // rights gets no data.
        await RequireReadAccess(channel, senderId);
        NexusPlanLimits plan = await GetPlan();

        // A null cutoff means the plan has no history limit, and the queries then get unlimited =
        // true. The cutoff value passed is DateTime.MinValue, so the parameter object has the same
        // shape either way.
        DateTime? cutoff = HistoryCutoff(plan);
        // Both queries use the same filter object and differ only in the field and pattern they
        // match.
        var attachments = await GetRecords(
            "Attachments",
            "%MediaId%",
            new { channelId = channel.Id, unlimited = cutoff == null, cutoff = cutoff ?? DateTime.MinValue }
        );
        var bodies = await GetRecords(
            "Body",
            "%http%",
            new { channelId = channel.Id, unlimited = cutoff == null, cutoff = cutoff ?? DateTime.MinValue }
        );

        // A message may both reference media and contain a URL — keep one copy
        var messages = attachments
            .Concat(bodies)
            .GroupBy(m => m.Id)
            .Select(g => g.First())
            .OrderByDescending(m => m.GetDate("CreatedOn"))
            .ToList();
        List<MessageDto> result = await ToMessageDtos(messages);

        return Success.CHANNEL_FILES_LOADED.GetAPIResult(result);
    }

    #endregion

    #region Notifications

    private string? _publicKey;

    /// <summary>
    /// Push subscriptions the push service reported gone, shared across requests.
    /// </summary>
    private static readonly HashSet<Guid> ExpiredSubscriptions = new();

    /// <summary>
    /// Notifies the channel's members of a new message through the browser's push
    /// service. Sending runs in the background.
    /// </summary>
    private async Task NotifyMembers(MessageDto message)
    {
        // Without a VAPID secret the method returns before reading any records or creating a
        // signer.
        if (string.IsNullOrEmpty(await GetVapidSecret())) return;

        ECDsa? signer = await GetPushSigner();
        List<NexusRecord> targets = GetSubscriptions();
        Guid senderId = await GetCurrentUserId();
        HashSet<Guid> subscribed = (await GetChannelMemberIds(message.ChannelId)).ToHashSet();

        string author = await GetMessageAuthor(message);
        string where = await GetMessageLocation(message);
        NexusRecord channel = await GetChannelOrThrow(message.ChannelId);

        // The field is copied into a local before the background task starts, so the task uses the
        // value read here.
        string? publicKey = _publicKey;
        string text = PushText(message);

        var statuses = (await GetChannelStatuses(channel.Id))
            .Where(s => s.GetGuid("User") is Guid id)
            .ToDictionary(s => s.GetGuid("User")!.Value, s => Status.Of(s.All));

        // Members in do-not-disturb get no push
        var recipients = targets
            .Where(m => m.GetGuid("User") is Guid user
                && user != senderId
                && subscribed.Contains(user))
            .Select(s => s.GetGuid("User")!.Value)
            .Distinct()
            .Where(id => !statuses.TryGetValue(id, out var status) || !status.DndActive)
            .ToList();

        // What a recipient's keywords matched on, so their notification can say so
        Dictionary<Guid, string> keywordHits = await GetKeywordHits(message, recipients);

        // Recipients holds each user once, but this keeps every subscription of those users, so
        // each of a user's subscriptions gets its own push. Users with no status record count as
        // not in do-not-disturb.
        targets = targets
            .Where(s => s.GetGuid("User") is Guid user && recipients.Contains(user))
            .ToList();
        // Filled only by the background task, with one ID for each subscription where SendPush
        // returned true.
        List<Guid> gone = new();

        // Builds each user's JSON separately, so a keyword hit shows only in that user's title.
        // For example, a match on "deploy" gives the title author + location + " · “deploy”".
        string Payload(Guid userId)
        {
            // A trimmed copy of the text never pretends to be the whole message
            string body = text.Length > 200 ? text[..199] + "…" : text;

            string title = author + where;
            if (keywordHits.TryGetValue(userId, out var match))
                title += $" · “{match}”";
            // The link opens the thread parent when there is one, else the message itself. The tag
            // groups notifications by thread, or by channel for top-level messages.
            return JsonSerializer.Serialize(new
            {
                title,
                body,
                url = $"/app/nexus/{channel.Id}?message={message.ParentId ?? message.Id}",
                tag = (message.ParentId ?? message.ChannelId).ToString(),
            });
        }

        // The task is not awaited, so NotifyMembers returns before any push is sent, and the
        // caller never sees the task's exceptions.
        _ = Task.Run(async () =>
        {
            // The signer is disposed inside the task, after the last send, because it is used
            // after the method has returned.
            using (signer)
            {
                foreach (NexusRecord subscription in targets)
                {
                    if (await SendPush(subscription, Payload(subscription.GetGuid("User") ?? Guid.Empty), publicKey!, signer!))
                        gone.Add(subscription.Id);
                }
            }

            // The set is static and shared by all instances, so additions are made under a lock,
            // all in one batch after every send has finished.
            lock (ExpiredSubscriptions)
                foreach (Guid id in gone)
                    ExpiredSubscriptions.Add(id);
        });
    }

    #endregion
}
