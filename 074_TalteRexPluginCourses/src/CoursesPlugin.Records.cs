/*
 * Holds the shared database helpers and the public record actions for skills, tags, instructors,
 * lesson resources, reviews, enrollments and lesson progress. Every public action runs inside
 * Guarded, which turns a thrown exception into a GENERIC error with a per-action prefix. Each
 * action deserializes its request with ActionHelper, checks the required fields, and then calls
 * one helper: lookup by id, lookup by equal fields, filtered listing, insert, update or delete.
 * The helpers add the shared Collection prefix to the collection suffix they are given. When the
 * provider succeeds and a success code is supplied, that code wraps the result; otherwise the
 * provider's result passes through unchanged. Inserts need the signed-in user's id from the
 * authentication provider, and updates send only the fields the request supplies.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Courses.Models;

namespace TalteRex.Plugin.Courses;

/// <summary>
/// The plugin's record actions that had no method: skills, tag updates and deletes, instructors,
/// lesson resources, lesson deletes, reviews, enrollments and lesson progress, over the same
/// collections and in the same shape as the actions beside them.
/// </summary>
public partial class CoursesPlugin : TalteRexPluginBase
{
    // MARK: - Shared record actions

    private const string Collection = "OBROVIK_PLUGIN_COURSES_";

    /// <summary>
    /// Asks the authentication provider for the id of the current HTTP user, passing an empty
    /// ClaimsPrincipal when there is no context. A failed call, non-Guid data or any exception all
    /// yield Guid.Empty, which callers treat as no signed-in user.
    /// </summary>
    private async Task<Guid> GetCurrentUserId()
    {
        try
        {
            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel { User = _contextAccessor?.HttpContext?.User ?? new ClaimsPrincipal() },
            }, null);
            return result.Success && result.Data is Guid userId ? userId : Guid.Empty;
        }
        catch (Exception)
        {
            return Guid.Empty;
        }
    }

    /// <summary>
    /// Null page and page size become -1, and null group and order fields become "". For example,
    /// Paging(null, 20, null, "Name", null) gives Page -1, PageSize 20, GroupBy "" and OrderBy
    /// "Name", with OrderDescendingBy left null.
    /// </summary>
    private static SelectSettings Paging(int? page, int? pageSize, string? groupBy, string? orderBy, string? orderDescendingBy) => new()
    {
        Page = page ?? -1,
        PageSize = pageSize ?? -1,
        GroupBy = groupBy ?? "",
        OrderBy = orderBy ?? "",
        OrderDescendingBy = orderDescendingBy,
    };

    /// <summary>
    /// Only exceptions thrown while the action is awaited are caught; a failed APIResult returned
    /// by the action passes through untouched. A throw inside GetCourseSkillById, for example,
    /// yields "Failed to fetch skill: " followed by the exception message.
    /// </summary>
    private static async Task<APIResult> Guarded(string failure, Func<Task<APIResult>> action)
    {
        try
        {
            return await action();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"{failure}: {ex.Message}");
        }
    }

    /// <summary>
    /// An empty id is refused with DATA_NOT_VALID naming "Id", and no call is made. Otherwise the
    /// suffix is appended to the prefix, so "SKILLS" becomes the prefix followed by SKILLS, and the
    /// provider's result is returned as is.
    /// </summary>
    private async Task<APIResult> GetRecordByIdAction(string collection, Guid id)
    {
        if (id == Guid.Empty)
        {
            return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
        }
        return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecordById,
            Data = new GetRecordByIdModel { Collection = Collection + collection, Id = id },
        }, null);
    }

    /// <summary>
    /// Each (Name, Value) pair becomes an Equal condition, and all pairs are sent together as the
    /// query parameters.
    /// </summary>
    private async Task<APIResult> GetRecordsWhere(string collection, params (string Name, object Value)[] conditions)
    {
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = Collection + collection,
                Parameters = conditions.Select(c => new DatabaseQuerySearchItem { Name = c.Name, Condition = AttributeCondition.Equal, Value = c.Value }).ToList(),
            },
        }, null);
        // On success the provider's Data is rewrapped as DATA_LOADED; a failure is returned as the
        // provider gave it.
        return result.Success ? SuccessCodes.Get().CoursesPlugin().DATA_LOADED.GetAPIResult(result.Data) : result;
    }

    /// <summary>
    /// An empty id short-circuits to false without a lookup. A failed lookup, or one whose Data is
    /// not a dictionary, also counts as missing.
    /// </summary>
    private async Task<bool> RecordExists(string collection, Guid id) => id != Guid.Empty && (await GetRecordByIdAction(collection, id)).Data is Dictionary<string, object>;

    /// <summary>
    /// When no signed-in user can be resolved, the insert is refused with USER_NOT_FOUND before
    /// anything is written. Otherwise the user's id is sent with the record.
    /// </summary>
    private async Task<APIResult> InsertRecordAction(string collection, Dictionary<string, object?> data, SuccessCode? created)
    {
        Guid userId = await GetCurrentUserId();
        if (userId == Guid.Empty)
        {
            return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("");
        }
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel { Collection = Collection + collection, Data = data, UserId = userId },
        }, null);
        // With no success code the provider's result is returned; with one, that code wraps the
        // provider's Data.
        return result.Success && created != null ? created.GetAPIResult(result.Data) : result;
    }

    /// <summary>
    /// An empty id is refused before the call. An empty data dictionary is still sent to the
    /// provider.
    /// </summary>
    private async Task<APIResult> UpdateRecordAction(string collection, Guid id, Dictionary<string, object?> data, SuccessCode? updated)
    {
        if (id == Guid.Empty)
        {
            return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
        }
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel { Collection = Collection + collection, Id = id, Data = data },
        }, null);
        return result.Success && updated != null ? updated.GetAPIResult(result.Data) : result;
    }

    /// <summary>
    /// A null or empty id list is refused with DATA_NOT_VALID naming "Ids". A successful delete
    /// with a success code returns that code with no data.
    /// </summary>
    private async Task<APIResult> DeleteRecordsAction(string collection, List<Guid>? ids, SuccessCode? deleted)
    {
        if (ids == null || ids.Count == 0)
        {
            return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Ids");
        }
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
            Data = new DeleteRecordsByIdsModel { Collection = Collection + collection, Ids = ids },
        }, null);
        return result.Success && deleted != null ? deleted.GetAPIResult() : result;
    }

    // MARK: - Users

    /// <summary>The users the authentication provider knows, Id, Username, Fullname, Email and Photo each.</summary>
    public Task<APIResult> GetUsersList() => Guarded("Failed to fetch users", async () =>
    {
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Authentication().ListUsers,
            Data = new ListUsersModel(),
        }, null);
        if (!result.Success)
        {
            return result;
        }
        // The provider's data is re-serialized into a JsonElement so its shape can be read without
        // knowing its type. Anything other than an object with a "Users" array yields an empty
        // list, which still reports success.
        JsonElement users = JsonSerializer.SerializeToElement(result.Data);
        List<Dictionary<string, object?>> list = new();
        if (users.ValueKind == JsonValueKind.Object && users.TryGetProperty("Users", out JsonElement items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement user in items.EnumerateArray())
            {
                // Only string-valued properties are read; a missing or non-string property becomes
                // null.
                string? Read(string name) => user.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                // The provider's DisplayName is exposed as Fullname.
                list.Add(new() { ["Id"] = Read("Id"), ["Username"] = Read("Username"), ["Fullname"] = Read("DisplayName"), ["Email"] = Read("Email"), ["Photo"] = Read("Photo") });
            }
        }
        return SuccessCodes.Get().CoursesPlugin().DATA_LOADED.GetAPIResult(list);
    });

    // MARK: - Skills and tags

    public Task<APIResult> GetCourseSkills(object obj) => Guarded("Failed to fetch skills", async () =>
    {
        GetCourseSkillsModel? r = ActionHelper.DeserializeSingleValue<GetCourseSkillsModel>(obj);
        // A null request falls back to default paging, an empty filter text and null parameters.
        return await GetFilteredRecords(Collection + "SKILLS", Paging(r?.Page, r?.PageSize, r?.GroupBy, r?.OrderBy, r?.OrderDescendingBy), r?.FilterText ?? "", r?.Parameters);
    });

    /// <summary>
    /// A null request or a missing Id becomes Guid.Empty, which GetRecordByIdAction refuses with
    /// DATA_NOT_VALID.
    /// </summary>
    public Task<APIResult> GetCourseSkillById(object obj) => Guarded("Failed to fetch skill", async () =>
        await GetRecordByIdAction("SKILLS", ActionHelper.DeserializeSingleValue<GetCourseSkillByIdModel>(obj)?.Id ?? Guid.Empty));

    public Task<APIResult> CreateCourseSkill(object obj) => Guarded("Failed to create skill", async () =>
    {
        CreateCourseSkillModel? r = ActionHelper.DeserializeSingleValue<CreateCourseSkillModel>(obj);
        // A blank name is refused, and Category may be stored as null. No success code is given,
        // so the provider's result is returned.
        if (string.IsNullOrWhiteSpace(r?.Name)) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Name");
        return await InsertRecordAction("SKILLS", new() { ["Name"] = r.Name, ["Category"] = r.Category }, null);
    });

    public Task<APIResult> UpdateCourseSkill(object obj) => Guarded("Failed to update skill", async () =>
    {
        UpdateCourseSkillModel? r = ActionHelper.DeserializeSingleValue<UpdateCourseSkillModel>(obj);
        Dictionary<string, object?> data = new();
        // Only a non-blank Name and a non-null Category are written, so an empty Category string
        // is sent and replaces the stored one.
        if (!string.IsNullOrWhiteSpace(r?.Name)) data["Name"] = r.Name;
        if (r?.Category != null) data["Category"] = r.Category;
        return await UpdateRecordAction("SKILLS", r?.Id ?? Guid.Empty, data, null);
    });

    public Task<APIResult> DeleteCourseSkills(object obj) => Guarded("Failed to delete skills", async () =>
        await DeleteRecordsAction("SKILLS", ActionHelper.DeserializeSingleValue<DeleteCourseSkillsModel>(obj)?.Ids, null));

    public Task<APIResult> UpdateCourseTag(object obj) => Guarded("Failed to update tag", async () =>
    {
        UpdateCourseTagModel? r = ActionHelper.DeserializeSingleValue<UpdateCourseTagModel>(obj);
        Dictionary<string, object?> data = new();
        if (!string.IsNullOrWhiteSpace(r?.Name)) data["Name"] = r.Name;
        // The slug is lowercased and trimmed, each run of characters outside a-z and 0-9 becomes a
        // dash, and edge dashes are removed. For example, " Web Dev & Design! " becomes
        // "web-dev-design".
        if (!string.IsNullOrWhiteSpace(r?.Slug)) data["Slug"] = Regex.Replace(r.Slug.ToLower().Trim(), "[^a-z0-9]+", "-").Trim('-');
        // A slug made only of symbols, such as "!!!", normalizes to "" and is refused. A blank or
        // absent Slug never enters the data, so it skips this check.
        if (data.GetValueOrDefault("Slug") is "") return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Slug");
        return await UpdateRecordAction("TAGS", r?.Id ?? Guid.Empty, data, SuccessCodes.Get().CoursesPlugin().COURSE_TAG_UPDATED);
    });

    public Task<APIResult> DeleteCourseTags(object obj) => Guarded("Failed to delete tags", async () =>
        await DeleteRecordsAction("TAGS", ActionHelper.DeserializeSingleValue<DeleteCourseTagsModel>(obj)?.Ids, SuccessCodes.Get().CoursesPlugin().COURSE_TAGS_DELETED));

    // MARK: - Instructors

    public Task<APIResult> GetInstructors(object obj) => Guarded("Failed to fetch instructors", async () =>
    {
        GetInstructorsModel? r = ActionHelper.DeserializeSingleValue<GetInstructorsModel>(obj);
        return await GetFilteredRecords(Collection + "INSTRUCTORS", Paging(r?.Page, r?.PageSize, r?.GroupBy, r?.OrderBy, r?.OrderDescendingBy), r?.FilterText ?? "", r?.Parameters);
    });

    public Task<APIResult> GetInstructorById(object obj) => Guarded("Failed to fetch instructor", async () =>
        await GetRecordByIdAction("INSTRUCTORS", ActionHelper.DeserializeSingleValue<GetInstructorByIdModel>(obj)?.Id ?? Guid.Empty));

    /// <summary>One instructor profile a user: a second profile for the same user is refused.</summary>
    public Task<APIResult> CreateInstructor(object obj) => Guarded("Failed to create instructor", async () =>
    {
        CreateInstructorModel? r = ActionHelper.DeserializeSingleValue<CreateInstructorModel>(obj);
        // The user id is required because one instructor profile is allowed per user.
        if (r == null || r.UserId == Guid.Empty) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("UserId");
        APIResult existing = await GetRecordsWhere("INSTRUCTORS", ("UserId", r.UserId));
        // The existing-profile check passes when the lookup fails or its Data is not a sequence of
        // records, and in that case the insert goes ahead.
        if (existing.Data is IEnumerable<object> found && found.Any()) return ErrorCodes.Get().CoursesPlugin().INSTRUCTOR_ALREADY_EXISTS.GetAPIResult();
        return await InsertRecordAction("INSTRUCTORS", new()
        {
            ["UserId"] = r.UserId,
            ["Bio"] = r.Bio ?? "",
            ["Credentials"] = r.Credentials ?? "",
            ["ExpertiseArea"] = r.ExpertiseArea ?? "",
            ["SocialLinks"] = JsonSerializer.Serialize(r.SocialLinks ?? new Dictionary<string, string>()),
            ["IsActive"] = r.IsActive ?? true,
        }, SuccessCodes.Get().CoursesPlugin().INSTRUCTOR_CREATED);
    });

    // MARK: - Lessons and resources

    public Task<APIResult> DeleteLessons(object obj) => Guarded("Failed to delete lessons", async () =>
        await DeleteRecordsAction("LESSONS", ActionHelper.DeserializeSingleValue<DeleteLessonsModel>(obj)?.Ids, SuccessCodes.Get().CoursesPlugin().LESSONS_DELETED));

    public Task<APIResult> GetLessonResources(object obj) => Guarded("Failed to fetch lesson resources", async () =>
    {
        GetLessonResourcesModel? r = ActionHelper.DeserializeSingleValue<GetLessonResourcesModel>(obj);
        // Same paging and filter defaults as the other list actions, over the lesson resources
        // collection.
        return await GetFilteredRecords(Collection + "LESSON_RESOURCES", Paging(r?.Page, r?.PageSize, r?.GroupBy, r?.OrderBy, r?.OrderDescendingBy), r?.FilterText ?? "", r?.Parameters);
    });

    public Task<APIResult> GetLessonResourceById(object obj) => Guarded("Failed to fetch lesson resource", async () =>
        await GetRecordByIdAction("LESSON_RESOURCES", ActionHelper.DeserializeSingleValue<GetLessonResourceByIdModel>(obj)?.Id ?? Guid.Empty));

    public Task<APIResult> GetLessonResourcesByLessonId(object obj) => Guarded("Failed to fetch lesson resources", async () =>
    {
        GetLessonResourcesByLessonIdModel? r = ActionHelper.DeserializeSingleValue<GetLessonResourcesByLessonIdModel>(obj);
        // Resources are listed only for a given non-empty lesson id, matched by equality on
        // Lesson.
        if (r == null || r.Lesson == Guid.Empty) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Lesson");
        return await GetRecordsWhere("LESSON_RESOURCES", ("Lesson", r.Lesson));
    });

    public Task<APIResult> CreateLessonResource(object obj) => Guarded("Failed to create lesson resource", async () =>
    {
        CreateLessonResourceModel? r = ActionHelper.DeserializeSingleValue<CreateLessonResourceModel>(obj);
        if (r == null || r.Lesson == Guid.Empty) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Lesson");
        if (string.IsNullOrWhiteSpace(r.Title)) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Title");
        // The lesson's existence is checked only after the field checks pass, so bad input never
        // reaches the database.
        if (!await RecordExists("LESSONS", r.Lesson)) return ErrorCodes.Get().CoursesPlugin().LESSON_NOT_FOUND.GetAPIResult();
        Dictionary<string, object?> data = new()
        {
            ["Lesson"] = r.Lesson,
            ["Title"] = r.Title,
            ["Filename"] = r.Filename ?? "",
            ["Description"] = r.Description ?? "",
            ["FileUrl"] = r.FileUrl ?? "",
            ["FileType"] = r.FileType ?? "",
            ["SortOrder"] = r.SortOrder ?? 0,
            ["IsDownloadable"] = r.IsDownloadable ?? true,
        };
        // FileMedia is written only when it holds a non-empty id; otherwise the field is left out
        // of the record.
        if (r.FileMedia != Guid.Empty) data["FileMedia"] = r.FileMedia;
        return await InsertRecordAction("LESSON_RESOURCES", data, SuccessCodes.Get().CoursesPlugin().LESSON_RESOURCE_CREATED);
    });

    public Task<APIResult> UpdateLessonResource(object obj) => Guarded("Failed to update lesson resource", async () =>
    {
        UpdateLessonResourceModel? r = ActionHelper.DeserializeSingleValue<UpdateLessonResourceModel>(obj);
        Dictionary<string, object?> data = new();
        // A new Lesson is verified before anything is written, and a missing lesson stops the
        // update with LESSON_NOT_FOUND.
        if (r?.Lesson is { } lesson && lesson != Guid.Empty)
        {
            if (!await RecordExists("LESSONS", lesson)) return ErrorCodes.Get().CoursesPlugin().LESSON_NOT_FOUND.GetAPIResult();
            data["Lesson"] = lesson;
        }
        // Blank Title or Description values are skipped, so this action cannot clear them. It
        // writes only Lesson, Title, Description, SortOrder and IsDownloadable.
        if (!string.IsNullOrWhiteSpace(r?.Title)) data["Title"] = r.Title;
        if (!string.IsNullOrWhiteSpace(r?.Description)) data["Description"] = r.Description;
        if (r?.SortOrder != null) data["SortOrder"] = r.SortOrder;
        if (r?.IsDownloadable != null) data["IsDownloadable"] = r.IsDownloadable;
        return await UpdateRecordAction("LESSON_RESOURCES", r?.Id ?? Guid.Empty, data, SuccessCodes.Get().CoursesPlugin().LESSON_RESOURCE_UPDATED);
    });

    public Task<APIResult> DeleteLessonResources(object obj) => Guarded("Failed to delete lesson resources", async () =>
        await DeleteRecordsAction("LESSON_RESOURCES", ActionHelper.DeserializeSingleValue<DeleteLessonResourcesModel>(obj)?.Ids, SuccessCodes.Get().CoursesPlugin().LESSON_RESOURCES_DELETED));

    // MARK: - Reviews

    public Task<APIResult> CreateCourseReview(object obj) => Guarded("Failed to create review", async () =>
    {
        CreateCourseReviewModel? r = ActionHelper.DeserializeSingleValue<CreateCourseReviewModel>(obj);
        // The course id is checked before the rating and before the database lookup.
        if (r == null || r.Course == Guid.Empty) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Course");
        // A rating outside 1 to 5, such as 0 or 6, is refused; a rating of 5 passes.
        if (r.Rating is < 1 or > 5) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Rating");
        if (!await RecordExists("COURSES", r.Course)) return ErrorCodes.Get().CoursesPlugin().COURSE_NOT_FOUND.GetAPIResult();
        return await InsertRecordAction("COURSE_REVIEWS", new()
        {
            ["User"] = r.User != Guid.Empty ? r.User : await GetCurrentUserId(),
            ["Course"] = r.Course,
            ["Rating"] = r.Rating,
            ["Title"] = r.Title ?? "",
            ["ReviewText"] = r.ReviewText ?? "",
            ["IsVerifiedPurchase"] = r.IsVerifiedPurchase ?? false,
            ["IsApproved"] = r.IsApproved ?? false,
            ["HelpfulCount"] = r.HelpfulCount ?? 0,
        }, SuccessCodes.Get().CoursesPlugin().COURSE_REVIEW_CREATED);
    });

    public Task<APIResult> UpdateCourseReview(object obj) => Guarded("Failed to update review", async () =>
    {
        UpdateCourseReviewModel? r = ActionHelper.DeserializeSingleValue<UpdateCourseReviewModel>(obj);
        // The rating is checked only when it is given. A null request passes this check and is
        // refused later for its empty Id.
        if (r?.Rating is < 1 or > 5) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Rating");
        Dictionary<string, object?> data = new();
        if (r?.Rating != null) data["Rating"] = r.Rating;
        // Unlike the resource update, any non-null Title or ReviewText is written, so an empty
        // string clears the stored text.
        if (r?.Title != null) data["Title"] = r.Title;
        if (r?.ReviewText != null) data["ReviewText"] = r.ReviewText;
        if (r?.IsVerifiedPurchase != null) data["IsVerifiedPurchase"] = r.IsVerifiedPurchase;
        if (r?.IsApproved != null) data["IsApproved"] = r.IsApproved;
        if (r?.HelpfulCount != null) data["HelpfulCount"] = r.HelpfulCount;
        return await UpdateRecordAction("COURSE_REVIEWS", r?.Id ?? Guid.Empty, data, SuccessCodes.Get().CoursesPlugin().COURSE_REVIEW_UPDATED);
    });

    public Task<APIResult> GetCourseReviewById(object obj) => Guarded("Failed to fetch review", async () =>
        await GetRecordByIdAction("COURSE_REVIEWS", ActionHelper.DeserializeSingleValue<GetCourseReviewByIdModel>(obj)?.Id ?? Guid.Empty));

    public Task<APIResult> GetCourseReviewsByCourse(object obj) => Guarded("Failed to fetch reviews", async () =>
    {
        GetCourseReviewsByCourseModel? r = ActionHelper.DeserializeSingleValue<GetCourseReviewsByCourseModel>(obj);
        if (r == null || r.Course == Guid.Empty) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Course");
        // All reviews for the course are returned through a single equality lookup.
        return await GetRecordsWhere("COURSE_REVIEWS", ("Course", r.Course));
    });

    // MARK: - Enrollments and lesson progress

    public Task<APIResult> GetUserEnrollments(object obj) => Guarded("Failed to fetch enrollments", async () =>
    {
        GetUserEnrollmentsModel? r = ActionHelper.DeserializeSingleValue<GetUserEnrollmentsModel>(obj);
        // Same paging and filter defaults as the other list actions, over the enrollments
        // collection.
        return await GetFilteredRecords(Collection + "USER_ENROLLMENTS", Paging(r?.Page, r?.PageSize, r?.GroupBy, r?.OrderBy, r?.OrderDescendingBy), r?.FilterText ?? "", r?.Parameters);
    });

    public Task<APIResult> GetUserEnrollmentById(object obj) => Guarded("Failed to fetch enrollment", async () =>
        await GetRecordByIdAction("USER_ENROLLMENTS", ActionHelper.DeserializeSingleValue<GetUserEnrollmentByIdModel>(obj)?.Id ?? Guid.Empty));

    public Task<APIResult> GetUserEnrollmentsByUser(object obj) => Guarded("Failed to fetch enrollments", async () =>
    {
        GetUserEnrollmentsByUserModel? r = ActionHelper.DeserializeSingleValue<GetUserEnrollmentsByUserModel>(obj);
        // A user id is required; enrollments are matched on the User field only.
        if (r == null || r.User == Guid.Empty) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("User");
        return await GetRecordsWhere("USER_ENROLLMENTS", ("User", r.User));
    });

    /// <summary>
    /// The ids are deleted as given; no check is made that they exist.
    /// </summary>
    public Task<APIResult> DeleteUserEnrollments(object obj) => Guarded("Failed to delete enrollments", async () =>
        await DeleteRecordsAction("USER_ENROLLMENTS", ActionHelper.DeserializeSingleValue<DeleteUserEnrollmentsModel>(obj)?.Ids, SuccessCodes.Get().CoursesPlugin().USER_ENROLLMENTS_DELETED));

    public Task<APIResult> GetUserLessonProgress(object obj) => Guarded("Failed to fetch lesson progress", async () =>
    {
        GetUserLessonProgressModel? r = ActionHelper.DeserializeSingleValue<GetUserLessonProgressModel>(obj);
        return await GetFilteredRecords(Collection + "USER_LESSON_PROGRESS", Paging(r?.Page, r?.PageSize, r?.GroupBy, r?.OrderBy, r?.OrderDescendingBy), r?.FilterText ?? "", r?.Parameters);
    });

    public Task<APIResult> GetUserLessonProgressById(object obj) => Guarded("Failed to fetch lesson progress", async () =>
        await GetRecordByIdAction("USER_LESSON_PROGRESS", ActionHelper.DeserializeSingleValue<GetUserLessonProgressByIdModel>(obj)?.Id ?? Guid.Empty));

    /// <summary>A user's progress rows, on one lesson when Lesson is given.</summary>
    public Task<APIResult> GetUserLessonProgressByUser(object obj) => Guarded("Failed to fetch lesson progress", async () =>
    {
        GetUserLessonProgressByUserModel? r = ActionHelper.DeserializeSingleValue<GetUserLessonProgressByUserModel>(obj);
        if (r == null || r.User == Guid.Empty) return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("User");
        // A non-empty Lesson adds a second equality condition on Lesson; otherwise every progress
        // row for the user is returned.
        return r.Lesson is { } lesson && lesson != Guid.Empty
            ? await GetRecordsWhere("USER_LESSON_PROGRESS", ("User", r.User), ("Lesson", lesson))
            : await GetRecordsWhere("USER_LESSON_PROGRESS", ("User", r.User));
    });

    public Task<APIResult> UpdateUserLessonProgress(object obj) => Guarded("Failed to update lesson progress", async () =>
    {
        UpdateUserLessonProgressModel? r = ActionHelper.DeserializeSingleValue<UpdateUserLessonProgressModel>(obj);
        Dictionary<string, object?> data = new();
        // Each non-null field is written as given, so false or zero values are stored too.
        if (r?.VideoPositionSeconds != null) data["VideoPositionSeconds"] = r.VideoPositionSeconds;
        if (r?.VideoDurationSeconds != null) data["VideoDurationSeconds"] = r.VideoDurationSeconds;
        if (r?.QuizAttempts != null) data["QuizAttempts"] = r.QuizAttempts;
        if (r?.QuizScore != null) data["QuizScore"] = r.QuizScore;
        if (r?.QuizPassed != null) data["QuizPassed"] = r.QuizPassed;
        if (r?.IsCompleted != null) data["IsCompleted"] = r.IsCompleted;
        if (r?.CompletedOn != null) data["CompletedOn"] = r.CompletedOn;
        // UserNotes is written only when non-blank, so notes cannot be cleared here. An update
        // with no fields still reaches the provider.
        if (!string.IsNullOrWhiteSpace(r?.UserNotes)) data["UserNotes"] = r.UserNotes;
        return await UpdateRecordAction("USER_LESSON_PROGRESS", r?.Id ?? Guid.Empty, data, SuccessCodes.Get().CoursesPlugin().LESSON_PROGRESS_UPDATED);
    });

    /// <summary>
    /// Like the other deletes, a missing or empty id list is refused before any call.
    /// </summary>
    public Task<APIResult> DeleteUserLessonProgress(object obj) => Guarded("Failed to delete lesson progress", async () =>
        await DeleteRecordsAction("USER_LESSON_PROGRESS", ActionHelper.DeserializeSingleValue<DeleteUserLessonProgressModel>(obj)?.Ids, SuccessCodes.Get().CoursesPlugin().LESSON_PROGRESS_DELETED));
}
