/*
 * Manages each signed-in user's course wishlist in the OBROVIK_PLUGIN_COURSES_WISHLISTS
 * collection, and holds helpers that turn raw course, section, lesson and instructor records into
 * nested response shapes. Every public action turns any exception into a GENERIC error, stops with
 * USER_NOT_FOUND when GetCurrentUserId yields Guid.Empty, and ties wishlist rows to the caller
 * through the CreatedBy field. Adding runs in a fixed order: validate the request, confirm the
 * course record exists, resolve the user, reject a duplicate, then insert. Removal, listing and
 * tag loading read the caller's rows through GetFilteredRecords, while adding and deleting send
 * database actions straight through _componentContext.Actions.RunAction.
 */
using System;
using TalteRex.Abstractions.Core;
using System.Threading.Tasks;
using TalteRex.Abstractions.Providers.Database;
using System.Collections.Generic;
using TalteRex.Abstractions.Providers.Authentication;
using Microsoft.AspNetCore.Http;
using System.Linq.Expressions;
using System.Text.Json;
using System.Linq;


namespace TalteRex.Plugin.Courses;


public partial class CoursesPlugin : TalteRexPluginBase
{
    /// <summary>
    /// Adds one course to the caller's wishlist with an optional Tag string; on success the
    /// response carries whatever the insert action returned as its data.
    /// </summary>
    public async Task<APIResult> AddCourseToWishlist(object obj)
    {
        try
        {
            // DeserializeSingleValue turns the untyped action payload into the model; a null
            // result is rejected just below, together with an empty course id.
            Models.AddCourseToWishlistModel requestData = ActionHelper.DeserializeSingleValue<Models.AddCourseToWishlistModel>(obj);

            // Only Course is required; Tag is not checked, so it may be null or empty and is
            // stored as given.
            if (requestData == null || requestData.Course == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID
                .GetAPIResult("Course");
            }

            // Verify course exists
            TalteRexComponentActionRequest courseRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                    Id = requestData.Course
                }
            };

            APIResult courseResult = await _componentContext.Actions.RunAction(courseRequest);
            // A failed lookup, or a Data value that is not a single record dictionary (null
            // included), is reported as COURSE_NOT_FOUND, so no row is added for a course the
            // database cannot return.
            if (!courseResult.Success || courseResult.Data is not Dictionary<string, object>)
            {
                return ErrorCodes.Get().CoursesPlugin().COURSE_NOT_FOUND
                    .GetAPIResult();
            }

