/*
 * Builds on-demand AI summaries of a channel or of a single thread, and lists a channel's
 * webhooks. SummarizeConversation reads the input and answers availability probes early. Otherwise
 * it checks the rate limit and read access, then builds one store filter. That filter selects
 * either a thread's root and replies or the top-level channel messages after a cutoff. The records
 * become MessageDtos, and GenerateSummary runs only when at least two remain and, if asked, one is
 * recent. GetWebhooks gets the channel back from the webhook-manager check and maps every webhook
 * record stored for it.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Nexus.Interfaces;
using TalteRex.App.Nexus.Models;
using TalteRex.App.Nexus.Services;

namespace TalteRex.App.Nexus;

public partial class NexusApp : TalteRexAppBase, INexusApp
{
    #region Conversation summary (AI, on demand)

    public async Task<APIResult> SummarizeConversation(object obj)
    {
        SummarizeConversationModel model = Input<SummarizeConversationModel>(obj);
        bool llmInstalled = LlmInstalled();
        // An availability probe, or a server without the LLM, returns only Available before any
        // user lookup, rate limiting or access check, so it spends no quota.
        if (model.CheckOnly || !llmInstalled)
        {
            return Success.SUMMARY_READY.GetAPIResult(new ConversationSummaryDto
            {
                Available = llmInstalled
            });
        }

        Guid userId = await GetCurrentUserId();
        RequireRateLimit(userId);
        NexusRecord channel = await GetChannelOrThrow(model.ChannelId);
        await RequireReadAccess(channel, userId);

        // This is the shared base filter for live messages of this channel with a null Event, and
        // both branches append to it.
        List<DatabaseQuerySearchItem> filter =
        [
            NexusStore.Where("Channel", channel.Id),
            NexusStore.Where("IsDeleted", false),
            NexusStore.Where("Event", null)
        ];

        List<NexusRecord> messages;
        // A null or Guid.Empty ParentId takes the channel branch instead.
        if (model.ParentId is Guid threadParent && threadParent != Guid.Empty)
        {
            // Summarize one thread: its root plus every reply, oldest to newest.
            NexusRecord? parent = await _store.GetById("OBROVIK_APP_NEXUS_MESSAGES", threadParent);
            if (parent is null) throw Fail(Errors.MESSAGE_NOT_FOUND);
            // A parent from another channel, or a deleted one, gets the same not-found error as a
            // missing id.
            if (parent.GetGuid("Channel") != channel.Id || parent.GetBool("IsDeleted"))
                throw Fail(Errors.MESSAGE_NOT_FOUND);

            filter.Add(NexusStore.Where("ParentId", threadParent));
            await AddHistoryCutoff(filter);

            List<NexusRecord> thread = [parent];
            // The root is added by hand because the filter matches replies only, so a thread
            // yields up to SummaryMaxMessages plus one records.
            thread.AddRange(await _store.Find("OBROVIK_APP_NEXUS_MESSAGES", filter, "CreatedOn", null, SummaryMaxMessages));
            messages = thread;
        }
        else
        {
            DateTime cutoff;
            // An explicit Since wins over Range, and a null or unrecognised Range means unread.
            if (model.Since is DateTime since) cutoff = since.ToUniversalTime();
            else switch ((model.Range ?? "unread").ToLowerInvariant())
            {
                case "today":
                    cutoff = DateTime.UtcNow.AddHours(-24);
                    break;
                case "week":
                    cutoff = DateTime.UtcNow.AddDays(-7);
                    break;
                default:
                    NexusRecord? membership = await GetMembership(channel.Id, userId);
                    // With no membership or no LastReadAt, unread falls back to the last seven
                    // days.
                    cutoff = membership?.GetDate("LastReadAt") ?? DateTime.UtcNow.AddDays(-7);
                    break;
            }

            filter.Add(NexusStore.Where("ParentId", null));
            filter.Add(NexusStore.Where("CreatedOn", cutoff, AttributeCondition.GreaterThan));
            await AddHistoryCutoff(filter);

            // Sorting on the second argument and then reversing keeps up to SummaryMaxMessages
            // records oldest first, so First and Last below give the span.
            messages = (await _store.Find("OBROVIK_APP_NEXUS_MESSAGES", filter, null, "CreatedOn", SummaryMaxMessages))
                .AsEnumerable().Reverse().ToList();
        }

        List<MessageDto> dtos = await ToMessageDtos(messages);
        // With RecentOnly, nothing is summarized unless some message is under 24 hours old.
        bool nothingRecent = model.RecentOnly && !dtos.Any(m => m.CreatedOn > DateTime.UtcNow.AddHours(-24));

        // For example, a thread root with no replies gives one DTO, so this returns MessageCount 1
        // with a null Summary.
        if (dtos.Count < 2 | nothingRecent)
            return Success.SUMMARY_READY.GetAPIResult(new ConversationSummaryDto
            {
                Available = true,
                MessageCount = dtos.Count,
                Summary = null
            });

        string summary = await GenerateSummary(channel, dtos, model.ParentId.GetValueOrDefault() != Guid.Empty ? "a thread" : "recent messages", model.Language);
        return Success.SUMMARY_READY.GetAPIResult(new ConversationSummaryDto
        {
            Available = true,
            Summary = summary,
            MessageCount = dtos.Count,
            From = dtos.First().CreatedOn,
            To = dtos.Last().CreatedOn
        });
    }

    #endregion

    // ============================== Webhooks ==============================

    public async Task<APIResult> GetWebhooks(object obj)
    {
        ChannelIdModel model = Input<ChannelIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await RequireWebhookManager(model.ChannelId, userId);
        List<NexusRecord> hooks = await _store.Find("OBROVIK_APP_NEXUS_WEBHOOKS",
            [NexusStore.Where("Channel", channel.Id)]);
        // Every webhook stored for the channel is returned, with no paging.
        return Success.WEBHOOKS_LOADED.GetAPIResult(hooks.Select(r => ToWebhookDto(r)).ToList());
    }
}
