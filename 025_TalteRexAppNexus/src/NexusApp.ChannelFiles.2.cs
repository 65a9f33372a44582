using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Nexus.Constants;
using TalteRex.App.Nexus.Models;
using TalteRex.App.Nexus.Services;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.Nexus;

public partial class NexusApp : TalteRexAppBase, Interfaces.INexusApp
{
    public async Task<APIResult> LoadFilesById(object obj)
    {
        ChannelIdModel data = Input<ChannelIdModel>(obj);
        Guid senderId = await GetCurrentUserId();

        NexusRecord channel = await GetChannelOrThrow(data.ChannelId);
        await RequireReadAccess(channel, senderId);

        NexusPlanLimits limits = await GetPlan();
        DateTime? cutoff = HistoryCutoff(limits);

        List<NexusRecord> attached =
            await TypedManageSearchAsync("Attachments", "%MediaId%", new
            {
                MessageChannel = channel.Id,
                CreatedFrom = cutoff,
            });
        List<NexusRecord> inline =
            await TypedManageSearchAsync("Body", "%http%", new
            {
                MessageChannel = channel.Id,
                CreatedFrom = cutoff,
            });

        List<NexusRecord> messages =
            attached.Concat(inline).GroupBy(m => m.Id)
                .Select(g => g.First()).OrderByDescending(m => m.GetDate("CreatedOn")).ToList();

        return Success.CHANNEL_FILES_LOADED.GetAPIResult(await ToMessageDtos(messages));
    }

    /// <summary>
    /// Ships a push notification for <paramref name="message"/> to every push subscription held by
    /// its recipients: the users in <paramref name="recipients"/> plus the channel members (other than
    /// the sender) who follow the channel and are not in do-not-disturb. Subscriptions the push
    /// service reports as gone are added to <see cref="ExpiredSubscriptions"/>. The pushes run in the
    /// background, and <paramref name="signer"/> is disposed once they are done.
    /// </summary>
    private void DeliverDirectMessagePushes(
        NexusRecord channel, MessageDto message, Guid senderId, string author, string where, string text,
        List<NexusRecord> members, HashSet<Guid> subscribed, Dictionary<Guid, UserStatusDto> statuses,
        Dictionary<Guid, string> keywordHits, List<Guid> recipients, List<NexusRecord> subscriptions,
        string publicKey, ECDsa signer)
    {
        List<Guid> followers = members
            .Where(m => m.GetGuid("User") is Guid u && u != senderId && subscribed.Contains(u))
            .Select(m => m.GetGuid("User")!.Value)
            .ToList();
        recipients.AddRange(followers
            .Where(id => !statuses.TryGetValue(id, out var status) || !status.DndActive)
            .Except(recipients)
            .ToList());

        // The title names the author (and where the message was posted), extended by the keyword
        // that alerted the recipient; the link opens the thread parent when there is one.
        string PushPayload(Guid userId)
        {
            string title = keywordHits.TryGetValue(userId, out string? hit)
                ? $"{author}{where} · “{hit}”"
                : author + where;
            string body = text.Length > 200 ? text[..199] + "…" : text;
            string url = $"/app/nexus/{channel.Id}?message={message.ParentId ?? message.Id}";
            return JsonSerializer.Serialize(new
            {
                title, message = body, url, tag = (message.ParentId ?? message.ChannelId).ToString()
            });
        }

        List<NexusRecord> targets =
            [.. subscriptions.Where(s => s.GetGuid("User") is Guid u && recipients.Contains(u))];
        var gone = new List<Guid>();

        _ = Task.Run(async () =>
        {
            using (signer)
            {
                foreach (NexusRecord target in targets)
                {
                    if (await SendPush(target, PushPayload(target.GetGuid("User") ?? Guid.Empty), publicKey, signer))
                        gone.Add(target.Id);
                }
            }

            lock (ExpiredSubscriptions)
            {
                foreach (Guid id in gone)
                    ExpiredSubscriptions.Add(id);
            }
        });
    }
}
