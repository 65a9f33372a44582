/*
 * Serves the catalogue side of the courses app: categories, tags, skills and types, course edits,
 * deletes and slug reads, the published course lists, lessons with their resources and slides,
 * reviews and wishlist entries. Each public entry point takes an untyped request object and
 * deserializes it into its own model inside the lambda it hands to Guarded. It then validates the
 * model and either calls one of the shared record helpers (GetRecordByIdAction,
 * InsertRecordAction, UpdateRecordAction, DeleteRecordsAction) or the paged GetFilteredRecords
 * read, and these issue database provider actions through _componentContext.Actions. Several
 * updates and deletes, and every review write, call InvalidateCoursesListCacheAsync after their
 * write. All published lists go through GetPublishedCoursesWhere, which reads every published
 * course, then filters, orders and pages in memory before enriching and shaping only the page it
 * returns.
 */
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Constants;
using TalteRex.App.Courses.Enums;
using TalteRex.App.Courses.Helpers;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;

namespace TalteRex.App.Courses;

/// <summary>
/// The catalogue around courses: categories, tags, skills and types; course updates, deletes and
/// slug reads; the published lists by category, tag, country, type and date; lesson, resource
/// and slide reads; reviews and wishlists.
/// </summary>
public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    // MARK: - Shared record actions

    private static SelectSettings Paging(int? page, int? pageSize, string? groupBy, string? orderBy, string? orderDescendingBy) => new()
    {
        Page = page ?? -1,
        PageSize = pageSize ?? -1,
        GroupBy = groupBy ?? "",
        OrderBy = orderBy ?? "",
        OrderDescendingBy = orderDescendingBy,
    };

    /// <summary>
    /// Lowercases and trims, turns every run of characters outside a-z and 0-9 into a single
    /// hyphen, then strips hyphens from both ends. Example: "  C# Basics! " becomes "c# basics!",
    /// then "c-basics-", then "c-basics". Input with no ASCII letters or digits, such as "!!!",
    /// becomes an empty string, and letters such as "é" are treated as separators.
    /// </summary>
    private static string Slugify(string value) => Regex.Replace(value.ToLower().Trim(), "[^a-z0-9]+", "-").Trim('-');

    /// <summary>
    /// Rejects an empty id with DATA_NOT_VALID naming "Id" before any database call; otherwise it
    /// returns the provider's GetRecordById result unchanged, success or failure, with no success
    /// code of its own. Callers pass Guid.Empty when the request or its Id is missing, so those
    /// cases end here.
    /// </summary>
    private async Task<APIResult> GetRecordByIdAction(string collection, Guid id)
    {
        if (id == Guid.Empty)
        {
            return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
        }
        return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecordById,
            Data = new GetRecordByIdModel { Collection = collection, Id = id },
        }, null);
    }

    /// <summary>
    /// Inserts need a signed-in caller. The current user id goes into the insert model as UserId,
    /// and an empty id stops the call before the database with the authentication USER_NOT_FOUND
    /// code. The provider result is then re-wrapped: on success its Data goes under the caller's
    /// created code, and on failure its Message goes under the failed code.
    /// </summary>
    private async Task<APIResult> InsertRecordAction(string collection, Dictionary<string, object?> data, SuccessCode created, ErrorCode failed)
    {
        Guid userId = await GetCurrentUserId();
        if (userId == Guid.Empty)
        {
            return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("");
        }
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel { Collection = collection, Data = data, UserId = userId },
        }, null);
        return result.Success ? created.GetAPIResult(result.Data) : failed.GetAPIResult(result.Message);
    }

    /// <summary>
    /// Same wrapping as the insert helper, with no user lookup. The dictionary is sent as built, so
    /// a partial update carries only the keys its caller added, and this helper does not reject an
    /// empty dictionary.
    /// </summary>
    private async Task<APIResult> UpdateRecordAction(string collection, Guid id, Dictionary<string, object?> data, SuccessCode updated, ErrorCode failed)
    {
        if (id == Guid.Empty)
        {
            return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
        }
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel { Collection = collection, Id = id, Data = data },
        }, null);
        return result.Success ? updated.GetAPIResult(result.Data) : failed.GetAPIResult(result.Message);
    }

    /// <summary>
    /// A null or empty id list is refused as DATA_NOT_VALID naming "Ids". A successful delete
    /// returns the deleted code with no payload, and a failure carries the provider's message.
    /// </summary>
    private async Task<APIResult> DeleteRecordsAction(string collection, List<Guid>? ids, SuccessCode deleted, ErrorCode failed)
    {
        if (ids == null || ids.Count == 0)
        {
            return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Ids");
        }
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
            Data = new DeleteRecordsByIdsModel { Collection = collection, Ids = ids },
        }, null);
        return result.Success ? deleted.GetAPIResult() : failed.GetAPIResult(result.Message);
    }

    /// <summary>
    /// Wraps every public entry point. The action is awaited inside the try, so an exception thrown
    /// while the lambda runs synchronously (for example in deserialization) and one thrown by an
    /// awaited call are both caught. Either becomes a GENERIC error whose text is the label, a
    /// colon and the exception message, e.g. "Failed to fetch tag: " followed by the message. A
    /// failure result that the action returns normally passes through untouched.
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

    // MARK: - Categories

    public Task<APIResult> GetCourseCategories(object obj) => Guarded("Failed to fetch categories", async () =>
    {
        // The pattern every list read in this class shares. With a null request, Paging fills in
        // its defaults, the filter text is empty and Parameters is null, and all of these are
        // handed on to GetFilteredRecords.
        GetCourseCategoriesModel? r = ActionHelper.DeserializeSingleValue<GetCourseCategoriesModel>(obj);
        return await GetFilteredRecords(CoursesAppConstants.Categories, Paging(r?.Page, r?.PageSize, r?.GroupBy, r?.OrderBy, r?.OrderDescendingBy), r?.FilterText ?? "", r?.Parameters);
    });

    /// <summary>
    /// A missing request or Id collapses to Guid.Empty, which GetRecordByIdAction turns into
    /// DATA_NOT_VALID.
    /// </summary>
    public Task<APIResult> GetCourseCategoryById(object obj) => Guarded("Failed to fetch category", async () =>
        await GetRecordByIdAction(CoursesAppConstants.Categories, ActionHelper.DeserializeSingleValue<GetCourseCategoryByIdModel>(obj)?.Id ?? Guid.Empty));

    public Task<APIResult> UpdateCourseCategory(object obj) => Guarded("Failed to update category", async () =>
    {
        UpdateCourseCategoryModel? r = ActionHelper.DeserializeSingleValue<UpdateCourseCategoryModel>(obj);
        // Partial update. Text fields are added only when they are not blank, so a blank value
        // leaves the stored one in place. ParentId, SortOrder and IsActive only need to be
        // non-null, so false or 0 are written.
        Dictionary<string, object?> data = new();
        if (!string.IsNullOrWhiteSpace(r?.Name)) data["Name"] = r.Name;
        if (!string.IsNullOrWhiteSpace(r?.Slug)) data["Slug"] = Slugify(r.Slug);
        // A slug that was sent but holds no letters or digits, such as "!!!", slugifies to "" and
        // is refused here before any write. When no slug was sent, the lookup yields null rather
        // than "", and the check passes.
        if (data.GetValueOrDefault("Slug") is "") return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Slug");
        if (!string.IsNullOrWhiteSpace(r?.Description)) data["Description"] = r.Description;
        if (!string.IsNullOrWhiteSpace(r?.Icon)) data["Icon"] = r.Icon;
        if (r?.ParentId != null) data["ParentId"] = r.ParentId;
        if (r?.SortOrder != null) data["SortOrder"] = r.SortOrder;
        if (r?.IsActive != null) data["IsActive"] = r.IsActive;
        APIResult result = await UpdateRecordAction(CoursesAppConstants.Categories, r?.Id ?? Guid.Empty, data,
            SuccessCodes.Get().CoursesApp().COURSE_CATEGORY_UPDATED, ErrorCodes.Get().CoursesApp().COURSE_CATEGORY_UPDATE_FAILED);
        // Runs after UpdateRecordAction returns, whatever the outcome (including a rejected Id),
        // and the update's own result is returned afterwards.
        await InvalidateCoursesListCacheAsync();
        return result;
    });

    /// <summary>
    /// The request's Ids go straight to DeleteRecordsAction, which refuses a null or empty list.
    /// </summary>
    public Task<APIResult> DeleteCourseCategories(object obj) => Guarded("Failed to delete categories", async () =>
        await DeleteRecordsAction(CoursesAppConstants.Categories, ActionHelper.DeserializeSingleValue<DeleteCourseCategoriesModel>(obj)?.Ids,
            SuccessCodes.Get().CoursesApp().COURSE_CATEGORIES_DELETED, ErrorCodes.Get().CoursesApp().COURSE_CATEGORY_DELETION_FAILED));

    // MARK: - Tags

    public Task<APIResult> GetCourseTags(object obj) => Guarded("Failed to fetch course tags", async () =>
    {
        // Paged tag read with the same defaults as the category list.
        GetCourseTagsModel? r = ActionHelper.DeserializeSingleValue<GetCourseTagsModel>(obj);
        return await GetFilteredRecords(CoursesAppConstants.Tags, Paging(r?.Page, r?.PageSize, r?.GroupBy, r?.OrderBy, r?.OrderDescendingBy), r?.FilterText ?? "", r?.Parameters);
    });

    public Task<APIResult> GetCourseTagById(object obj) => Guarded("Failed to fetch tag", async () =>
        await GetRecordByIdAction(CoursesAppConstants.Tags, ActionHelper.DeserializeSingleValue<GetCourseTagByIdModel>(obj)?.Id ?? Guid.Empty));

    public Task<APIResult> CreateCourseTag(object obj) => Guarded("Failed to create tag", async () =>
    {
        CreateCourseTagModel? r = ActionHelper.DeserializeSingleValue<CreateCourseTagModel>(obj);
        // Both Name and Slug are required. Once the Name check passes, r is known to be non-null,
        // so the next lines use it directly. The slug is stored in Slugify form, so "Machine
        // Learning" is saved as "machine-learning".
        if (string.IsNullOrWhiteSpace(r?.Name)) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Name");
        if (string.IsNullOrWhiteSpace(r.Slug)) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Slug");
        return await InsertRecordAction(CoursesAppConstants.Tags, new() { ["Name"] = r.Name, ["Slug"] = Slugify(r.Slug) },
            SuccessCodes.Get().CoursesApp().COURSE_TAG_CREATED, ErrorCodes.Get().CoursesApp().COURSE_TAG_CREATION_FAILED);
    });

    public Task<APIResult> UpdateCourseTag(object obj) => Guarded("Failed to update tag", async () =>
    {
        UpdateCourseTagModel? r = ActionHelper.DeserializeSingleValue<UpdateCourseTagModel>(obj);
        Dictionary<string, object?> data = new();
        if (!string.IsNullOrWhiteSpace(r?.Name)) data["Name"] = r.Name;
        // The slug is normalized as on create, which keeps stored tag slugs comparable with the
        // slugified names that GetCoursesByTags looks up.
        if (!string.IsNullOrWhiteSpace(r?.Slug)) data["Slug"] = Slugify(r.Slug);
        APIResult result = await UpdateRecordAction(CoursesAppConstants.Tags, r?.Id ?? Guid.Empty, data,
            SuccessCodes.Get().CoursesApp().COURSE_TAG_UPDATED, ErrorCodes.Get().CoursesApp().COURSE_TAG_UPDATE_FAILED);
        // Runs after every update attempt, before the result is returned.
        await InvalidateCoursesListCacheAsync();
        return result;
    });

    public Task<APIResult> DeleteCourseTags(object obj) => Guarded("Failed to delete tags", async () =>
        await DeleteRecordsAction(CoursesAppConstants.Tags, ActionHelper.DeserializeSingleValue<DeleteCourseTagsModel>(obj)?.Ids,
            SuccessCodes.Get().CoursesApp().COURSE_TAGS_DELETED, ErrorCodes.Get().CoursesApp().COURSE_TAG_DELETION_FAILED));

    // MARK: - Skills

    public Task<APIResult> GetCourseSkills(object obj) => Guarded("Failed to fetch skills", async () =>
    {
        GetCourseSkillsModel? r = ActionHelper.DeserializeSingleValue<GetCourseSkillsModel>(obj);
        // Skills are only read in this class: a paged list here and a single record below.
        return await GetFilteredRecords(CoursesAppConstants.Skills, Paging(r?.Page, r?.PageSize, r?.GroupBy, r?.OrderBy, r?.OrderDescendingBy), r?.FilterText ?? "", r?.Parameters);
    });

    public Task<APIResult> GetCourseSkillById(object obj) => Guarded("Failed to fetch skill", async () =>
        await GetRecordByIdAction(CoursesAppConstants.Skills, ActionHelper.DeserializeSingleValue<GetCourseSkillByIdModel>(obj)?.Id ?? Guid.Empty));

    // MARK: - Types

    public Task<APIResult> GetCourseTypes(object obj) => Guarded("Failed to fetch course types", async () =>
    {
        GetCourseTypesModel? r = ActionHelper.DeserializeSingleValue<GetCourseTypesModel>(obj);
        return await GetFilteredRecords(CoursesAppConstants.Types, Paging(r?.Page, r?.PageSize, r?.GroupBy, r?.OrderBy, r?.OrderDescendingBy), r?.FilterText ?? "", r?.Parameters);
    });

    public Task<APIResult> GetCourseTypeById(object obj) => Guarded("Failed to fetch course type", async () =>
        await GetRecordByIdAction(CoursesAppConstants.Types, ActionHelper.DeserializeSingleValue<GetCourseTypeByIdModel>(obj)?.Id ?? Guid.Empty));

    public Task<APIResult> CreateCourseType(object obj) => Guarded("Failed to create course type", async () =>
    {
        CreateCourseTypeModel? r = ActionHelper.DeserializeSingleValue<CreateCourseTypeModel>(obj);
        // Name is required. An absent Description is stored as an empty string.
        if (string.IsNullOrWhiteSpace(r?.Name)) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Name");
        return await InsertRecordAction(CoursesAppConstants.Types, new() { ["Name"] = r.Name, ["Description"] = r.Description ?? "" },
            SuccessCodes.Get().CoursesApp().COURSE_TYPE_CREATED, ErrorCodes.Get().CoursesApp().COURSE_TYPE_CREATION_FAILED);
    });

    public Task<APIResult> UpdateCourseType(object obj) => Guarded("Failed to update course type", async () =>
    {
        UpdateCourseTypeModel? r = ActionHelper.DeserializeSingleValue<UpdateCourseTypeModel>(obj);
        Dictionary<string, object?> data = new();
        if (!string.IsNullOrWhiteSpace(r?.Name)) data["Name"] = r.Name;
        // Description is written whenever it is non-null, so an empty string clears it, while Name
        // must be non-blank to be written.
        if (r?.Description != null) data["Description"] = r.Description;
        APIResult result = await UpdateRecordAction(CoursesAppConstants.Types, r?.Id ?? Guid.Empty, data,
            SuccessCodes.Get().CoursesApp().COURSE_TYPE_UPDATED, ErrorCodes.Get().CoursesApp().COURSE_TYPE_UPDATE_FAILED);
        // Runs after every update attempt, before the result is returned.
        await InvalidateCoursesListCacheAsync();
        return result;
    });

    public Task<APIResult> DeleteCourseTypes(object obj) => Guarded("Failed to delete course types", async () =>
        await DeleteRecordsAction(CoursesAppConstants.Types, ActionHelper.DeserializeSingleValue<DeleteCourseTypesModel>(obj)?.Ids,
            SuccessCodes.Get().CoursesApp().COURSE_TYPES_DELETED, ErrorCodes.Get().CoursesApp().COURSE_TYPE_DELETION_FAILED));

    // MARK: - Courses

    /// <summary>
    /// Writes the fields sent. Publishing needs a lead instructor and at least one lesson, and
    /// stamps PublishedAt the first time.
    /// </summary>
    public Task<APIResult> UpdateCourse(object obj) => Guarded("Failed to update course", async () =>
    {
        UpdateCourseModel? r = ActionHelper.DeserializeSingleValue<UpdateCourseModel>(obj);
        // A null request or empty Id is refused up front. The stored course is then loaded because
        // both the publishing check and the alt-text fallback below read it, and an unknown id
        // returns COURSE_NOT_FOUND before any write.
        if (r == null || r.Id == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
        Dictionary<string, object>? existing = await GetCourseRecordById(r.Id);
        if (existing == null) return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult();

        Dictionary<string, object?> data = new();
        try
        {
            // Any ArgumentException raised while normalizing the three enum fields becomes a
            // DATA_NOT_VALID result carrying the exception message, before anything is written.
            // Level is stored under the key DifficultyLevel.
            if (!string.IsNullOrWhiteSpace(r.CourseStatus)) data["CourseStatus"] = CourseEnums.NormalizeEnum<CourseEnums.CourseStatus>(r.CourseStatus);
            if (!string.IsNullOrWhiteSpace(r.DurationUnit)) data["DurationUnit"] = CourseEnums.NormalizeEnum<CourseEnums.DurationUnit>(r.DurationUnit);
            if (!string.IsNullOrWhiteSpace(r.Level)) data["DifficultyLevel"] = CourseEnums.NormalizeEnum<CourseEnums.DifficultyLevel>(r.Level);
        }
        catch (ArgumentException ex)
        {
            return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult(ex.Message);
        }
        if (!string.IsNullOrWhiteSpace(r.Title)) data["Title"] = r.Title;
        if (!string.IsNullOrWhiteSpace(r.CourseCode)) data["CourseCode"] = r.CourseCode;
        if (!string.IsNullOrWhiteSpace(r.Slug)) data["Slug"] = Slugify(r.Slug);
        // Country is normalized whenever it is non-null, so even an empty value passes through
        // CountryList.Normalize.
        if (r.Country != null) data["Country"] = CountryList.Normalize(r.Country);
        if (!string.IsNullOrWhiteSpace(r.Subtitle)) data["Subtitle"] = r.Subtitle;
        if (!string.IsNullOrWhiteSpace(r.Description)) data["Description"] = r.Description;
        // Guid fields count as sent only when present and not Guid.Empty.
        if (r.CourseType is { } type && type != Guid.Empty) data["CourseType"] = type;
        if (!string.IsNullOrWhiteSpace(r.Provider)) data["Provider"] = r.Provider;
        // The "is > 0" pattern skips null and also zero or negative values, so DurationValue and
        // Credits cannot be set to 0 through this path. Price, DiscountPrice and the credit prices
        // below only need to be non-null, so 0 is accepted for them.
        if (r.DurationValue is > 0) data["DurationValue"] = r.DurationValue;
        if (r.Credits is > 0) data["Credits"] = r.Credits;
        if (!string.IsNullOrWhiteSpace(r.Language)) data["Language"] = r.Language;
        if (!string.IsNullOrWhiteSpace(r.Discipline)) data["Discipline"] = r.Discipline;
        if (!string.IsNullOrWhiteSpace(r.ExamCode)) data["ExamCode"] = r.ExamCode;
        if (r.Price != null) data["Price"] = r.Price;
        if (!string.IsNullOrWhiteSpace(r.Currency)) data["Currency"] = r.Currency;
        if (r.DiscountPrice != null) data["DiscountPrice"] = r.DiscountPrice;
        if (r.IsFree != null) data["IsFree"] = r.IsFree;
        if (r.CreditPrice != null) data["CreditPrice"] = r.CreditPrice;
        if (r.CreditDiscountPrice != null) data["CreditDiscountPrice"] = r.CreditDiscountPrice;
        if (!string.IsNullOrWhiteSpace(r.WalletCode)) data["WalletCode"] = r.WalletCode;
        // For each media id sent, the id, its URL from GetMediaUrl and, for the thumbnail and
        // cover, the alt text are written together. The alt text is the request's alt, else the
        // request's Title, else the stored Slug. Example: with no ThumbnailAlt or Title and a
        // stored slug "c-basics", ThumbnailAlt becomes "c-basics".
        if (r.ThumbnailId is { } thumbnail && thumbnail != Guid.Empty)
        {
            data["ThumbnailId"] = thumbnail;
            data["ThumbnailURL"] = await GetMediaUrl(thumbnail);
            data["ThumbnailAlt"] = r.ThumbnailAlt ?? r.Title ?? GetRecordString(existing, "Slug");
        }
        if (r.CoverImageId is { } cover && cover != Guid.Empty)
        {
            data["CoverImageId"] = cover;
            data["CoverImageURL"] = await GetMediaUrl(cover);
            data["CoverImageAlt"] = r.CoverImageAlt ?? r.Title ?? GetRecordString(existing, "Slug");
        }
        // The intro video gets only its id and URL; it has no alt text.
        if (r.IntroVideoId is { } video && video != Guid.Empty)
        {
            data["IntroVideoId"] = video;
            data["IntroVideoURL"] = await GetMediaUrl(video);
        }
        if (!string.IsNullOrWhiteSpace(r.MetaTitle)) data["MetaTitle"] = r.MetaTitle;
        if (!string.IsNullOrWhiteSpace(r.MetaDescription)) data["MetaDescription"] = r.MetaDescription;
        if (!string.IsNullOrWhiteSpace(r.CanonicalURL)) data["CanonicalURL"] = r.CanonicalURL;
        if (r.TotalDurationMinutes != null) data["TotalDurationMinutes"] = r.TotalDurationMinutes;
        if (r.TotalLessons != null) data["TotalLessons"] = r.TotalLessons;
        // An explicit PublishedAt is stored as sent, and it also prevents the automatic stamp
        // below.
        if (r.PublishedAt != null) data["PublishedAt"] = r.PublishedAt;
        if (r.StartDate != null) data["StartDate"] = r.StartDate;
        if (r.EndDate != null) data["EndDate"] = r.EndDate;
        if (r.Categories != null) data["Categories"] = r.Categories;
        if (r.Skills != null) data["Skills"] = r.Skills;
        if (r.Tags != null) data["Tags"] = r.Tags;
        if (!string.IsNullOrWhiteSpace(r.LearningObjectives)) data["LearningObjectives"] = r.LearningObjectives;
        if (!string.IsNullOrWhiteSpace(r.Prerequisites)) data["Prerequisites"] = r.Prerequisites;
        if (!string.IsNullOrWhiteSpace(r.TargetAudience)) data["TargetAudience"] = r.TargetAudience;
        // FAQs are passed through SerializeFaqs before storing, rather than being written as the
        // request object.
        if (r.Faqs != null) data["Faqs"] = SerializeFaqs(r.Faqs);
        if (r.HasCertificate != null) data["HasCertificate"] = r.HasCertificate;
        if (r.IsFeatured != null) data["IsFeatured"] = r.IsFeatured;

        // The gate applies only to a transition into published: the new status must read as
        // published while the stored status does not. Re-sending published for a course that is
        // already published skips the checks and the stamp. The instructor check runs first, then
        // the lesson count, and either failure returns before anything is written.
        if (data.TryGetValue("CourseStatus", out object? status) && IsPublishedStatus(status?.ToString())
            && !IsPublishedStatus(GetRecordString(existing, "CourseStatus")))
        {
            if (await GetLeadInstructorId(r.Id) == Guid.Empty) return ErrorCodes.Get().CoursesApp().COURSE_HAS_NO_INSTRUCTOR.GetAPIResult();
            if (await GetCourseLessonCount(r.Id) == 0) return ErrorCodes.Get().CoursesApp().COURSE_NOT_READY_TO_PUBLISH.GetAPIResult("The course has no lessons.");
            // Stamps the current UTC time only when neither the request nor the stored record has
            // a PublishedAt, so a course that already has a stored date keeps it when it is
            // published again.
            if (!data.ContainsKey("PublishedAt") && GetRecordDateTime(existing, "PublishedAt") == null) data["PublishedAt"] = DateTime.UtcNow;
        }

        // The provider is called directly rather than through UpdateRecordAction. A failure
        // therefore returns the provider's result unchanged, and the cache is invalidated only
        // after a successful write.
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel { Collection = CoursesAppConstants.Courses, Id = r.Id, Data = data },
        }, null);
        if (!result.Success) return result;
        await InvalidateCoursesListCacheAsync();
        return SuccessCodes.Get().CoursesApp().COURSE_UPDATED.GetAPIResult(result.Data);
    });

    public Task<APIResult> DeleteCourses(object obj) => Guarded("Failed to delete courses", async () =>
    {
        // Cache invalidation follows every delete attempt, including one refused for an empty id
        // list.
        APIResult result = await DeleteRecordsAction(CoursesAppConstants.Courses, ActionHelper.DeserializeSingleValue<DeleteCoursesModel>(obj)?.Ids,
            SuccessCodes.Get().CoursesApp().COURSES_DELETED, ErrorCodes.Get().CoursesApp().COURSE_DELETION_FAILED);
        await InvalidateCoursesListCacheAsync();
        return result;
    });

    public Task<APIResult> GetCourseBySlug(object obj) => Guarded("Failed to fetch course by slug", async () =>
    {
        GetCourseBySlugModel? r = ActionHelper.DeserializeSingleValue<GetCourseBySlugModel>(obj);
        if (string.IsNullOrWhiteSpace(r?.Slug)) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Slug");
        // The slug is only trimmed and lowercased here, not run through Slugify, so the request
        // must already carry the stored form, such as "c-basics".
        List<Dictionary<string, object>> courses = await GetRecordsWhere(CoursesAppConstants.Courses, ("Slug", r.Slug.Trim().ToLower()));
        if (courses.Count == 0) return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult();
        // When several courses share the slug, the first processed course is the one returned.
        return SuccessCodes.Get().CoursesApp().COURSE_LOADED.GetAPIResult((await ProcessCourses(courses)).First());
    });

    // MARK: - Published lists

    /// <summary>
    /// The published courses that pass the filter, enriched and shaped as the request's response
    /// type asks (complete by default), one page of them when paging is asked for.
    /// </summary>
    private async Task<APIResult> GetPublishedCoursesWhere(Func<Dictionary<string, object>, bool> filter, int? page, int? pageSize, string? responseType, string? orderDescendingBy = null, string? orderBy = null)
    {
        // Only the status condition goes to the database, compared with the lowercased enum name;
        // every other filter runs in memory on the returned list.
        APIResult records = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = CoursesAppConstants.Courses,
                Parameters = new List<DatabaseQuerySearchItem>
                {
                    new() { Name = "CourseStatus", Condition = AttributeCondition.Equal, Value = CourseEnums.CourseStatus.Published.ToString().ToLower() },
                },
            },
        }, null);
        // A failed read is returned unchanged. Data that is not a list of records is treated as an
        // empty list.
        if (!records.Success) return records;
        // Ordered here: the whole published list is read unpaged.
        IEnumerable<Dictionary<string, object>> ordered = (records.Data as List<Dictionary<string, object>> ?? new()).Where(filter);
        // Descending order wins when both orders are given. Values that are not IComparable become
        // null keys. LINQ ordering is stable, so records with equal keys keep the order in which
        // they were read.
        if (!string.IsNullOrWhiteSpace(orderDescendingBy)) ordered = ordered.OrderByDescending(r => r.GetValueOrDefault(orderDescendingBy) as IComparable);
        else if (!string.IsNullOrWhiteSpace(orderBy)) ordered = ordered.OrderBy(r => r.GetValueOrDefault(orderBy) as IComparable);
        // Materialized so that its Count is the total number of matches before paging.
        List<Dictionary<string, object>> matching = ordered.ToList();
        // Only the requested page is enriched: ProcessCourses, with ratings, and
        // MapToPublishedCourses run on the paged slice, not on every match.
        List<object> pageOfCourses = TakePage(matching, page, pageSize).ToList();
        List<Dictionary<string, object>> processed = await ProcessCourses(pageOfCourses, addRating: true);
        List<object> shaped = await MapToPublishedCourses(processed, responseType ?? "complete");
        // Page size falls back to the match count, never below 1. Example: 23 matches with
        // pageSize 10 give PageCount 3. The same 23 without a page size give size 23 and PageCount
        // 1. Zero matches without a page size give size 1, Total 0 and PageCount 0. Page is
        // reported as 1 unless a positive page was asked for.
        int size = pageSize is > 0 ? pageSize.Value : Math.Max(matching.Count, 1);
        return SuccessCodes.Get().CoursesApp().COURSES_LOADED.GetAPIResult(shaped, new
        {
            Page = new Pagination { Page = page is > 0 ? page.Value : 1, PageSize = size, Total = matching.Count, PageCount = (int)Math.Ceiling(matching.Count / (double)size) },
        });
    }

    public Task<APIResult> GetCoursesByCategory(object obj) => Guarded("Failed to fetch published courses", async () =>
    {
        GetCoursesByCategoryModel? r = ActionHelper.DeserializeSingleValue<GetCoursesByCategoryModel>(obj);
        if (string.IsNullOrWhiteSpace(r?.Category)) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Category");
        // The requested category name is slugified and matched against stored category slugs.
        // Several categories can share a slug, and a course passes if it matches any of them.
        List<Guid> categories = (await GetRecordsWhere(CoursesAppConstants.Categories, ("Slug", Slugify(r.Category)))).Select(c => GetRecordGuid(c, "Id")).ToList();
        if (categories.Count == 0) return ErrorCodes.Get().CoursesApp().CATEGORY_NOT_FOUND.GetAPIResult();
        return await GetPublishedCoursesWhere(course => categories.Any(id => CourseMatchesCategory(course, id)), r.Page, r.PageSize, r.ResponseType, r.OrderDescendingBy, r.OrderBy);
    });

    public Task<APIResult> GetCoursesByTags(object obj) => Guarded("Failed to fetch published courses", async () =>
    {
        GetCoursesByTagsModel? r = ActionHelper.DeserializeSingleValue<GetCoursesByTagsModel>(obj);
        if (r?.Tags == null || r.Tags.Count == 0) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Tags");
        // Every tag record is read and filtered in memory against the slugified request names. A
        // course passes when it carries any one of the found tags. Names with no match are ignored
        // as long as one matches: ["Data Science", "Nope"] becomes "data-science" and "nope", and
        // if only the first exists, courses with that tag are listed.
        HashSet<string> slugs = r.Tags.Select(Slugify).ToHashSet();
        List<Guid> tags = (await GetRecordsWhere(CoursesAppConstants.Tags)).Where(t => slugs.Contains(GetRecordString(t, "Slug"))).Select(t => GetRecordGuid(t, "Id")).ToList();
        if (tags.Count == 0) return ErrorCodes.Get().CoursesApp().TAGS_NOT_FOUND.GetAPIResult();
        return await GetPublishedCoursesWhere(course => tags.Any(id => CourseMatchesTag(course, id)), r.Page, r.PageSize, r.ResponseType, r.OrderDescendingBy, r.OrderBy);
    });

    public Task<APIResult> GetCoursesByCountry(object obj) => Guarded("Failed to fetch published courses", async () =>
    {
        GetCoursesByCountryModel? r = ActionHelper.DeserializeSingleValue<GetCoursesByCountryModel>(obj);
        if (string.IsNullOrWhiteSpace(r?.Country)) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Country");
        // Matching is left to CountryList.Matches, which compares the stored Country with the raw
        // request value.
        return await GetPublishedCoursesWhere(course => CountryList.Matches(GetRecordString(course, "Country"), r.Country), r.Page, r.PageSize, r.ResponseType, r.OrderDescendingBy, r.OrderBy);
    });

    public Task<APIResult> GetCoursesByCourseType(object obj) => Guarded("Failed to fetch published courses", async () =>
    {
        GetCoursesByCourseTypeModel? r = ActionHelper.DeserializeSingleValue<GetCoursesByCourseTypeModel>(obj);
        if (string.IsNullOrWhiteSpace(r?.CourseType)) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("CourseType");
        // The type may be given by name, compared case-insensitively, or by the record's Id read
        // as a string, compared exactly; the request value is trimmed for both comparisons. A
        // course passes when its CourseType Guid is among the matched ids.
        List<Guid> types = (await GetRecordsWhere(CoursesAppConstants.Types))
            .Where(t => string.Equals(GetRecordString(t, "Name"), r.CourseType.Trim(), StringComparison.OrdinalIgnoreCase) || GetRecordString(t, "Id") == r.CourseType.Trim())
            .Select(t => GetRecordGuid(t, "Id")).ToList();
        if (types.Count == 0) return ErrorCodes.Get().CoursesApp().COURSE_TYPE_NOT_FOUND.GetAPIResult();
        return await GetPublishedCoursesWhere(course => types.Contains(GetRecordGuid(course, "CourseType")), r.Page, r.PageSize, r.ResponseType, r.OrderDescendingBy, r.OrderBy);
    });

    public Task<APIResult> GetLatestCourses(object obj) => Guarded("Failed to fetch published courses", async () =>
    {
        GetLatestCoursesModel? r = ActionHelper.DeserializeSingleValue<GetLatestCoursesModel>(obj);
        // Always the first page, with Count defaulting to 5, newest first by CreatedOn, over every
        // published course.
        return await GetPublishedCoursesWhere(_ => true, 1, r?.Count ?? 5, r?.ResponseType ?? "complete", "CreatedOn");
    });

    /// <summary>The caller's courses with lessons in progress (a progress row not yet completed).</summary>
    public Task<APIResult> GetActiveCourses() => Guarded("Failed to fetch active courses", async () =>
    {
        Guid userId = await GetCurrentUserId();
        if (userId == Guid.Empty) return ErrorCodes.Get().CoursesApp().USER_NOT_FOUND.GetAPIResult();
        // Progress rows of the caller that are not completed. Their course ids are de-duplicated
        // and empty ids dropped, so a course with several open lessons appears once.
        List<Guid> courseIds = (await GetRecordsWhere(CoursesAppConstants.UserLessonProgress, ("User", userId), ("IsCompleted", false)))
            .Select(p => GetRecordGuid(p, "Course")).Where(id => id != Guid.Empty).Distinct().ToList();
        List<Dictionary<string, object>> courses = new();
        // One record read per course id. Ids whose course no longer loads are skipped without an
        // error.
        foreach (Guid id in courseIds)
        {
            if (await GetCourseRecordById(id) is { } course) courses.Add(course);
        }
        // No loadable course yields NO_DATA_FOUND rather than an empty success.
        if (courses.Count == 0) return ErrorCodes.Get().CoursesApp().NO_DATA_FOUND.GetAPIResult();
        // Unlike the published lists, ratings are not requested here and MapToPublishedCourses
        // uses its own default shape.
        return SuccessCodes.Get().CoursesApp().DATA_LOADED.GetAPIResult(await MapToPublishedCourses(await ProcessCourses(courses)));
    });

    // MARK: - Lessons, resources, slides

    public Task<APIResult> GetLessons(object obj) => Guarded("Failed to fetch lessons", async () =>
    {
        GetLessonsModel? r = ActionHelper.DeserializeSingleValue<GetLessonsModel>(obj);
        return await GetFilteredRecords(CoursesAppConstants.Lessons, Paging(r?.Page, r?.PageSize, r?.GroupBy, r?.OrderBy, r?.OrderDescendingBy), r?.FilterText ?? "", r?.Parameters);
    });

    public Task<APIResult> GetLessonById(object obj) => Guarded("Failed to fetch lesson", async () =>
        await GetRecordByIdAction(CoursesAppConstants.Lessons, ActionHelper.DeserializeSingleValue<GetLessonByIdModel>(obj)?.Id ?? Guid.Empty));

    /// <summary>The course's lessons, section by section in section order, each section's in lesson order.</summary>
    public Task<APIResult> GetLessonsByCourseId(object obj) => Guarded("Failed to fetch lessons", async () =>
    {
        GetLessonsByCourseIdModel? r = ActionHelper.DeserializeSingleValue<GetLessonsByCourseIdModel>(obj);
        // The course id is required, but this method does not check that the course exists; an
        // unknown course yields an empty list.
        if (r == null || r.Course == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course");
        List<Dictionary<string, object>> lessons = new();
        // Sections are sorted by SortOrder, and each one costs one lessons read, sorted before it
        // is appended. The result is therefore grouped by section, and lessons not attached to one
        // of the course's sections are not included.
        foreach (Dictionary<string, object> section in (await GetRecordsWhere(CoursesAppConstants.Sections, ("Course", r.Course))).OrderBy(s => GetRecordInt(s, "SortOrder")))
        {
            lessons.AddRange((await GetRecordsWhere(CoursesAppConstants.Lessons, ("Section", GetRecordGuid(section, "Id")))).OrderBy(l => GetRecordInt(l, "SortOrder")));
        }
        return SuccessCodes.Get().CoursesApp().DATA_LOADED.GetAPIResult(lessons);
    });

    public Task<APIResult> DeleteLessons(object obj) => Guarded("Failed to delete lessons", async () =>
    {
        // A failed delete reports DATA_NOT_VALID with the provider's message, and the cache is
        // invalidated after every attempt.
        APIResult result = await DeleteRecordsAction(CoursesAppConstants.Lessons, ActionHelper.DeserializeSingleValue<DeleteLessonsModel>(obj)?.Ids,
            SuccessCodes.Get().CoursesApp().LESSONS_DELETED, ErrorCodes.Get().CoursesApp().DATA_NOT_VALID);
        await InvalidateCoursesListCacheAsync();
        return result;
    });

    public Task<APIResult> CreateLessonResource(object obj) => Guarded("Failed to create lesson resource", async () =>
    {
        CreateLessonResourceModel? r = ActionHelper.DeserializeSingleValue<CreateLessonResourceModel>(obj);
        // A lesson id and a title are required, and the lesson must already exist before the
        // resource is inserted.
        if (r == null || r.Lesson == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");
        if (string.IsNullOrWhiteSpace(r.Title)) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Title");
        if (await GetRecordFrom(CoursesAppConstants.Lessons, r.Lesson) == null) return ErrorCodes.Get().CoursesApp().LESSON_NOT_FOUND.GetAPIResult();
        Dictionary<string, object?> data = new()
        {
            ["Lesson"] = r.Lesson,
            ["Title"] = r.Title,
            ["Filename"] = r.Filename ?? "",
            ["Description"] = r.Description ?? "",
            ["FileUrl"] = r.FileUrl ?? (r.FileMedia != Guid.Empty ? await GetMediaUrl(r.FileMedia) : null) ?? "",
            ["FileType"] = r.FileType ?? "",
            ["SortOrder"] = r.SortOrder ?? 0,
            ["IsDownloadable"] = r.IsDownloadable ?? true,
        };
        // The FileMedia key is stored only when a media id was sent.
        if (r.FileMedia != Guid.Empty) data["FileMedia"] = r.FileMedia;
        return await InsertRecordAction(CoursesAppConstants.LessonResources, data,
            SuccessCodes.Get().CoursesApp().LESSON_RESOURCE_CREATED, ErrorCodes.Get().CoursesApp().DATA_NOT_VALID);
    });

    public Task<APIResult> GetLessonResourceById(object obj) => Guarded("Failed to fetch lesson resource", async () =>
        await GetRecordByIdAction(CoursesAppConstants.LessonResources, ActionHelper.DeserializeSingleValue<GetLessonResourceByIdModel>(obj)?.Id ?? Guid.Empty));

    public Task<APIResult> GetLessonSlides(object obj) => Guarded("Failed to fetch lesson slides", async () =>
    {
        GetLessonSlidesModel? r = ActionHelper.DeserializeSingleValue<GetLessonSlidesModel>(obj);
        return await GetFilteredRecords(CoursesAppConstants.LessonSlides, Paging(r?.Page, r?.PageSize, r?.GroupBy, r?.OrderBy, r?.OrderDescendingBy), r?.FilterText ?? "", r?.Parameters);
    });

    // MARK: - Reviews

    public Task<APIResult> CreateCourseReview(object obj) => Guarded("Failed to create review", async () =>
    {
        CreateCourseReviewModel? r = ActionHelper.DeserializeSingleValue<CreateCourseReviewModel>(obj);
        if (r == null || r.Course == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course");
        // The rating must fall between 1 and 5 inclusive, so 0 or 6 is refused. The course must
        // exist before anything is written.
        if (r.Rating is < 1 or > 5) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Rating");
        if (await GetCourseRecordById(r.Course) == null) return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult();
        // A User given in the request is stored as sent; otherwise the current caller's id is
        // used. New reviews default to unapproved and not verified.
        Guid user = r.User != Guid.Empty ? r.User : await GetCurrentUserId();
        APIResult result = await InsertRecordAction(CoursesAppConstants.CourseReviews, new()
        {
            ["User"] = user,
            ["Course"] = r.Course,
            ["Rating"] = r.Rating,
            ["Title"] = r.Title ?? "",
            ["ReviewText"] = r.ReviewText ?? "",
            ["IsVerifiedPurchase"] = r.IsVerifiedPurchase ?? false,
            ["IsApproved"] = r.IsApproved ?? false,
            ["HelpfulCount"] = r.HelpfulCount ?? 0,
        }, SuccessCodes.Get().CoursesApp().COURSE_REVIEW_CREATED, ErrorCodes.Get().CoursesApp().DATA_NOT_VALID);
        // Runs after the insert attempt, before its result is returned.
        await InvalidateCoursesListCacheAsync();
        return result;
    });

    public Task<APIResult> UpdateCourseReview(object obj) => Guarded("Failed to update review", async () =>
    {
        UpdateCourseReviewModel? r = ActionHelper.DeserializeSingleValue<UpdateCourseReviewModel>(obj);
        // A null rating does not match the range pattern, so it passes this check and is simply
        // left out of the update.
        if (r?.Rating is < 1 or > 5) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Rating");
        Dictionary<string, object?> data = new();
        if (r?.Rating != null) data["Rating"] = r.Rating;
        // Text fields are written whenever they are non-null, so an empty string clears them,
        // unlike the blank-skipping category and tag updates.
        if (r?.Title != null) data["Title"] = r.Title;
        if (r?.ReviewText != null) data["ReviewText"] = r.ReviewText;
        if (r?.IsVerifiedPurchase != null) data["IsVerifiedPurchase"] = r.IsVerifiedPurchase;
        if (r?.IsApproved != null) data["IsApproved"] = r.IsApproved;
        if (r?.HelpfulCount != null) data["HelpfulCount"] = r.HelpfulCount;
        APIResult result = await UpdateRecordAction(CoursesAppConstants.CourseReviews, r?.Id ?? Guid.Empty, data,
            SuccessCodes.Get().CoursesApp().COURSE_REVIEW_UPDATED, ErrorCodes.Get().CoursesApp().DATA_NOT_VALID);
        await InvalidateCoursesListCacheAsync();
        return result;
    });

    public Task<APIResult> DeleteCourseReviews(object obj) => Guarded("Failed to delete reviews", async () =>
    {
        APIResult result = await DeleteRecordsAction(CoursesAppConstants.CourseReviews, ActionHelper.DeserializeSingleValue<DeleteCourseReviewsModel>(obj)?.Ids,
            SuccessCodes.Get().CoursesApp().COURSE_REVIEWS_DELETED, ErrorCodes.Get().CoursesApp().DATA_NOT_VALID);
        // Runs after every delete attempt, before its result is returned.
        await InvalidateCoursesListCacheAsync();
        return result;
    });

    public Task<APIResult> GetCourseReviewById(object obj) => Guarded("Failed to fetch review", async () =>
        await GetRecordByIdAction(CoursesAppConstants.CourseReviews, ActionHelper.DeserializeSingleValue<GetCourseReviewByIdModel>(obj)?.Id ?? Guid.Empty));

    public Task<APIResult> GetCourseReviewsByCourse(object obj) => Guarded("Failed to fetch reviews", async () =>
    {
        GetCourseReviewsByCourseModel? r = ActionHelper.DeserializeSingleValue<GetCourseReviewsByCourseModel>(obj);
        if (r == null || r.Course == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course");
        // Every matching review record is returned as read, in one unpaged list.
        return SuccessCodes.Get().CoursesApp().DATA_LOADED.GetAPIResult(await GetRecordsWhere(CoursesAppConstants.CourseReviews, ("Course", r.Course)));
    });

    // MARK: - Wishlists

    public Task<APIResult> AddCourseToWishlist(object obj) => Guarded("Failed to add course to wishlist", async () =>
    {
        AddCourseToWishlistModel? r = ActionHelper.DeserializeSingleValue<AddCourseToWishlistModel>(obj);
        // Checks run in order: the course id is present, the course exists, a caller is signed in,
        // then no wishlist entry exists with the same CreatedBy and Course. Adding the same course
        // twice returns WISHLIST_COURSE_ALREADY_EXISTS. Tag defaults to an empty string.
        if (r == null || r.Course == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course");
        if (await GetCourseRecordById(r.Course) == null) return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult();
        Guid userId = await GetCurrentUserId();
        if (userId == Guid.Empty) return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
        if ((await GetRecordsWhere(CoursesAppConstants.CoursesWishlists, ("CreatedBy", userId), ("Course", r.Course))).Count > 0)
        {
            return ErrorCodes.Get().CoursesApp().WISHLIST_COURSE_ALREADY_EXISTS.GetAPIResult();
        }
        return await InsertRecordAction(CoursesAppConstants.CoursesWishlists, new() { ["Course"] = r.Course, ["Tag"] = r.Tag ?? "" },
            SuccessCodes.Get().CoursesApp().COURSE_ADDED_TO_WISHLIST, ErrorCodes.Get().CoursesApp().FAILED_TO_ADD_COURSE_TO_WISHLIST);
    });

    /// <summary>
    /// The Ids are the wishlist records' own ids, not course ids.
    /// </summary>
    public Task<APIResult> RemoveCoursesFromWishlists(object obj) => Guarded("Failed to remove course from wishlist", async () =>
        await DeleteRecordsAction(CoursesAppConstants.CoursesWishlists, ActionHelper.DeserializeSingleValue<RemoveCoursesFromWishlistsModel>(obj)?.Ids,
            SuccessCodes.Get().CoursesApp().COURSE_REMOVED_FROM_WISHLIST, ErrorCodes.Get().CoursesApp().FAILED_TO_REMOVE_COURSE_FROM_WISHLIST));

    public Task<APIResult> GetWishlistCourses(object obj) => Guarded("Failed to fetch wishlist courses", async () =>
    {
        GetWishlistCoursesModel? r = ActionHelper.DeserializeSingleValue<GetWishlistCoursesModel>(obj);
        Guid userId = await GetCurrentUserId();
        if (userId == Guid.Empty) return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
        // The request's own parameters are not used. The only condition is CreatedBy equal to the
        // caller, the filter text comes from SearchText, and the rows returned are wishlist
        // entries, not course records.
        return await GetFilteredRecords(CoursesAppConstants.CoursesWishlists, Paging(r?.Page, r?.PageSize, r?.GroupBy, r?.OrderBy, r?.OrderDescendingBy), r?.SearchText ?? "",
            new List<DatabaseQuerySearchItem> { new() { Name = "CreatedBy", Condition = AttributeCondition.Equal, Value = userId } });
    });

    /// <summary>The distinct tags the caller has filed wishlist entries under.</summary>
    public Task<APIResult> GetWishlistsTags() => Guarded("Failed to fetch wishlist tags", async () =>
    {
        Guid userId = await GetCurrentUserId();
        if (userId == Guid.Empty) return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
        // Each entry's Tag value is split by SplitToList. Distinct ignores case and keeps the
        // first spelling seen, so "Work" and then "work" yield only "Work".
        List<string> tags = (await GetRecordsWhere(CoursesAppConstants.CoursesWishlists, ("CreatedBy", userId)))
            .SelectMany(w => SplitToList(w.GetValueOrDefault("Tag")))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return SuccessCodes.Get().CoursesApp().WISHLISTS_TAGS_LOADED.GetAPIResult(tags);
    });
}
