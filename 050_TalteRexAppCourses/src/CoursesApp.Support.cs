/*
 * Shared helpers for the course actions. Tolerant readers turn loosely typed database record
 * values (boxed Guids, bools, JSON elements, text) into typed values, falling back to empty, zero
 * or false. Published lists are cached under a generation stamp that a write replaces, and course
 * records are enriched with names from the category, tag, skill and type collections. Access gates
 * return null to let an action go on, or an error APIResult for it to return instead.
 * GetOrCacheCoursesListAsync and InvalidateCoursesListCacheAsync share state only through the
 * stamp stored under CoursesListCacheGenerationKey.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.LayeredCache;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.App.Courses.Constants;
using TalteRex.App.Courses.Enums;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Courses;

/// <summary>
/// Record readers, the published-list cache, media and user lookups, and the course-access gate
/// that the actions share.
/// </summary>
public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    // MARK: - Record readers

    private static string GetRecordString(Dictionary<string, object> record, string key)
    {
        // A missing key, a null value, or a value whose ToString gives null all yield the empty
        // string, so callers never get null.
        return record.TryGetValue(key, out object? value) && value != null ? value.ToString() ?? string.Empty : string.Empty;
    }

    private Guid GetRecordGuid(Dictionary<string, object> record, string key)
    {
        // A boxed Guid is taken as it is; anything else goes through its text, so a stored id
        // string parses too. An absent or unparseable value gives Guid.Empty, which never equals a
        // signed-in caller's id in the ownership checks.
        return record.TryGetValue(key, out object? value) && value is Guid guid
            ? guid
            : Guid.TryParse(GetRecordString(record, key), out Guid parsed) ? parsed : Guid.Empty;
    }

    private static bool GetRecordBool(Dictionary<string, object> record, string key)
    {
        // A real bool, a JsonElement holding true, or text bool.TryParse reads (case-insensitive,
        // e.g. "True") gives true. A missing key, null, a JsonElement false, or text such as "yes"
        // gives false.
        return record.TryGetValue(key, out object? value) && value switch
        {
            bool flag => flag,
            JsonElement { ValueKind: JsonValueKind.True } => true,
            null => false,
            _ => bool.TryParse(value.ToString(), out bool parsed) && parsed,
        };
    }

    private static decimal GetRecordDecimal(Dictionary<string, object> record, string key)
    {
        // Invariant culture is used both when the value is turned into text and when it is parsed,
        // so "1,250.50" gives 1250.50 on any server locale. A missing or unparseable value gives
        // 0, which GetCourseCreditPrice treats as not set.
        return record.TryGetValue(key, out object? value) && value != null
            && decimal.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal parsed)
            ? parsed
            : 0m;
    }

    private static Guid? GetMediaId(Dictionary<string, object> record, string key)
    {
        // A missing key, unparseable text or Guid.Empty all give null, so callers only see a
        // usable media id.
        return record.TryGetValue(key, out object? value) && Guid.TryParse(value?.ToString(), out Guid id) && id != Guid.Empty ? id : null;
    }

    private static List<string> SplitToList(object? value)
    {
        // Quotes are removed before splitting, and empty or whitespace-only entries are dropped,
        // e.g. "\"a\", b,,c" gives a, b, c; null gives an empty list.
        return (value?.ToString() ?? string.Empty).Replace("\"", "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Uses the default JsonSerializer options, the same ones ParseFaqs reads back with.
    /// </summary>
    private static string SerializeFaqs(List<CourseFaqModel> faqs) => JsonSerializer.Serialize(faqs);

    private static List<CourseFaqModel> ParseFaqs(object? value)
    {
        string text = value?.ToString() ?? string.Empty;
        // Blank text, a JSON null and malformed JSON all give an empty list, so a bad FAQ column
        // never fails the read that holds it.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new List<CourseFaqModel>();
        }
        try
        {
            return JsonSerializer.Deserialize<List<CourseFaqModel>>(text) ?? new List<CourseFaqModel>();
        }
        catch (JsonException)
        {
            return new List<CourseFaqModel>();
        }
    }

    /// <summary>
    /// Compares with the enum member's name, ignoring case, so "published" counts; a null status
    /// gives false.
    /// </summary>
    private static bool IsPublishedStatus(string? status) =>
        string.Equals(status, CourseEnums.CourseStatus.Published.ToString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>A blank status, unit, language or currency takes the draft default.</summary>
    private static void ApplyDraftDefaults(CreateCourseModel model)
    {
        // Only blank fields are filled; values the caller supplied are kept, and an explicit
        // IsFree stays as given.
        if (string.IsNullOrWhiteSpace(model.CourseStatus)) model.CourseStatus = "draft";
        if (string.IsNullOrWhiteSpace(model.DurationUnit)) model.DurationUnit = "minutes";
        if (string.IsNullOrWhiteSpace(model.Language)) model.Language = "en";
        if (string.IsNullOrWhiteSpace(model.Currency)) model.Currency = "USD";
        model.IsFree ??= false;
    }

    /// <summary>A user's summary (Id, Username, Fullname, Email, Photo) from the authentication provider.</summary>
    private async Task<APIResult> GetUserById(Guid userId)
    {
        // One id is looked up and the first match kept; no match answers USER_NOT_FOUND instead of
        // a null payload.
        Dictionary<string, object?>? user = (await ExtractFilteredUsers(new[] { userId.ToString() })).FirstOrDefault();
        return user != null
            ? SuccessCodes.Get().CoursesApp().DATA_LOADED.GetAPIResult(user)
            : ErrorCodes.Get().CoursesApp().USER_NOT_FOUND.GetAPIResult();
    }

    private async Task<Dictionary<string, object>?> GetCourseRecordById(Guid courseId)
    {
        return await GetRecordFrom(CoursesAppConstants.Courses, courseId);
    }

    private async Task<List<Dictionary<string, object>>> GetRecordsWhere(string collection, params (string Name, object Value)[] conditions)
    {
        // Each condition becomes an Equal test on its column; GetNamesById calls this with no
        // conditions at all.
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = collection,
                Parameters = conditions.Select(c => new DatabaseQuerySearchItem { Name = c.Name, Condition = AttributeCondition.Equal, Value = c.Value }).ToList(),
            },
        }, null);
        // A failed action or data of another shape both give an empty list, so callers cannot tell
        // no rows from a failed read.
        return result.Success ? result.Data as List<Dictionary<string, object>> ?? new() : new();
    }

    // MARK: - Course list cache

    /// <summary>A cached list or course page, with the paging meta that went with it.</summary>
    public class CachedCoursesListResult
    {
        /// <summary>
        /// Typed as object so it holds whatever records and paging meta the factory built.
        /// </summary>
        public object? Records { get; set; }
        public object? Meta { get; set; }
    }

    /// <summary>
    /// Every cached list key embeds the stamp stored here, in global scope.
    /// </summary>
    private const string CoursesListCacheGenerationKey = "OBROVIK_APP_COURSES_LIST_GENERATION";

    /// <summary>
    /// Lists are cached under the action, the request and a generation stamp; a write moves the
    /// stamp on, so every list cached before it is passed over.
    /// </summary>
    private async Task<CachedCoursesListResult> GetOrCacheCoursesListAsync(string action, object? key, Func<Task<CachedCoursesListResult>> factory)
    {
        // Before the first write no stamp exists and it reads as "0".
        string generation = await _componentContext.Cache.GetAsync<string>(CoursesListCacheGenerationKey, CacheScope.Global) ?? "0";
        // E.g. action "GetCourses", stamp "0" and key { Page = 1 } give GetCourses:0:{"Page":1};
        // the request is serialized so equal requests share one entry.
        string cacheKey = $"{action}:{generation}:{JsonSerializer.Serialize(key)}";
        // If the cache hands back null the factory runs again directly, so a result is still
        // returned, though not stored.
        return await _componentContext.Cache.GetOrCreateAsync(cacheKey, factory, CacheProfile.Standard, CacheScope.Global) ?? await factory();
    }

    private async Task InvalidateCoursesListCacheAsync()
    {
        // A new random stamp changes every list key, so older entries are no longer read; they are
        // left to expire under their profile, not deleted.
        await _componentContext.Cache.SetAsync(CoursesListCacheGenerationKey, Guid.NewGuid().ToString("N"), CacheProfile.Standard, CacheScope.Global);
    }

    public async Task<APIResult> ClearCache()
    {
        // Any cache failure is reported as a generic error carrying the exception message.
        try
        {
            await InvalidateCoursesListCacheAsync();
            return SuccessCodes.Get().CoursesApp().CACHE_CLEARED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to clear the courses cache: " + ex.Message);
        }
    }

    // MARK: - Course enrichment

    /// <summary>
    /// Copies each course record and adds the names of its categories, tags, skills and type (the
    /// record keeps their ids); the lesson count, the rating and the review count are added when
    /// asked for.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> ProcessCourses(IEnumerable<object> records, bool addLessons = false, bool addRating = false, bool addReviews = false)
    {
        // Each lookup collection is read once per call rather than once per course; ratings are
        // read only when rating or review figures are asked for.
        Dictionary<string, string> categories = await GetNamesById(CoursesAppConstants.Categories, "Slug");
        Dictionary<string, string> tags = await GetNamesById(CoursesAppConstants.Tags, "Slug");
        Dictionary<string, string> skills = await GetNamesById(CoursesAppConstants.Skills, "Name");
        Dictionary<string, string> types = await GetNamesById(CoursesAppConstants.Types, "Name");
        Dictionary<string, (double Average, int Total)> ratings = addRating || addReviews ? await GetCourseRatings() : new();

        // Categories and tags map to slugs, skills and types to names; ids with no lookup entry
        // are dropped, so "c1,c9" with only c1 known gives c1's slug alone.
        string Names(object? ids, Dictionary<string, string> names) => string.Join(", ", SplitToList(ids)
            .Where(names.ContainsKey).Select(id => names[id]));

        List<Dictionary<string, object>> processed = new();
        foreach (Dictionary<string, object> original in records.OfType<Dictionary<string, object>>())
        {
            // Copying into a new dictionary leaves the caller's record unchanged.
            Dictionary<string, object> course = new(original)
            {
                ["CategoriesName"] = Names(original.GetValueOrDefault("Categories"), categories),
                ["TagsName"] = Names(original.GetValueOrDefault("Tags"), tags),
                ["SkillsName"] = Names(original.GetValueOrDefault("Skills"), skills),
            };
            // CourseTypeName is added only for a known type id and is absent otherwise, while the
            // three joined fields become empty strings.
            if (types.TryGetValue(GetRecordString(original, "CourseType"), out string? typeName))
            {
                course["CourseTypeName"] = typeName;
            }
            string id = GetRecordString(original, "Id");
            if (addLessons && Guid.TryParse(id, out Guid courseId))
            {
                // One awaited count per course, so a long list makes as many calls.
                course["TotalLessons"] = await GetCourseLessonCount(courseId);
            }
            if (addRating || addReviews)
            {
                // A course with no rating entry keeps the tuple default, so 0 average and 0
                // reviews; both figures are set when either flag is on.
                ratings.TryGetValue(id, out var rating);
                course["AverageRating"] = rating.Average;
                course["ReviewCount"] = rating.Total;
            }
            processed.Add(course);
        }
        return processed;
    }

    private async Task<Dictionary<string, string>> GetNamesById(string collection, string nameColumn)
    {
        List<Dictionary<string, object>> records = await GetRecordsWhere(collection);
        // Records without an Id are skipped, and duplicate ids keep the first record's name, so
        // ToDictionary never throws on a repeated key.
        return records
            .Where(r => !string.IsNullOrEmpty(GetRecordString(r, "Id")))
            .GroupBy(r => GetRecordString(r, "Id"))
            .ToDictionary(g => g.Key, g => GetRecordString(g.First(), nameColumn));
    }

    /// <summary>
    /// Ids are compared as parsed Guids, so the text's letter case does not matter; unparseable ids
    /// never match.
    /// </summary>
    private static bool CourseMatchesCategory(Dictionary<string, object> course, Guid category) =>
        SplitToList(course.GetValueOrDefault("Categories")).Any(id => Guid.TryParse(id, out Guid g) && g == category);

    private static bool CourseMatchesTag(Dictionary<string, object> course, Guid tag) =>
        SplitToList(course.GetValueOrDefault("Tags")).Any(id => Guid.TryParse(id, out Guid g) && g == tag);

    private static IEnumerable<object> TakePage(List<Dictionary<string, object>> records, int? page, int? pageSize)
    {
        // Page defaults to 1: page 3 with size 10 skips 20 and takes 10. A null, zero or negative
        // size returns every record; a page of 0 or below gives a negative skip, which Skip treats
        // as none.
        return pageSize is > 0
            ? records.Skip(((page ?? 1) - 1) * pageSize.Value).Take(pageSize.Value).Cast<object>()
            : records.Cast<object>();
    }

    private async Task<List<Dictionary<string, object>>> MapCoursesAsync(IEnumerable<object> records)
    {
        // Enrichment without lesson counts, ratings or review counts.
        return await ProcessCourses(records);
    }

    private static List<object> BuildInstructors(Guid courseId, List<Dictionary<string, object>> courseInstructors,
        List<Dictionary<string, object>> instructors, List<Dictionary<string, object>> users, Dictionary<string, string?> profilePictureUrls)
    {
        List<object> result = new();
        // Links are matched by text against courseId.ToString(), the lowercase hyphenated form.
        foreach (Dictionary<string, object> link in courseInstructors.Where(ci => GetRecordString(ci, "Course") == courseId.ToString()))
        {
            string instructorId = GetRecordString(link, "Instructor");
            Dictionary<string, object>? instructor = instructors.FirstOrDefault(i => GetRecordString(i, "Id") == instructorId);
            // A link whose instructor record is gone is skipped.
            if (instructor == null)
            {
                continue;
            }
            Dictionary<string, object>? user = users.FirstOrDefault(u => GetRecordString(u, "Id") == GetRecordString(instructor, "UserId"));
            // Absent text fields become empty strings, and a profile picture URL takes precedence
            // over the user's photo; UserId and SignatureId are not copied.
            result.Add(new
            {
                Id = instructorId,
                Fullname = user?.GetValueOrDefault("Fullname") ?? "",
                Credentials = instructor.GetValueOrDefault("Credentials") ?? "",
                ExpertiseArea = instructor.GetValueOrDefault("ExpertiseArea") ?? "",
                Bio = instructor.GetValueOrDefault("Bio") ?? "",
                Photo = profilePictureUrls.GetValueOrDefault(instructorId) ?? user?.GetValueOrDefault("Photo"),
                SocialLinks = instructor.GetValueOrDefault("SocialLinks"),
                IsLeadInstructor = GetRecordBool(link, "IsLeadInstructor"),
            });
        }
        return result;
    }

    // MARK: - Media and users

    private async Task<string?> GetMediaUrl(Guid id)
    {
        // No media provider or an empty id gives null without running the action.
        if (id == Guid.Empty || !_componentContext.IsProviderAvailable(TalteRexProviderType.Media))
        {
            return null;
        }
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Media().GetMediaUrlById,
            Data = new GetMediaUrlByIdModel { Id = id },
        }, null);
        // A plain string payload is used directly; any other payload is handed to ReadMediaUrl,
        // and a failed action gives null.
        return result.Success ? result.Data as string ?? ReadMediaUrl(result.Data) : null;
    }

    private async Task<Dictionary<string, string?>> GetInstructorProfilePictureUrls(List<Dictionary<string, object>> instructors)
    {
        // Keyed by instructor Id; an instructor without a picture id gets no entry, and a failed
        // lookup stores null, so BuildInstructors falls back to the user's photo in both cases.
        Dictionary<string, string?> urls = new();
        foreach (Dictionary<string, object> instructor in instructors)
        {
            Guid? pictureId = GetMediaId(instructor, "ProfilePictureId");
            if (pictureId != null)
            {
                urls[GetRecordString(instructor, "Id")] = await GetMediaUrl(pictureId.Value);
            }
        }
        return urls;
    }

    // MARK: - Public columns

    /// <summary>Audit columns: who wrote a record and when stays out of every public read.</summary>
    private static readonly string[] PublicHiddenColumns = { "CreatedBy", "LastUpdatedBy", "DeletedBy", "DeletedOn" };
    private static readonly string[] InstructorPrivateColumns = { "UserId", "SignatureId" };
    private static readonly string[] ReviewPrivateColumns = { "User" };

    /// <summary>
    /// Applies the audit column list through StripColumns.
    /// </summary>
    private static APIResult StripPublicColumns(APIResult result) => StripColumns(result, PublicHiddenColumns);

    // MARK: - Course access

    /// <summary>
    /// The price a learner pays in wallet credits: nothing for a free course, else the credit
    /// discount price when one is set, else the credit price.
    /// </summary>
    private decimal GetCourseCreditPrice(Dictionary<string, object> course)
    {
        // E.g. CreditPrice 100 with CreditDiscountPrice 80 gives 80; a discount of 0 or
        // unparseable gives 100; IsFree true gives 0 whatever the prices.
        if (GetRecordBool(course, "IsFree"))
        {
            return 0m;
        }
        decimal discount = GetRecordDecimal(course, "CreditDiscountPrice");
        return discount > 0 ? discount : GetRecordDecimal(course, "CreditPrice");
    }

    private async Task<Dictionary<string, object>?> FindEnrollmentRecord(Guid userId, Guid courseId)
    {
        // An empty user or course id returns null without a query.
        if (userId == Guid.Empty || courseId == Guid.Empty)
        {
            return null;
        }
        // Only the first of several matching enrollments is considered.
        return (await GetRecordsWhere(CoursesAppConstants.UserEnrollments, ("User", userId), ("Course", courseId))).FirstOrDefault();
    }

    /// <summary>An enrollment opens its course until the day it expires.</summary>
    private static bool IsEnrollmentOpen(Dictionary<string, object> enrollment)
    {
        // No ExpiresOn means no expiry; the stored time is compared with UTC now, so it is read as
        // UTC.
        DateTime? expiresOn = GetRecordDateTime(enrollment, "ExpiresOn");
        return expiresOn == null || expiresOn.Value > DateTime.UtcNow;
    }

    /// <summary>
    /// Null when the user may study the course: they hold an open enrollment on it. A paid course
    /// without one answers COURSE_REQUIRES_UNLOCK, a free one USER_NOT_ENROLLED.
    /// </summary>
    private async Task<APIResult?> CheckCourseAccess(Guid userId, Guid courseId)
    {
        // Checks run in order: signed in, course exists, open enrollment, then the price picks the
        // error.
        if (userId == Guid.Empty)
        {
            return Errors.CoursesApp.USER_NOT_AUTHENTICATED.GetAPIResult();
        }
        Dictionary<string, object>? course = await GetCourseRecordById(courseId);
        if (course == null)
        {
            return Errors.CoursesApp.COURSE_NOT_FOUND.GetAPIResult();
        }
        Dictionary<string, object>? enrollment = await FindEnrollmentRecord(userId, courseId);
        if (enrollment != null && IsEnrollmentOpen(enrollment))
        {
            return null;
        }
        // An expired enrollment answers the same way as having none.
        return GetCourseCreditPrice(course) > 0
            ? Errors.CoursesApp.COURSE_REQUIRES_UNLOCK.GetAPIResult()
            : Errors.CoursesApp.USER_NOT_ENROLLED.GetAPIResult();
    }

    /// <summary>A free preview lesson of a published course is open to anyone; any other lesson needs course access.</summary>
    private async Task<APIResult?> CheckLessonAccess(Guid lessonId)
    {
        // An unknown lesson answers NO_DATA_FOUND before any user check.
        LessonPlacement? placement = await GetLessonPlacement(lessonId);
        if (placement == null)
        {
            return Errors.CoursesApp.NO_DATA_FOUND.GetAPIResult();
        }
        // A free lesson of an unpublished course goes through the normal check, where a signed-out
        // caller gets USER_NOT_AUTHENTICATED.
        if (placement.IsFree && await IsPublishedCourse(placement.Course))
        {
            return null;
        }
        return await CheckCourseAccess(await GetCurrentUserId(), placement.Course);
    }

    /// <summary>Keeps a slide or resource read only when its lesson is open to the caller.</summary>
    private async Task<APIResult> KeepIfLessonAccessible(APIResult result)
    {
        // Failed reads and payloads that are not a single record pass through unchanged.
        if (!result.Success || result.Data is not Dictionary<string, object> record)
        {
            return result;
        }
        // An access error replaces the record; null keeps the original result.
        return await CheckLessonAccess(GetRecordGuid(record, "Lesson")) ?? result;
    }

    private async Task<APIResult?> CheckOwnedByCaller(string collection, Guid id, string ownerColumn)
    {
        // The record is read before the caller, so a missing record answers NO_DATA_FOUND even to
        // a signed-out caller.
        Dictionary<string, object>? record = await GetRecordFrom(collection, id);
        if (record == null)
        {
            return Errors.CoursesApp.NO_DATA_FOUND.GetAPIResult();
        }
        Guid caller = await GetCurrentUserId();
        if (caller == Guid.Empty)
        {
            return Errors.CoursesApp.USER_NOT_AUTHENTICATED.GetAPIResult();
        }
        // Another learner's record is reported as missing, not as forbidden.
        return GetRecordGuid(record, ownerColumn) == caller ? null : Errors.CoursesApp.NO_DATA_FOUND.GetAPIResult();
    }

    private async Task<APIResult> KeepIfOwnedByCaller(APIResult result, string ownerColumn)
    {
        if (!result.Success || result.Data is not Dictionary<string, object> record)
        {
            return result;
        }
        Guid caller = await GetCurrentUserId();
        // Unlike CheckOwnedByCaller, a signed-out caller here also gets NO_DATA_FOUND.
        return caller != Guid.Empty && GetRecordGuid(record, ownerColumn) == caller
            ? result
            : Errors.CoursesApp.NO_DATA_FOUND.GetAPIResult();
    }

    /// <summary>Marks each of the caller's enrollments with whether it still opens its course.</summary>
    private async Task<APIResult> WithEnrollmentAccess(APIResult result, Guid caller)
    {
        // Records are changed in place inside the result; payloads that are not lists come back
        // untouched.
        if (result.Success && result.Data is IEnumerable<object> enrollments)
        {
            foreach (Dictionary<string, object> enrollment in enrollments.OfType<Dictionary<string, object>>())
            {
                // An enrollment belonging to another user reads false even when it is still open.
                enrollment["HasAccess"] = GetRecordGuid(enrollment, "User") == caller && IsEnrollmentOpen(enrollment);
            }
        }
        return result;
    }
}

/// <summary>Where a lesson sits: its section, the section's course, and whether it is a free preview.</summary>
public record LessonPlacement(Guid Section, Guid Course, bool IsFree);

/// <summary>The courses app's error codes, for the learner actions.</summary>
public static class Errors
{
    /// <summary>
    /// Each access calls ErrorCodes.Get() afresh.
    /// </summary>
    public static CoursesAppErrorCodes CoursesApp => ErrorCodes.Get().CoursesApp();
}

/// <summary>Reads a JSON object's property by name, ignoring case, as text.</summary>
public static class DynamicHelper
{
    public static string? GetPropertyCI(JsonElement element, string name)
    {
        // Arrays, strings and other non-object elements give null.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // When several properties differ only in case, the first in document order wins.
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                // Strings come back unquoted; numbers, booleans, objects and arrays come back as
                // raw JSON text, e.g. 42 gives "42" and true gives "true".
                return property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Null or JsonValueKind.Undefined => null,
                    _ => property.Value.GetRawText(),
                };
            }
        }
        return null;
    }
}

/// <summary>Reads a course record's value by name, ignoring case, converted to T (default when absent or unconvertible).</summary>
public static class CourseMapper
{
    public static T? GetValue<T>(Dictionary<string, object> record, string key)
    {
        // A missing key yields the default pair, whose Value is null; the first case-insensitive
        // match in enumeration order wins.
        object? value = record.FirstOrDefault(pair => string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        if (value is T typed)
        {
            return typed;
        }
        try
        {
            // Other values go through their text, so a stored "42" read as int gives 42 and a
            // stored 5 read as string gives "5". Null, text like "abc" for int, or a target
            // Convert.ChangeType cannot produce, such as Guid, gives default.
            return value == null ? default : (T)Convert.ChangeType(value.ToString()!, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return default;
        }
    }
}
