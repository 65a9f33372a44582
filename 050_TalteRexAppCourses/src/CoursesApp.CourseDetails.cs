/*
 * Serves course reads, user lookups and lesson updates by building action requests and sending
 * them through _componentContext.Actions.RunAction to database and authentication providers.
 * Results go back as APIResult values built from error and success codes. GetCourseById sends its
 * single matched record through ProcessCourses and then MapToPublishedCourses. Both user methods
 * flatten provider user data through a JsonElement into dictionaries keyed Id, Username, Fullname,
 * Email and Photo. UpdateLesson builds a partial field set, confirms a given section exists,
 * writes the lesson and then clears the course list cache.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using TalteRex.App.Courses.Enums;
using System.Text.Json;

namespace TalteRex.App.Courses;

public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    // ─────────────────────────────────────────────────────────────────────────
    // GET — Course By Id
    // ─────────────────────────────────────────────────────────────────────────
    public async Task<APIResult> GetCourseById(object? obj)
    {
        // Any exception, including one from deserializing, becomes a GENERIC error whose message
        // carries the exception text.
        try
        {
            var payload = ActionHelper.DeserializeSingleValue<GetCourseByIdModel>(obj);
            if (payload == null || payload.Id == Guid.Empty)
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");

            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_COURSES",
                    SelectSettings = new SelectSettings { Page = 1, PageSize = 1 },
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            // An equality filter on Id with page 1 and page size 1 fetches at most
                            // one record.
                            Name = "Id",
                            Condition = AttributeCondition.Equal,
                            Value = payload.Id
                        }
                    }
                }
            };

            var result = await _componentContext.Actions.RunAction(request);
            // A provider failure, or data that is not an enumerable, is returned to the caller
            // unchanged rather than mapped to a courses error code.
            if (!result.Success || result.Data is not IEnumerable<object> enumerable) return result;

            var list = enumerable.ToList();
            if (!list.Any()) return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult("");

            // The matched record goes through ProcessCourses with all three flags set and then
            // MapToPublishedCourses in "complete" mode; only the first published item is returned,
            // or null if mapping yields none.
            var processedList = await ProcessCourses(list, true, true, true);
            var publishedList = await MapToPublishedCourses(processedList, "complete", true);
            return SuccessCodes.Get().CoursesApp().COURSES_LOADED.GetAPIResult(publishedList.FirstOrDefault());
        }
        catch (Exception ex) { return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch course: {ex.Message}"); }
    }

    public async Task<List<Dictionary<string, object?>>> ExtractFilteredUsers(
        IEnumerable<string> ids)
    {
        // Ids that fail to parse and the empty Guid are dropped, and duplicates collapse, so ["x",
        // A, A] becomes [A].
        var guids = ids
            .Select(id => Guid.TryParse(id, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty)
            .Distinct()
            .ToList();

        // With no valid id the authentication provider is never called.
        if (guids.Count == 0)
            return new List<Dictionary<string, object?>>();

        var usersResult = await _componentContext.Actions.RunAction(
            new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUsersByIds,
                Data = new GetUsersByIdsModel { Ids = guids }
            });

        var users = new List<Dictionary<string, object?>>();

        // Failures and unexpected shapes return an empty list instead of an error, so callers
        // cannot tell "no users" from "lookup failed".
        if (!usersResult.Success || usersResult.Data is null)
            return users;

        // Serializing the provider data to a JsonElement lets the same case-insensitive property
        // reads work whatever object type the provider returned.
        var usersJson = JsonSerializer.SerializeToElement(usersResult.Data) as JsonElement?;
        if (usersJson?.ValueKind != JsonValueKind.Array)
            return users;

        foreach (var u in usersJson.Value.EnumerateArray())
        {
            // Users whose Id does not parse as a Guid are skipped; the provider's DisplayName is
            // stored under the Fullname key.
            if (Guid.TryParse(DynamicHelper.GetPropertyCI(u, "Id"), out var uid))
            {
                users.Add(new Dictionary<string, object?>
                {
                    ["Id"] = uid,
                    ["Username"] = DynamicHelper.GetPropertyCI(u, "Username"),
                    ["Fullname"] = DynamicHelper.GetPropertyCI(u, "DisplayName"),
                    ["Email"] = DynamicHelper.GetPropertyCI(u, "Email"),
                    ["Photo"] = DynamicHelper.GetPropertyCI(u, "Photo")
                });
            }
        }

        return users;
    }


    public async Task<APIResult> GetAllUsers()
    {
        try
        {
            var users = new List<Dictionary<string, object?>>();
            // Holds a record offset, not a page number: it is sent as Skip and grows by pageSize
            // each round.
            int page = 0;
            const int pageSize = 1000;

            while (true)
            {
                var usersResult = await _componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Authentication().ListUsers,
                        Data = new ListUsersModel
                        {
                            Skip = page,
                            Take = pageSize
                        }
                    });

                // A failure on any round returns that failure, discarding users already gathered
                // from earlier rounds.
                if (!usersResult.Success)
                    return usersResult;

                var usersJson = JsonSerializer.SerializeToElement(usersResult.Data);

                // A response with no Users array ends the loop, keeping whatever was collected so
                // far.
                if (!usersJson.TryGetProperty("Users", out JsonElement usersList) ||
                    usersList.ValueKind != JsonValueKind.Array)
                    break;

                foreach (var u in usersList.EnumerateArray())
                {
                    if (Guid.TryParse(DynamicHelper.GetPropertyCI(u, "Id"), out var uid))
                    {
                        users.Add(new Dictionary<string, object?>
                        {
                            ["Id"] = uid,
                            ["Username"] = DynamicHelper.GetPropertyCI(u, "Username"),
                            ["Fullname"] = DynamicHelper.GetPropertyCI(u, "DisplayName"),
                            ["Email"] = DynamicHelper.GetPropertyCI(u, "Email"),
                            ["Photo"] = DynamicHelper.GetPropertyCI(u, "Photo")
                        });
                    }
                }

                // Use the total count to stop exactly when done
                int total = usersJson.TryGetProperty("Total", out var totalEl) && totalEl.TryGetInt32(out var t)
                    ? t
                    : 0;

                // Stops on a short page or once the next offset would reach Total; with Total 2500
                // the rounds use Skip 0, 1000 and 2000, the last returning 500 rows. A missing
                // Total counts as 0, so only the first page is read.
                if (usersList.GetArrayLength() < pageSize || (page + pageSize) >= total)
                    break;

                page += pageSize;
            }

            return new APIResult
            {
                Success = true,
                Data = users
            };
        }
        catch (Exception ex)
        {
            // Exceptions here yield a plain failed APIResult rather than a GENERIC error code.
            return new APIResult
            {
                Success = false,
                Message = $"Failed to fetch users: {ex.Message}"
            };
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // UPDATE — Lesson
    // ─────────────────────────────────────────────────────────────────────────

    public async Task<APIResult> UpdateLesson(object? obj)
    {
        try
        {
            var payload = ActionHelper.DeserializeSingleValue<UpdateLessonModel>(obj);
            // Only fields present in the payload are written, so the update is partial and leaves
            // other stored lesson fields untouched.
            if (payload == null || payload.Id == Guid.Empty)
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");

            var data = new Dictionary<string, object?>();
            if (!string.IsNullOrWhiteSpace(payload.Title)) data["Title"] = payload.Title;
            // A given section must exist; a failed lookup, or one that finds no section, is reported
            // as SECTION_NOT_FOUND and the lesson is not updated.
            if (payload.Section != null && payload.Section != Guid.Empty)
            {
                var sectionCheckRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_SECTIONS",
                        Id = payload.Section ?? Guid.Empty
                    }
                };
                var sectionCheckResult = await _componentContext.Actions.RunAction(sectionCheckRequest);
                if (!sectionCheckResult.Success || sectionCheckResult.Data is not Dictionary<string, object>)
                {
                    return ErrorCodes.Get().CoursesApp().SECTION_NOT_FOUND.GetAPIResult("");
                }
                data["Section"] = payload.Section;
            }
            if (!string.IsNullOrWhiteSpace(payload.Description)) data["Description"] = payload.Description;
            if (!string.IsNullOrWhiteSpace(payload.LessonType))
            {
                try
                {
                    // NormalizeEnum may throw ArgumentException for an unrecognised lesson type,
                    // which is turned into DATA_NOT_VALID; other exception types fall through to
                    // the outer catch.
                    data["LessonType"] = CourseEnums.NormalizeEnum<CourseEnums.LessonType>(payload.LessonType ?? throw new ArgumentException("Lesson Type is required"));
                }
                catch (ArgumentException ex)
                {
                    Console.WriteLine($"[Error] {ex}");
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("");
                }
            }
            if (!string.IsNullOrWhiteSpace(payload.ContentUrl)) data["ContentURL"] = payload.ContentUrl;
            if (!string.IsNullOrWhiteSpace(payload.ContentText)) data["ContentText"] = payload.ContentText;
            // Nullable numbers are written whenever present, so 0 is stored rather than skipped.
            if (payload.DurationMinutes != null) data["DurationMinutes"] = payload.DurationMinutes;
            if (payload.SortOrder != null) data["SortOrder"] = payload.SortOrder;
            if (!string.IsNullOrWhiteSpace(payload?.ContentStatus))
            {
                try
                {
                    // Content status is normalised the same way as lesson type, with
                    // ArgumentException mapped to DATA_NOT_VALID.
                    data["ContentStatus"] = CourseEnums.NormalizeEnum<CourseEnums.ContentStatus>(payload.ContentStatus ?? throw new ArgumentException("Content Status is required"));
                }
                catch (ArgumentException ex)
                {
                    Console.WriteLine($"[Error] {ex}");
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("");
                }
            }
            // The flags are written whenever they are not null, so an explicit false is stored.
            if (payload?.IsFree != null && payload.IsFree != null) data["IsFree"] = payload.IsFree;
            if (payload?.IsRequired != null && payload.IsRequired != null) data["IsRequired"] = payload.IsRequired;
            // An empty Guid for AudioId is treated like an absent value and not written.
            if (payload?.AudioId != null && payload.AudioId != Guid.Empty) data["AudioId"] = payload.AudioId;
            if (payload?.HasAudio != null && payload.HasAudio != null) data["HasAudio"] = payload.HasAudio;

            // If no optional field was set, the update is still sent with an empty data
            // dictionary.
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_LESSONS",
                    Id = payload?.Id ?? Guid.Empty,
                    Data = data
                }
            };
            var result = await _componentContext.Actions.RunAction(request);
            if (result.Success)
            {
                // The course list cache is cleared only after a successful write, so cached lists
                // do not keep the old lesson details.
                await InvalidateCoursesListCacheAsync();
                return SuccessCodes.Get().CoursesApp().LESSON_UPDATED.GetAPIResult(result.Data, null, "");
            }
            return result;
        }
        catch (Exception ex) { return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to update lesson: {ex.Message}"); }
    }
}