            // The user is resolved only after the course check, so a caller with no user id who
            // sends an unknown course gets COURSE_NOT_FOUND rather than USER_NOT_FOUND.
            Guid userId = await GetCurrentUserId();
            
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND
                .GetAPIResult();
            }

            // Check if already in wishlist
            TalteRexComponentActionRequest duplicateCheckRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_WISHLISTS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            // Matching on CreatedBy and Course together lets the same course sit
                            // in many users' wishlists, but only once per user.
                            Name = "CreatedBy",
                            Condition = AttributeCondition.Equal,
                            Value = userId
                        },
                        new DatabaseQuerySearchItem
                        {
                            Name = "Course",
                            Condition = AttributeCondition.Equal,
                            Value = requestData.Course
                        }
                    }
                }
            };

            APIResult duplicateResult = await _componentContext.Actions.RunAction(duplicateCheckRequest);
            // One matching row is enough to refuse; the query's Data must be an
            // IEnumerable<object> for the check to see it.
            if (duplicateResult.Success && duplicateResult.Data is IEnumerable<object> records && records.Any())
            {
                return ErrorCodes.Get().CoursesPlugin().WISHLIST_COURSE_ALREADY_EXISTS
                    .GetAPIResult();
            }

            // Add to wishlist
            var wishlistData = new Dictionary<string, object>
            {
                { "Course", requestData.Course },
                { "Tag", requestData.Tag }
            };

            // The new row holds only Course and Tag; the user is passed in the insert model's
            // UserId, not in the row data.
            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_WISHLISTS",
                    Data = wishlistData,
                    UserId = userId
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest);
            // On failure the provider's message is passed along with
            // FAILED_TO_ADD_COURSE_TO_WISHLIST.
            if (result.Success)
                return SuccessCodes.Get().CoursesPlugin().COURSE_ADDED_TO_WISHLIST.GetAPIResult(result.Data);
            return ErrorCodes.Get().CoursesPlugin().FAILED_TO_ADD_COURSE_TO_WISHLIST
                    .GetAPIResult(result.Message);
        }
        catch (Exception e)
        {
            // Any exception, from deserializing through the database calls, ends here with its
            // message appended.
            return ErrorCodes.Get().Generic().GENERIC
                .GetAPIResult($"Failed to add course to wishlist: {e.Message}");
        }
    }

    /// <summary>
    /// Deletes wishlist rows by their record ids, not by course ids; a caller who is not root may
    /// delete only rows they created, and the request succeeds or fails as a whole.
    /// </summary>
    public async Task<APIResult> RemoveCoursesFromWishlists(object obj)
    {
        try
        {
            Models.RemoveCoursesFromWishlistsModel requestData = ActionHelper.DeserializeSingleValue<Models.RemoveCoursesFromWishlistsModel>(obj);

            // Null, missing and empty Ids all end in DATA_NOT_VALID with the argument "Ids".
            if (requestData == null || requestData.Ids == null || !requestData.Ids.Any())
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Ids");

            Guid userId = await GetCurrentUserId();

            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND
                .GetAPIResult();
            }

            // Only allow removal of wishlist records owned by the current user; root may remove any
            APIResult ownedResult = await GetFilteredRecords("OBROVIK_PLUGIN_COURSES_WISHLISTS",
                new SelectSettings { Page = -1, PageSize = -1 }, "",
                new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        // Reads the rows this user created, with Page and PageSize -1 and no
                        // search text, to learn which record ids the caller owns.
                        Name = "CreatedBy",
                        Condition = AttributeCondition.Equal,
                        Value = userId
                    }
                });

            // Ids are compared as strings ignoring case because id.ToString() below prints a Guid
            // in lower-case hex, so a stored Id written in upper case still matches the same Guid
            // sent in the request.
            var ownedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If this query fails or returns another shape, the set stays empty, and a caller who
            // is not root is then refused for any id.
            if (ownedResult.Success && ownedResult.Data is IEnumerable<object> ownedRecords)
            {
                foreach (var record in ownedRecords.OfType<Dictionary<string, object>>())
                {
                    // Rows that are not dictionaries, or that lack an Id, are skipped.
                    var recordId = record.GetValueOrDefault("Id")?.ToString();
                    if (!string.IsNullOrEmpty(recordId))
                        ownedIds.Add(recordId);
                }
            }

            // IsRoot is checked first, so root skips the ownership test entirely; otherwise one
            // foreign id refuses the whole request before anything is deleted: with Ids [A, B] and
            // owned {A}, B fails and neither row is removed.
            if (!_componentContext.Environment.IsRoot(userId) && requestData.Ids.Any(id => !ownedIds.Contains(id.ToString())))
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Ids");

            // Delete records from wishlist collection
            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_WISHLISTS",
                    Ids = requestData.Ids
                }
            };

            // The delete is sent with the ids exactly as requested; only the success code or the
            // provider's message goes back, not the result's data.
            APIResult result = await _componentContext.Actions.RunAction(actionRequest);
            if (result.Success)
                return SuccessCodes.Get().CoursesPlugin().COURSE_REMOVED_FROM_WISHLIST.GetAPIResult();

            return ErrorCodes.Get().CoursesPlugin().FAILED_TO_REMOVE_COURSE_FROM_WISHLIST
                .GetAPIResult(result.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC
                .GetAPIResult($"Failed to remove course from wishlist: {e.Message}");
        }
    }

    /// <summary>
    /// Lists the caller's wishlist rows, paged, sorted and searched as the request asks, returning
    /// GetFilteredRecords' result as is.
    /// </summary>
    public async Task<APIResult> GetWishlistCourses(object obj)
    {
        try
        {
            // A null request is accepted here, unlike the other actions; every setting then falls
            // back to its default below.
            Models.GetWishlistCoursesModel requestData = ActionHelper.DeserializeSingleValue<Models.GetWishlistCoursesModel>(obj);

            Guid userId = await GetCurrentUserId();
            
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND
                .GetAPIResult();
            }

            // Defaults are Page and PageSize -1, empty GroupBy and OrderBy, and null
            // OrderDescendingBy; only these settings and SearchText are taken from the request.
            SelectSettings selectSettings = new SelectSettings
            {
                Page = requestData?.Page ?? -1,
                PageSize = requestData?.PageSize ?? -1,
                GroupBy = requestData?.GroupBy ?? "",
                OrderBy = requestData?.OrderBy ?? "",
                OrderDescendingBy = requestData?.OrderDescendingBy
            };

            // The CreatedBy filter is always added, so search and paging range only over the
            // caller's own rows.
            var parameters = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem
                {
                    Name = "CreatedBy",
                    Condition = AttributeCondition.Equal,
                    Value = userId
                }
            };

            return await GetFilteredRecords("OBROVIK_PLUGIN_COURSES_WISHLISTS", selectSettings, requestData?.SearchText ?? "", parameters);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC
                .GetAPIResult($"Failed to fetch wishlist courses: {e.Message}");
        }
    }

    /// <summary>
    /// Collects the distinct tag values across the caller's wishlist rows.
    /// </summary>
    public async Task<APIResult> GetWishlistsTags()
    {
        try
        {
            Guid userId = await GetCurrentUserId();
            
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
            }

            // The same -1 page settings and empty search that RemoveCoursesFromWishlists uses for
            // its ownership query.
            SelectSettings selectSettings = new SelectSettings
            {
                Page = -1,
                PageSize = -1
            };

            var parameters = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem
                {
                    Name = "CreatedBy",
                    Condition = AttributeCondition.Equal,
                    Value = userId
                }
            };

            APIResult result = await GetFilteredRecords("OBROVIK_PLUGIN_COURSES_WISHLISTS", selectSettings, "", parameters);
            
            // A failed query, or one with null data, is returned unchanged, so the caller sees
            // GetFilteredRecords' own result rather than WISHLISTS_TAGS_LOADED.
            if (!result.Success || result.Data == null)
            {
                return result;
            }

            // Extract tags from wishlist items. Tag may contain multiple comma-separated values.
            var tags = new List<string>();
            
            // If Data is not a sequence the list stays empty and the call still succeeds; for
            // example, Tag values "java, Web" and "Web,,ai " split to java, Web, Web, ai and end
            // as [java, Web, ai], each tag keeping the casing and position of its first
            // appearance.
            if (result.Data is IEnumerable<object> records)
                
            // Split into individual tag values, trim spaces, ignore empties, and remove duplicates (case-insensitive)
                tags = records
                    .Select(x => x as Dictionary<string, object>)
                    .Where(x => x != null && x.ContainsKey("Tag") && x["Tag"] != null)
                    .Select(x => x["Tag"].ToString())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .SelectMany(x => x.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

            // The response data is a List<string>, possibly empty.
            return SuccessCodes.Get().CoursesPlugin().WISHLISTS_TAGS_LOADED
                .GetAPIResult(tags);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                $"Failed to fetch wishlist tags: {e.Message}");
        }
    }


    /// <summary>
    /// Returns the records of a collection whose Id string equals one of ids, compared exactly and
    /// case-sensitively.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> GetRecordsByIds(string collection, List<string> ids)
    {
        // An empty id list returns at once without a database call.
        if (!ids.Any()) return new List<Dictionary<string, object>>();
        // The request carries no search parameters, so the whole collection is read and narrowed
        // in memory below.
        var request = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel { Collection = collection }
        };
        var result = await _componentContext.Actions.RunAction(request);
        // If Data is not a List<Dictionary<string, object>>, the cast gives null and the method
        // returns null rather than an empty list.
        var records = result.Data as List<Dictionary<string, object>>;
        // Every record must have an Id key, since the indexer throws KeyNotFoundException
        // otherwise; a null Id becomes an empty string and matches only an empty id.
        return records?.Where(x => ids.Contains(x["Id"]?.ToString() ?? "")).ToList();
    }



    // Helper methods to build the complete course structure

    // Build curriculum structure with sections and lessons
    private static List<object> BuildCurriculum(Guid courseId, IEnumerable<object> sections, IEnumerable<object> lessons)
    {
        // Sections are kept when their Course, as a string, equals courseId.ToString() in
        // lower-case hyphenated form and ContentStatus is exactly "published"; the query stays
        // lazy and is enumerated once by the loop.
        var sectionsCasted = sections.OfType<Dictionary<string, object>>()
                        .Where(s => s.GetValueOrDefault("Course")?.ToString() == courseId.ToString() 
                                 && s.GetValueOrDefault("ContentStatus")?.ToString() == "published");
        
        // Lessons are filtered by status only and made a list, because the loop scans them once
        // per section.
        var lessonsCasted = lessons.OfType<Dictionary<string, object>>()
                       .Where(l => l.GetValueOrDefault("ContentStatus")?.ToString() == "published")
                       .ToList();

        var curriculum = new List<object>();

        foreach (var section in sectionsCasted)
        {
            // A section without an Id gives null here, which also matches lessons that have no
            // Section value.
            var sectionId = section.GetValueOrDefault("Id")?.ToString();
            // Lessons are sorted by SortOrder, with a missing value taken as 0; Convert.ToInt32
            // throws on a value it cannot convert, and the caller receives that exception. The
            // output renames LessonType to Type, ContentURL to VideoUrl and IsRequired to
            // IsMandatory.
            var sectionLessons = lessonsCasted
                .Where(l => l.GetValueOrDefault("Section")?.ToString() == sectionId)
                .OrderBy(l => Convert.ToInt32(l.GetValueOrDefault("SortOrder") ?? 0))
                .Select(l => new
                {
                    Id = l.GetValueOrDefault("Id"),
                    Title = l.GetValueOrDefault("Title"),
                    Type = l.GetValueOrDefault("LessonType"),
                    VideoUrl = l.GetValueOrDefault("ContentURL"),
                    DurationMinutes = l.GetValueOrDefault("DurationMinutes"),
                    SortOrder = l.GetValueOrDefault("SortOrder"),
                    IsFree = l.GetValueOrDefault("IsFree"),
                    IsMandatory = l.GetValueOrDefault("IsRequired")
                })
                .ToList();

            // Sections keep the order they arrived in; only the lessons inside each section are
            // sorted.
            curriculum.Add(new
            {
                Id = section.GetValueOrDefault("Id"),
                Title = section.GetValueOrDefault("Title"),
                Description = section.GetValueOrDefault("Description"),
                SortOrder = section.GetValueOrDefault("SortOrder"),
                TotalDurationMinutes = section.GetValueOrDefault("TotalDurationMinutes"),
                Lessons = sectionLessons
            });
        }

        return curriculum;
    }

    // Build instructors list with user information
    private static List<object> BuildInstructors(Guid courseId, List<Dictionary<string, object>> courseInstructors, 
        List<Dictionary<string, object>> instructors, List<Dictionary<string, object>> users)
    {
        // Course links are matched by parsing Course as a Guid, so case or braces in the stored
        // value do not matter here, unlike the string comparison in BuildCurriculum.
        var result = courseInstructors
            .Where(ci => 
            {
                var instructorCourseId = ci.GetValueOrDefault("Course")?.ToString();
                return Guid.TryParse(instructorCourseId, out var parsedId) && parsedId == courseId;
            })
            .Select(ci => 
            {
                var instructorId = ci.GetValueOrDefault("Instructor")?.ToString();
                // A missing IsLeadInstructor counts as false; Convert.ToBoolean accepts a bool or
                // a "true"/"false" string in any case and throws on other strings.
                var isLeadInstructor = Convert.ToBoolean(ci.GetValueOrDefault("IsLeadInstructor") ?? false);
                
                // The instructor and then its user are looked up by string Id with FirstOrDefault,
                // so a duplicated Id resolves to the first record.
                var instructor = instructors.FirstOrDefault(i => i.GetValueOrDefault("Id")?.ToString() == instructorId);
                // A link whose instructor or user record is missing yields null, and the final
                // Where drops it, so the result can be shorter than the course's links.
                if (instructor == null) return null;

                var userId = instructor.GetValueOrDefault("UserId")?.ToString();
                var user = users.FirstOrDefault(u => u.GetValueOrDefault("Id")?.ToString() == userId);
                if (user == null) return null;

                // Email, Fullname and Photo come from the user record and the rest from the
                // instructor; missing text values become empty strings and a missing IsActive
                // becomes false.
                return new 
                {
                    Id = instructorId,
                    Email = user?.GetValueOrDefault("Email") ?? "",
                    Fullname = user?.GetValueOrDefault("Fullname") ?? "",
                    Credentials = instructor.GetValueOrDefault("Credentials") ?? "",
                    ExpertiseArea = instructor.GetValueOrDefault("ExpertiseArea") ?? "",
                    IsActive = instructor.GetValueOrDefault("IsActive") ?? false,
                    Bio = instructor.GetValueOrDefault("Bio") ?? "",
                    Photo = user?.GetValueOrDefault("Photo"),
                    SocialLinks = instructor?.GetValueOrDefault("SocialLinks"),
                    IsLeadInstructor = isLeadInstructor
                };
            })
            .Where(x => x != null)
            .ToList();

        // Cast<object> turns the list of an anonymous type into the List<object> the signature
        // requires.
        return result.Cast<object>().ToList();
    }


    // Split comma-separated values (text or objects) into trimmed tokens
    private static List<string> SplitToList(object value)
    {
        // Null gives an empty list; any other value is read through ToString.
        if (value == null) return new List<string>();
        var str = value?.ToString() ?? "";
        // All double quotes are removed before splitting, so the text x, "y" ,,z becomes [x, y,
        // z]; empty and blank pieces are dropped.
        var arr = str.Replace("\"", "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrEmpty(x))
            .ToList();
        return arr.ToList();
    }


}
