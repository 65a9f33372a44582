/*
 * Handles instructor-link removal and course-section reads and writes. Every method takes an
 * untyped request object, turns it into a typed model with ActionHelper, and rejects bad input
 * before any database work. It then builds a TalteRexComponentActionRequest for a
 * database provider action and runs it through _componentContext.Actions.RunAction. The provider's
 * APIResult is either mapped to a success or error code or returned unchanged. The three section
 * write methods invalidate the courses-list cache only after the provider reports success. Any
 * exception, including one thrown during deserialization, is caught and turned into a GENERIC
 * error that carries the exception message.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Enums;
using TalteRex.App.Courses.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalteRex.App.Courses;

public partial class CoursesApp
{

    /// <summary>
    /// Deletes the instructor link records for one course and instructor pair. It uses conditions
    /// rather than record ids, so the caller never needs to know the link record's own id.
    /// </summary>
    public async Task<APIResult> RemoveCourseInstructor(object obj)
    {
        try
        {
            RemoveCourseInstructorModel? requestData = ActionHelper.DeserializeSingleValue<RemoveCourseInstructorModel>(obj);
            // A null model and an empty Guid in either field are both rejected, so no delete is
            // ever sent without a condition on both course and instructor.
            if (requestData == null || requestData.Course == Guid.Empty || requestData.Instructor == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course / Instructor");
            }
            // Both ids go to the link collection as EQUAL conditions. This scopes the delete by
            // course and instructor values instead of by primary key.
            var searchParameters = new List<DatabaseQuerySearchItem>
            {
                new() { Name = "Course", Condition = AttributeCondition.Equal, Value = requestData.Course },
                new() { Name = "Instructor", Condition = AttributeCondition.Equal, Value = requestData.Instructor }
            };
            var action = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                    Parameters = searchParameters
                }
            };
            APIResult result = await _componentContext.Actions.RunAction(action);
            // Success is compared with true explicitly. On failure, the provider's message is
            // passed into COURSE_INSTRUCTOR_REMOVE_FAILED so the caller sees why the delete
            // failed.
            return result.Success == true ? SuccessCodes.Get().CoursesApp().COURSE_INSTRUCTOR_REMOVED.GetAPIResult() : ErrorCodes.Get().CoursesApp().COURSE_INSTRUCTOR_REMOVE_FAILED.GetAPIResult(result.Message);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to remove instructor: {ex.Message}");
        }
    }
    /// <summary>
    /// Deletes every link record that carries the given instructor, whatever the course. The single
    /// condition below is what widens the scope compared with RemoveCourseInstructor.
    /// </summary>
    public async Task<APIResult> RemoveAllInstructorCourses(object obj)
    {
        try
        {
            // The null-conditional operator gives a null Guid? when either the request or its
            // model is null. That case is then treated the same as an empty id.
            Guid? instructor = ActionHelper.DeserializeSingleValue<RemoveAllInstructorCoursesModel>(obj)?.Instructor;
            if (instructor == null || instructor == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Instructor");
            }
            // Only the Instructor condition is sent. For example, an instructor linked to three
            // courses loses all three links in one call.
            var searchParameters = new List<DatabaseQuerySearchItem>
            {
                new() { Name = "Instructor", Condition = AttributeCondition.Equal, Value = instructor }
            };
            var action = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                    Parameters = searchParameters
                }
            };
            APIResult result = await _componentContext.Actions.RunAction(action);
            return result.Success == true ? SuccessCodes.Get().CoursesApp().COURSES_REMOVED_FROM_INSTRUCTOR.GetAPIResult() : ErrorCodes.Get().CoursesApp().COURSES_REMOVE_FAILED.GetAPIResult(result.Message);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to remove instructor's courses: {ex.Message}");
        }
    }
    public async Task<APIResult> GetSections(object obj)
    {
        try
        {
            GetSectionsModel? requestData = ActionHelper.DeserializeSingleValue<GetSectionsModel>(obj);
            // No validation happens here: a missing request still produces a query. Page and
            // PageSize fall back to -1, GroupBy and OrderBy to empty strings, and
            // OrderDescendingBy stays null. These values are handed unchanged to
            // GetFilteredRecords.
            var settings = new SelectSettings
            {
                Page = requestData?.Page ?? -1,
                PageSize = requestData?.PageSize ?? -1,
                GroupBy = requestData?.GroupBy ?? "",
                OrderBy = requestData?.OrderBy ?? "",
                OrderDescendingBy = requestData?.OrderDescendingBy
            };

            // The filter text defaults to an empty string. Parameters is passed through even when
            // it is null, so GetFilteredRecords must accept a null parameter list.
            string filterText = requestData?.FilterText ?? "";

            return await GetFilteredRecords(
                "OBROVIK_APP_COURSES_SECTIONS",
                settings,
                filterText,
                requestData?.Parameters);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch sections: {ex.Message}");
        }
    }
    public async Task<APIResult> GetSectionById(object obj)
    {
        try
        {
            GetSectionByIdModel? requestData = ActionHelper.DeserializeSingleValue<GetSectionByIdModel>(obj);
            // The request must carry a non-empty section id. A lookup for a non-existent id is
            // left to the provider, whose result is returned unchanged below.
            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
            }
            var action = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_SECTIONS",
                    Id = requestData.Id
                }
            };
            return await _componentContext.Actions.RunAction(action);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch section: {ex.Message}");
        }
    }

    public async Task<APIResult> GetSectionsByCourseId(object obj)
    {
        try
        {
            // Returns every section of one course in a single unpaged query, with no sorting
            // requested. The provider's APIResult goes back to the caller as is.
            GetSectionsByCourseIdModel? requestData = ActionHelper.DeserializeSingleValue<GetSectionsByCourseIdModel>(obj);
            if (requestData == null || requestData.Course == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course");
            }
            // Get course sections
            var action = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_SECTIONS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new() { Name = "Course", Condition = AttributeCondition.Equal, Value = requestData.Course }
                    }
                }
            };
            return await _componentContext.Actions.RunAction(action);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch section: {ex.Message}");
        }
    }
    /// <summary>
    /// Runs its steps in a fixed order: validate the course id and title, resolve the current user,
    /// confirm the course exists, normalize the content status, build the record, insert it, then
    /// invalidate the cache. Each check returns early, so nothing is written when any earlier step
    /// fails.
    /// </summary>
    public async Task<APIResult> CreateSection(object obj)
    {
        try
        {
            CreateSectionModel? requestData = ActionHelper.DeserializeSingleValue<CreateSectionModel>(obj);
            if (requestData == null || requestData.Course == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course");
            }
            if (string.IsNullOrWhiteSpace(requestData.Title))
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Title");
            }
            // The user id is stored with the inserted record through InsertRecordModel.UserId. An
            // empty Guid means no current user, and the method stops with USER_NOT_FOUND.
            Guid userId = await GetCurrentUserId();
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("");
            }
            // Verify course exists
            var checkCourseAction = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_COURSES",
                    Id = requestData.Course
                }
            };
            // A failed lookup, or one that finds no course, is COURSE_NOT_FOUND. The course data
            // itself is discarded, and the provider's message is replaced by an empty label.
            APIResult courseResult = await _componentContext.Actions.RunAction(checkCourseAction);
            if (courseResult.Success == false || courseResult.Data is not Dictionary<string, object>)
            {
                return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult("");
            }
            string contentStatus;
            // ContentStatus is required on create. A null value throws an ArgumentException inside
            // the try, so it ends in the same DATA_NOT_VALID result as an ArgumentException raised
            // by NormalizeEnum.
            try
            {
                contentStatus = CourseEnums.NormalizeEnum<CourseEnums.ContentStatus>(
                    requestData.ContentStatus ?? throw new ArgumentException("Content Status is required"));
            }
            catch (ArgumentException ex)
            {
                // The exception is written to the console, but the caller only gets DATA_NOT_VALID
                // with an empty label, not the exception text.
                Console.WriteLine($"[Error] {ex}");
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("");
            }
            // Prepare section data
            var sectionData = new Dictionary<string, object>
            {
                { "Course", requestData.Course },
                { "Title", requestData.Title },
                { "Description", requestData?.Description ?? "" },
                { "ContentStatus",contentStatus },
                { "TotalDurationMinutes", requestData?.TotalDurationMinutes ?? 0 },
                { "TotalLessons", requestData?.TotalLessons ?? 0 },
                { "IsPreview", requestData?.IsPreview ?? false },
                { "IsRequired", requestData?.IsRequired ?? true }
            };
            // SortOrder is written only when it is present and not negative. A value of 3 is
            // stored as 3, while null or -1 leaves the key out of the record entirely.
            if (requestData?.SortOrder != null && requestData?.SortOrder >= 0)
            {
                sectionData.Add("SortOrder", requestData?.SortOrder ?? 0);
            }
            var action = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_APP_COURSES_SECTIONS",
                    Data = sectionData,
                    UserId = userId
                }
            };
            APIResult result = await _componentContext.Actions.RunAction(action);
            if (result.Success)
            {
                await InvalidateCoursesListCacheAsync();
            }
            // On success the provider's Data is wrapped in SECTION_CREATED. On failure the
            // provider's own result is returned unchanged instead of a section-specific error.
            return result.Success ? SuccessCodes.Get().CoursesApp().SECTION_CREATED.GetAPIResult(result.Data) : result;
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to create section: {ex.Message}");
        }
    }
    public async Task<APIResult> UpdateSection(object obj)
    {
        try
        {
            // Applies a partial update: only supplied fields go into sectionData. Null values and
            // blank strings are skipped, so a field the caller leaves out can never clear a stored
            // value. For example, a request with only Id and IsPreview false changes IsPreview
            // alone.
            UpdateSectionModel? requestData = ActionHelper.DeserializeSingleValue<UpdateSectionModel>(obj);
            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
            }
            var sectionData = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(requestData.Title))
                sectionData["Title"] = requestData.Title;
            // A course change is checked for existence only when a non-empty course is given.
            // Here, unlike on create, the provider's message is forwarded with COURSE_NOT_FOUND.
            if (requestData.Course != null && requestData.Course != Guid.Empty)
            {
                var checkCourseAction = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSES",
                        Id = requestData.Course ?? Guid.Empty
                    }
                };
                APIResult courseResult = await _componentContext.Actions.RunAction(checkCourseAction);
                if (courseResult.Success == false || courseResult.Data is not Dictionary<string, object>)
                {
                    return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult(courseResult.Message);
                }
                sectionData["Course"] = requestData.Course;
            }
            if (!string.IsNullOrWhiteSpace(requestData.Description))
                sectionData["Description"] = requestData.Description;
            // Any non-null SortOrder is written, negatives included, because no range check is
            // applied on update.
            if (requestData.SortOrder != null)
                sectionData["SortOrder"] = requestData.SortOrder;
            // A blank ContentStatus is skipped, so the throw inside the null-coalescing expression
            // cannot fire here. Only a value that NormalizeEnum rejects leads to DATA_NOT_VALID.
            if (!string.IsNullOrWhiteSpace(requestData.ContentStatus))
            {
                try
                {
                    sectionData["ContentStatus"] = CourseEnums.NormalizeEnum<CourseEnums.ContentStatus>(
                    requestData.ContentStatus ?? throw new ArgumentException("Content Status is required"));
                }
                catch (ArgumentException ex)
                {
                    Console.WriteLine($"[Error] {ex}");
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("");
                }
            }
            if (requestData.TotalDurationMinutes != null)
                sectionData["TotalDurationMinutes"] = requestData.TotalDurationMinutes;
            if (requestData.TotalLessons != null)
                sectionData["TotalLessons"] = requestData.TotalLessons;
            if (requestData.IsPreview != null)
                sectionData["IsPreview"] = requestData.IsPreview;
            if (requestData.IsRequired != null)
                sectionData["IsRequired"] = requestData.IsRequired;
            // The update targets the section by Id even when sectionData is empty. Whether the
            // section exists is decided only by the provider's result.
            var action = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_SECTIONS",
                    Id = requestData.Id,
                    Data = sectionData
                }
            };
            APIResult result = await _componentContext.Actions.RunAction(action);
            if (result.Success)
            {
                await InvalidateCoursesListCacheAsync();
            }
            // A successful update returns the provider's Data inside SECTION_UPDATED. A failed
            // update returns the provider's result as is.
            return result.Success ? SuccessCodes.Get().CoursesApp().SECTION_UPDATED.GetAPIResult(result.Data) : result;
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to update section: {ex.Message}");
        }
    }
    public async Task<APIResult> DeleteSections(object obj)
    {
        try
        {
            DeleteSectionsModel? requestData = ActionHelper.DeserializeSingleValue<DeleteSectionsModel>(obj);
            // A missing request or a null list becomes an empty list, so Any() never runs on null
            // and an empty request is rejected as invalid Ids.
            List<Guid> ids = requestData?.Ids ?? new List<Guid>();
            if (!ids.Any())
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Ids");
            }
            // The ids are passed exactly as received: duplicates are not removed and ids that
            // match no record are not checked first.
            var action = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_APP_COURSES_SECTIONS",
                    Ids = ids
                }
            };
            APIResult result = await _componentContext.Actions.RunAction(action);
            if (result.Success)
            {
                await InvalidateCoursesListCacheAsync();
            }
            // Unlike create and update, a successful delete returns SECTIONS_DELETED with no data
            // payload.
            return result.Success ? SuccessCodes.Get().CoursesApp().SECTIONS_DELETED.GetAPIResult() : result;
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to delete sections: {ex.Message}");
        }
    }
}
