/*
 * Canvases: a channel's shared documents of blocks, made empty or from a template (built in or the
 * workspace's own), saved whole with a conflict check on the editor's version stamp, with block
 * comments and reactions, and versions kept as the plan's canvas history allows.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Nexus.Constants;
using TalteRex.App.Nexus.Models;
using TalteRex.App.Nexus.Services;

namespace TalteRex.App.Nexus;

public partial class NexusApp
{
    /// <summary>
    /// Collection names used by every store call below.
    /// </summary>
    private const string Canvases = NexusAppCollections.Canvases;
    private const string CanvasComments = NexusAppCollections.CanvasComments;
    private const string CanvasVersions = NexusAppCollections.CanvasVersions;
    private const string CanvasTemplates = NexusAppCollections.CanvasTemplates;

    #region Reading

    /// <summary>
    /// Read access to the channel is enough to list its canvases. Each summary is built from the
    /// stored fields only, without parsing Blocks, and rows come back ordered on EditedAt.
    /// </summary>
    public Task<APIResult> GetChannelCanvases(object obj) => Execute(async () =>
    {
        ChannelIdModel input = Input<ChannelIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        await RequireReadAccess(channel, userId);
        List<NexusRecord> rows = await _store.Find(Canvases, [NexusStore.Where("Channel", channel.Id)], null, "EditedAt", Unpaged);
        return Success.CANVAS_LOADED.GetAPIResult(rows.Select(r => new CanvasSummaryDto
        {
            Id = r.Id,
            ChannelId = channel.Id,
            Title = r.GetString("Title") ?? "",
            EditedAt = r.GetDate("EditedAt"),
            EditedBy = r.GetGuid("EditedBy"),
            CreatedBy = r.GetGuid("CreatedBy"),
        }).ToList());
    });

    public Task<APIResult> GetCanvas(object obj) => Execute(async () =>
    {
        CanvasIdModel input = Input<CanvasIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord canvas, NexusRecord channel) = await ReadableCanvas(input.CanvasId, userId);
        return Success.CANVAS_LOADED.GetAPIResult(await ToCanvasDto(canvas, channel, userId));
    });

    /// <summary>
    /// A canvas is reachable exactly when its channel is readable, so read rights come entirely
    /// from the canvas's Channel field. A row without that field passes Guid.Empty to
    /// GetChannelOrThrow.
    /// </summary>
    private async Task<(NexusRecord Canvas, NexusRecord Channel)> ReadableCanvas(Guid canvasId, Guid userId)
    {
        NexusRecord canvas = await _store.GetById(Canvases, canvasId) ?? throw Fail(Errors.CANVAS_NOT_FOUND);
        NexusRecord channel = await GetChannelOrThrow(canvas.GetGuid("Channel") ?? Guid.Empty);
        await RequireReadAccess(channel, userId);
        return (canvas, channel);
    }

    /// <summary>A canvas its channel's members may change (not in an archived channel).</summary>
    private async Task<(NexusRecord Canvas, NexusRecord Channel)> EditableCanvas(Guid canvasId, Guid userId)
    {
        (NexusRecord canvas, NexusRecord channel) = await ReadableCanvas(canvasId, userId);
        // Editing adds two rules on top of read access: the channel must not be archived, and the
        // caller must be a member.
        RequireNotArchived(channel);
        await RequireMembership(channel.Id, userId);
        return (canvas, channel);
    }

    private async Task<CanvasDto> ToCanvasDto(NexusRecord canvas, NexusRecord channel, Guid userId)
    {
        // CanEdit repeats EditableCanvas's rules (member and not archived), and CanDelete repeats
        // DeleteCanvas's creator-or-owner test. The flags let the client anticipate refusals, but
        // they are not what SaveCanvas and DeleteCanvas check.
        bool member = await GetMembership(channel.Id, userId) is not null;
        return new CanvasDto
        {
            Id = canvas.Id,
            ChannelId = channel.Id,
            Title = canvas.GetString("Title") ?? "",
            EditedAt = canvas.GetDate("EditedAt"),
            EditedBy = canvas.GetGuid("EditedBy"),
            CreatedBy = canvas.GetGuid("CreatedBy"),
            HeaderUrl = canvas.GetString("HeaderUrl"),
            Blocks = Parse<List<CanvasBlockDto>>(canvas.GetString("Blocks")) ?? new(),
            CanEdit = member && !channel.GetBool("IsArchived"),
            CanDelete = canvas.GetGuid("CreatedBy") == userId || await IsChannelOwner(channel, userId),
        };
    }

    #endregion

    #region Templates

    /// <summary>
    /// Built-in templates appear only when the plan allows CanvasTemplates, and the workspace's
    /// stored templates are appended only when it allows CustomCanvasTemplates. Each flag works
    /// alone, so a plan can show either set, both or neither. Built-ins carry their name and
    /// description keys in Name and Description and get fresh blocks from NewBlocks on every call.
    /// Custom templates carry stored text and their Guid as the Id string.
    /// </summary>
    public Task<APIResult> GetCanvasTemplates(object obj) => Execute(async () =>
    {
        Guid userId = await GetCurrentUserId();
        NexusPlanLimits plan = await GetPlan();
        List<CanvasTemplateDto> templates = !plan.CanvasTemplates ? new() : NexusCanvasTemplates.All.Select(t => new CanvasTemplateDto
        {
            Id = t.Id,
            Name = t.NameKey,
            Description = t.DescriptionKey,
            Icon = t.Icon,
            Category = t.Category,
            Title = t.Title,
            Blocks = t.NewBlocks(),
        }).ToList();
        if (plan.CustomCanvasTemplates)
        {
            // The admin check runs once for the whole list; CanDelete then matches
            // DeleteCanvasTemplate's author-or-admin rule.
            bool admin = await IsWorkspaceAdmin(userId);
            templates.AddRange((await _store.Find(CanvasTemplates, null, "Name", null, Unpaged)).Select(r => new CanvasTemplateDto
            {
                Id = r.Id.ToString(),
                Name = r.GetString("Name") ?? "",
                Description = r.GetString("Description") ?? "",
                Icon = r.GetString("Icon") ?? "",
                Category = "custom",
                Title = r.GetString("Title") ?? "",
                Blocks = Parse<List<CanvasBlockDto>>(r.GetString("Blocks")) ?? new(),
                IsCustom = true,
                CreatedBy = r.GetGuid("CreatedBy"),
                CanDelete = admin || r.GetGuid("CreatedBy") == userId,
            }));
        }
        return Success.CANVAS_LOADED.GetAPIResult(templates);
    });

    public Task<APIResult> SaveCanvasTemplate(object obj) => Execute(async () =>
    {
        SaveCanvasTemplateModel input = Input<SaveCanvasTemplateModel>(obj);
        Guid userId = await GetCurrentUserId();
        // The feature check runs before the canvas is read. After it, only read access to the
        // source canvas is required, not membership.
        RequireFeature((await GetPlan()).CustomCanvasTemplates);
        (NexusRecord canvas, _) = await ReadableCanvas(input.CanvasId, userId);
        string name = (input.Name ?? "").Trim();
        string description = (input.Description ?? "").Trim();
        // Name must be 1 to MaxCanvasTemplateNameLength characters after trimming. Description may
        // be empty but not longer than its own limit.
        if (name.Length == 0 || name.Length > NexusAppConstants.MaxCanvasTemplateNameLength || description.Length > NexusAppConstants.MaxCanvasTemplateDescriptionLength)
            throw Fail(Errors.INVALID_CANVAS_TEMPLATE);
        // The count has no filter, so MaxWorkspaceCanvasTemplates caps templates across the whole
        // workspace, not per user.
        if (await _store.Count(CanvasTemplates, null) >= NexusAppConstants.MaxWorkspaceCanvasTemplates) throw Fail(Errors.TOO_MANY_CANVAS_TEMPLATES);
        // The template copies the canvas's current Title and Blocks text as stored, with "[]" when
        // the canvas has no blocks, and a fixed icon.
        Guid id = await _store.Insert(CanvasTemplates, new()
        {
            ["Name"] = name,
            ["Description"] = description,
            ["Icon"] = "heroicons-outline:document-text",
            ["Title"] = canvas.GetString("Title"),
            ["Blocks"] = canvas.GetString("Blocks") ?? "[]",
        }, userId);
        return Success.CANVAS_TEMPLATE_SAVED.GetAPIResult(new { Id = id, Name = name });
    });

    public Task<APIResult> DeleteCanvasTemplate(object obj) => Execute(async () =>
    {
        CanvasTemplateIdModel input = Input<CanvasTemplateIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord template = await _store.GetById(CanvasTemplates, input.TemplateId) ?? throw Fail(Errors.CANVAS_TEMPLATE_NOT_FOUND);
        // Only the template's creator or a workspace admin may delete it.
        if (template.GetGuid("CreatedBy") != userId && !await IsWorkspaceAdmin(userId)) throw Fail(Errors.NOT_TEMPLATE_AUTHOR);
        await _store.Delete(CanvasTemplates, template.Id);
        return Success.CANVAS_TEMPLATE_DELETED.GetAPIResult(new { template.Id });
    });

    #endregion

    #region Creating, saving, deleting

    public Task<APIResult> CreateCanvas(object obj) => Execute(async () =>
    {
        CreateCanvasModel input = Input<CreateCanvasModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        RequireNotArchived(channel);
        await RequireMembership(channel.Id, userId);
        NexusPlanLimits plan = await GetPlan();
        // The effective cap is the smaller of the plan's and the app's limit. For example, a plan
        // limit of 5 against an app limit of 20 gives 5, and a channel already holding 5 canvases
        // is refused with TOO_MANY_CANVASES. A cap of 0 means the plan has no canvases at all, so
        // the feature check refuses the request.
        int limit = Math.Min(plan.MaxCanvasesPerChannel, NexusAppConstants.MaxCanvasesPerChannel);
        RequireFeature(limit > 0);
        if (await _store.Count(Canvases, [NexusStore.Where("Channel", channel.Id)]) >= limit) throw Fail(Errors.TOO_MANY_CANVASES);

        string title = (input.Title ?? "").Trim();
        List<CanvasBlockDto> blocks = new();
        // Built-in ids are tried first. Any other id needs the custom-template feature before it
        // is even looked up, and it must then parse as a Guid and exist; an unparsable id also
        // ends in CANVAS_TEMPLATE_NOT_FOUND.
        if (!string.IsNullOrWhiteSpace(input.TemplateId))
        {
            if (NexusCanvasTemplates.Find(input.TemplateId) is NexusCanvasTemplate builtIn)
            {
                RequireFeature(plan.CanvasTemplates);
                blocks = builtIn.NewBlocks();
                if (title.Length == 0) title = builtIn.Title;
            }
            else
            {
                RequireFeature(plan.CustomCanvasTemplates);
                NexusRecord custom = (Guid.TryParse(input.TemplateId, out Guid templateId) ? await _store.GetById(CanvasTemplates, templateId) : null)
                    ?? throw Fail(Errors.CANVAS_TEMPLATE_NOT_FOUND);
                // Custom blocks are copied with fresh "N"-format Guid ids, and check blocks are
                // reset to unchecked. Only Type, Text and Checked carry over from the stored
                // blocks.
                blocks = (Parse<List<CanvasBlockDto>>(custom.GetString("Blocks")) ?? new()).Select(b => new CanvasBlockDto
                {
                    Id = Guid.NewGuid().ToString("N"), Type = b.Type, Text = b.Text, Checked = b.Type == "check" ? false : null,
                }).ToList();
                if (title.Length == 0) title = custom.GetString("Title") ?? "";
            }
        }
        // Title order is: the caller's trimmed title, then the template's title, then "Untitled".
        // The length limit is applied after the fallback, so a long template title can also fail
        // with INVALID_CANVAS.
        if (title.Length == 0) title = "Untitled";
        if (title.Length > NexusAppConstants.MaxCanvasTitleLength) throw Fail(Errors.INVALID_CANVAS);

        // EditedAt is set at creation so the first SaveCanvas has a stamp to compare. No
        // LastVersionAt is written, so the first save on a plan with history always keeps a
        // version.
        Guid id = await _store.Insert(Canvases, new()
        {
            ["Channel"] = channel.Id,
            ["Title"] = title,
            ["Blocks"] = Json(blocks),
            ["EditedAt"] = DateTime.UtcNow,
            ["EditedBy"] = userId,
        }, userId);
        // The canvas is read back so the DTO includes fields the store sets on insert, such as
        // CreatedBy, which ToCanvasDto uses for CanDelete.
        NexusRecord canvas = await _store.GetById(Canvases, id) ?? throw Fail(Errors.CANVAS_NOT_FOUND);
        CanvasDto dto = await ToCanvasDto(canvas, channel, userId);
        await PublishToChannel(channel.Id, NexusEvents.CanvasUpdated, dto);
        return Success.CANVAS_SAVED.GetAPIResult(dto);
    });

    /// <summary>
    /// Replaces the canvas; refused when someone saved since the editor's version stamp. The
    /// version before the save is kept when the plan keeps history and the last kept one is older
    /// than CanvasVersionInterval.
    /// </summary>
    public Task<APIResult> SaveCanvas(object obj) => Execute(async () =>
    {
        SaveCanvasModel input = Input<SaveCanvasModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord canvas, NexusRecord channel) = await EditableCanvas(input.CanvasId, userId);
        // The conflict check runs only when both the caller's BaseEditedAt and the stored EditedAt
        // exist, so a save without BaseEditedAt always overwrites. The caller's stamp is converted
        // to UTC and must be within 1 ms of the stored one. For example, a stored 10:00:00.0004
        // against a seen 10:00:00.000 differs by 0.4 ms and passes. A save by someone else at
        // 10:00:05 leaves a 5000 ms gap and gives CANVAS_CONFLICT.
        DateTime? stored = canvas.GetDate("EditedAt");
        if (input.BaseEditedAt is DateTime seen && stored is DateTime at && Math.Abs((seen.ToUniversalTime() - at).TotalMilliseconds) >= 1)
            throw Fail(Errors.CANVAS_CONFLICT);

        NexusPlanLimits plan = await GetPlan();
        // This is a partial update: EditedAt and EditedBy are always stamped, and a null Title,
        // HeaderUrl or Blocks leaves that field as stored.
        Dictionary<string, object?> changes = new() { ["EditedAt"] = DateTime.UtcNow, ["EditedBy"] = userId };
        if (input.Title is not null)
        {
            string title = input.Title.Trim();
            if (title.Length == 0 || title.Length > NexusAppConstants.MaxCanvasTitleLength) throw Fail(Errors.INVALID_CANVAS);
            changes["Title"] = title;
        }
        // A whitespace-only HeaderUrl clears the header by storing null; a null HeaderUrl leaves
        // it unchanged.
        if (input.HeaderUrl is not null) changes["HeaderUrl"] = input.HeaderUrl.Trim().Length == 0 ? null : input.HeaderUrl.Trim();
        if (input.Blocks is not null)
        {
            // Blocks are refused if there are more than MaxCanvasBlocks, if any id is blank, if
            // any text is too long, or if ids repeat. Repeats are found by comparing the distinct
            // count with the full count: ids a, b, a give 2 against 3.
            if (input.Blocks.Count > NexusAppConstants.MaxCanvasBlocks
                || input.Blocks.Any(b => string.IsNullOrWhiteSpace(b.Id) || (b.Text?.Length ?? 0) > NexusAppConstants.MaxCanvasBlockLength)
                || input.Blocks.Select(b => b.Id).Distinct().Count() != input.Blocks.Count)
                throw Fail(Errors.INVALID_CANVAS);
            string blocks = Json(input.Blocks);
            // The serialized JSON length, not the block count, is held to the smaller of the
            // plan's and the app's MaxCanvasLength.
            if (blocks.Length > Math.Min(plan.MaxCanvasLength, NexusAppConstants.MaxCanvasLength)) throw Fail(Errors.CANVAS_TOO_LONG);
            changes["Blocks"] = blocks;
        }

        // A version is kept when the plan has history and either no version was ever kept or
        // CanvasVersionInterval has passed since the last one. Saves inside the interval therefore
        // add no version. The snapshot holds the content from before this save, with its earlier
        // EditedAt and EditedBy, and the row is inserted as the current user.
        if (plan.CanvasHistoryDays > 0 && (canvas.GetDate("LastVersionAt") is not DateTime last || DateTime.UtcNow - last >= NexusAppConstants.CanvasVersionInterval))
        {
            await _store.Insert(CanvasVersions, new()
            {
                ["Canvas"] = canvas.Id,
                ["Title"] = canvas.GetString("Title"),
                ["HeaderUrl"] = canvas.GetString("HeaderUrl"),
                ["Blocks"] = canvas.GetString("Blocks"),
                ["EditedAt"] = stored,
                ["EditedBy"] = canvas.GetGuid("EditedBy"),
            }, userId);
            changes["LastVersionAt"] = DateTime.UtcNow;
            // Pruning runs after the insert, so the new version is counted against the limits.
            await PruneVersions(canvas.Id, plan);
        }
        await _store.Update(Canvases, canvas.Id, changes);
        // The reread falls back to the pre-save record if the canvas cannot be read back.
        CanvasDto dto = await ToCanvasDto(await _store.GetById(Canvases, canvas.Id) ?? canvas, channel, userId);
        await PublishToChannel(channel.Id, NexusEvents.CanvasUpdated, dto);
        return Success.CANVAS_SAVED.GetAPIResult(dto);
    });

    /// <summary>Drops versions older than the plan's history and beyond MaxCanvasVersions.</summary>
    private async Task PruneVersions(Guid canvasId, NexusPlanLimits plan)
    {
        // Versions are deleted by position and by age. Any row at index MaxCanvasVersions or later
        // in this Find order is removed, and so is any row whose CreatedOn is before the cutoff.
        List<NexusRecord> versions = await _store.Find(CanvasVersions, [NexusStore.Where("Canvas", canvasId)], null, "CreatedOn", Unpaged);
        // Unlimited history sets the cutoff to DateTime.MinValue, so only the count applies.
        // Otherwise, for example, 30 days gives now minus 30 days.
        DateTime oldest = plan.CanvasHistoryDays == NexusPlanLimits.Unlimited ? DateTime.MinValue : DateTime.UtcNow.AddDays(-plan.CanvasHistoryDays);
        // A version without CreatedOn is treated as created now, so only its position can remove
        // it.
        foreach (NexusRecord version in versions.Select((v, i) => (v, i))
                     .Where(x => x.i >= NexusAppConstants.MaxCanvasVersions || (x.v.GetDate("CreatedOn") ?? DateTime.UtcNow) < oldest).Select(x => x.v))
            await _store.Delete(CanvasVersions, version.Id);
    }

    public Task<APIResult> DeleteCanvas(object obj) => Execute(async () =>
    {
        CanvasIdModel input = Input<CanvasIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord canvas, NexusRecord channel) = await EditableCanvas(input.CanvasId, userId);
        // EditableCanvas runs first, so even the creator or the channel owner must be a member of
        // a channel that is not archived.
        if (canvas.GetGuid("CreatedBy") != userId && !await IsChannelOwner(channel, userId)) throw Fail(Errors.NOT_CHANNEL_OWNER);
        // Comments and versions pointing at the canvas are deleted before the canvas row itself.
        foreach (string collection in new[] { CanvasComments, CanvasVersions })
            foreach (NexusRecord row in await _store.Find(collection, [NexusStore.Where("Canvas", canvas.Id)]))
                await _store.Delete(collection, row.Id);
        await _store.Delete(Canvases, canvas.Id);
        await PublishToChannel(channel.Id, NexusEvents.CanvasDeleted, new { canvas.Id });
        return Success.CANVAS_DELETED.GetAPIResult(new { canvas.Id });
    });

    #endregion

    #region Feedback

    public Task<APIResult> GetCanvasFeedback(object obj) => Execute(async () =>
    {
        CanvasIdModel input = Input<CanvasIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord canvas, NexusRecord channel) = await ReadableCanvas(input.CanvasId, userId);
        return Success.CANVAS_FEEDBACK_LOADED.GetAPIResult(await ToFeedback(canvas, channel, userId));
    });

    private async Task<CanvasFeedbackDto> ToFeedback(NexusRecord canvas, NexusRecord channel, Guid userId)
    {
        // The owner check runs once; every comment's CanDelete uses it with the author test,
        // matching DeleteCanvasComment.
        bool owner = await IsChannelOwner(channel, userId);
        List<NexusRecord> comments = await _store.Find(CanvasComments, [NexusStore.Where("Canvas", canvas.Id)], "CreatedOn", null, Unpaged);
        return new CanvasFeedbackDto
        {
            CanvasId = canvas.Id,
            CanComment = !channel.GetBool("IsArchived") && await GetMembership(channel.Id, userId) is not null,
            Comments = comments.Select(c => new CanvasCommentDto
            {
                Id = c.Id,
                CanvasId = canvas.Id,
                BlockId = c.GetString("BlockId") ?? "",
                Body = c.GetString("Body") ?? "",
                AuthorId = c.GetGuid("CreatedBy"),
                CreatedOn = c.GetDate("CreatedOn"),
                CanDelete = owner || c.GetGuid("CreatedBy") == userId,
            }).ToList(),
            Reactions = Parse<Dictionary<string, Dictionary<string, List<Guid>>>>(canvas.GetString("Reactions")) ?? new(),
        };
    }

    public Task<APIResult> AddCanvasComment(object obj) => Execute(async () =>
    {
        AddCanvasCommentModel input = Input<AddCanvasCommentModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord canvas, NexusRecord channel) = await EditableCanvas(input.CanvasId, userId);
        string body = (input.Body ?? "").Trim();
        // The body must be 1 to MaxCanvasCommentLength characters after trimming. A missing
        // BlockId is stored as "".
        if (body.Length == 0 || body.Length > NexusAppConstants.MaxCanvasCommentLength) throw Fail(Errors.INVALID_CANVAS_COMMENT);
        // MaxCommentsPerCanvas counts every comment on the canvas, across all its blocks.
        if (await _store.Count(CanvasComments, [NexusStore.Where("Canvas", canvas.Id)]) >= NexusAppConstants.MaxCommentsPerCanvas) throw Fail(Errors.TOO_MANY_CANVAS_COMMENTS);
        await _store.Insert(CanvasComments, new() { ["Canvas"] = canvas.Id, ["BlockId"] = input.BlockId ?? "", ["Body"] = body }, userId);
        CanvasFeedbackDto feedback = await ToFeedback(canvas, channel, userId);
        // The event carries only the canvas id; the caller gets the full feedback in the result.
        await PublishToChannel(channel.Id, NexusEvents.CanvasActivity, new { CanvasId = canvas.Id });
        return Success.CANVAS_FEEDBACK_UPDATED.GetAPIResult(feedback);
    });

    public Task<APIResult> DeleteCanvasComment(object obj) => Execute(async () =>
    {
        CanvasCommentIdModel input = Input<CanvasCommentIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord comment = await _store.GetById(CanvasComments, input.CommentId) ?? throw Fail(Errors.CANVAS_COMMENT_NOT_FOUND);
        (NexusRecord canvas, NexusRecord channel) = await ReadableCanvas(comment.GetGuid("Canvas") ?? Guid.Empty, userId);
        // The comment's author or the channel owner may delete it.
        if (comment.GetGuid("CreatedBy") != userId && !await IsChannelOwner(channel, userId)) throw Fail(Errors.NOT_COMMENT_AUTHOR);
        await _store.Delete(CanvasComments, comment.Id);
        await PublishToChannel(channel.Id, NexusEvents.CanvasActivity, new { CanvasId = canvas.Id });
        return Success.CANVAS_FEEDBACK_UPDATED.GetAPIResult(await ToFeedback(canvas, channel, userId));
    });

    public Task<APIResult> ToggleCanvasReaction(object obj) => Execute(async () =>
    {
        ToggleCanvasReactionModel input = Input<ToggleCanvasReactionModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord canvas, NexusRecord channel) = await EditableCanvas(input.CanvasId, userId);
        string emoji = (input.Emoji ?? "").Trim();
        if (emoji.Length == 0 || emoji.Length > NexusAppConstants.MaxEmojiLength) throw Fail(Errors.INVALID_REACTION);
        // The whole Reactions JSON is read, changed and written back in full.
        var reactions = Parse<Dictionary<string, Dictionary<string, List<Guid>>>>(canvas.GetString("Reactions")) ?? new();
        Dictionary<string, List<Guid>> block = reactions.GetValueOrDefault(input.BlockId ?? "") ?? new();
        List<Guid> users = block.GetValueOrDefault(emoji) ?? new();
        // If the caller had already reacted with this emoji, the reaction is removed. Otherwise it
        // is added, but a new emoji on a block that already holds MaxCanvasReactionsPerBlock
        // different emoji is refused. Joining an emoji that already exists on the block is always
        // allowed.
        if (!users.Remove(userId))
        {
            if (!block.ContainsKey(emoji) && block.Count >= NexusAppConstants.MaxCanvasReactionsPerBlock) throw Fail(Errors.TOO_MANY_REACTIONS);
            users.Add(userId);
        }
        // Empty user lists and empty blocks are dropped, so the stored JSON never holds empty
        // entries.
        if (users.Count > 0) block[emoji] = users;
        else block.Remove(emoji);
        if (block.Count > 0) reactions[input.BlockId ?? ""] = block;
        else reactions.Remove(input.BlockId ?? "");
        await _store.Update(Canvases, canvas.Id, new() { ["Reactions"] = Json(reactions) });
        await PublishToChannel(channel.Id, NexusEvents.CanvasActivity, new { CanvasId = canvas.Id });
        return Success.CANVAS_FEEDBACK_UPDATED.GetAPIResult(await ToFeedback(await _store.GetById(Canvases, canvas.Id) ?? canvas, channel, userId));
    });

    #endregion

    #region Versions

    /// <summary>
    /// Version lists are built with withBlocks false, leaving Blocks null. Only single-version
    /// reads parse the content.
    /// </summary>
    private static CanvasVersionDto ToVersionDto(NexusRecord row, bool withBlocks) => new()
    {
        Id = row.Id,
        CanvasId = row.GetGuid("Canvas") ?? Guid.Empty,
        Title = row.GetString("Title") ?? "",
        EditedAt = row.GetDate("EditedAt"),
        EditedBy = row.GetGuid("EditedBy"),
        HeaderUrl = row.GetString("HeaderUrl"),
        Blocks = withBlocks ? Parse<List<CanvasBlockDto>>(row.GetString("Blocks")) ?? new() : null,
    };

    public Task<APIResult> GetCanvasVersions(object obj) => Execute(async () =>
    {
        CanvasIdModel input = Input<CanvasIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord canvas, _) = await ReadableCanvas(input.CanvasId, userId);
        NexusPlanLimits plan = await GetPlan();
        RequireFeature(plan.CanvasHistoryDays > 0);
        // The list is capped at MaxCanvasVersions, matching the number PruneVersions keeps, in the
        // same CreatedOn order.
        List<NexusRecord> rows = await _store.Find(CanvasVersions, [NexusStore.Where("Canvas", canvas.Id)], null, "CreatedOn", NexusAppConstants.MaxCanvasVersions);
        return Success.CANVAS_VERSIONS_LOADED.GetAPIResult(rows.Select(r => ToVersionDto(r, false)).ToList());
    });

    private async Task<(NexusRecord Version, Guid CanvasId)> ReadableVersion(Guid versionId, Guid userId)
    {
        // The plan check runs before any lookup. After that, access to a version follows read
        // access to its canvas, and a missing Canvas field passes Guid.Empty.
        RequireFeature((await GetPlan()).CanvasHistoryDays > 0);
        NexusRecord version = await _store.GetById(CanvasVersions, versionId) ?? throw Fail(Errors.CANVAS_VERSION_NOT_FOUND);
        Guid canvasId = version.GetGuid("Canvas") ?? Guid.Empty;
        await ReadableCanvas(canvasId, userId);
        return (version, canvasId);
    }

    public Task<APIResult> GetCanvasVersion(object obj) => Execute(async () =>
    {
        CanvasVersionIdModel input = Input<CanvasVersionIdModel>(obj);
        (NexusRecord version, _) = await ReadableVersion(input.VersionId, await GetCurrentUserId());
        return Success.CANVAS_VERSIONS_LOADED.GetAPIResult(ToVersionDto(version, true));
    });

    /// <summary>Saves the version's content over the canvas (the replaced content becomes a version).</summary>
    public Task<APIResult> RestoreCanvasVersion(object obj) => Execute(async () =>
    {
        CanvasVersionIdModel input = Input<CanvasVersionIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord version, Guid canvasId) = await ReadableVersion(input.VersionId, userId);
        (NexusRecord canvas, NexusRecord channel) = await EditableCanvas(canvasId, userId);
        NexusPlanLimits plan = await GetPlan();
        // Unlike SaveCanvas, the current content is always kept as a version here, regardless of
        // CanvasVersionInterval.
        await _store.Insert(CanvasVersions, new()
        {
            ["Canvas"] = canvas.Id, ["Title"] = canvas.GetString("Title"), ["HeaderUrl"] = canvas.GetString("HeaderUrl"),
            ["Blocks"] = canvas.GetString("Blocks"), ["EditedAt"] = canvas.GetDate("EditedAt"), ["EditedBy"] = canvas.GetGuid("EditedBy"),
        }, userId);
        // LastVersionAt is set to now, so a SaveCanvas within CanvasVersionInterval after a
        // restore keeps no further version.
        await _store.Update(Canvases, canvas.Id, new()
        {
            ["Title"] = version.GetString("Title"),
            ["HeaderUrl"] = version.GetString("HeaderUrl"),
            ["Blocks"] = version.GetString("Blocks"),
            ["EditedAt"] = DateTime.UtcNow,
            ["EditedBy"] = userId,
            ["LastVersionAt"] = DateTime.UtcNow,
        });
        await PruneVersions(canvas.Id, plan);
        CanvasDto dto = await ToCanvasDto(await _store.GetById(Canvases, canvas.Id) ?? canvas, channel, userId);
        await PublishToChannel(channel.Id, NexusEvents.CanvasUpdated, dto);
        return Success.CANVAS_RESTORED.GetAPIResult(dto);
    });

    #endregion
}
