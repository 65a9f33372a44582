/*
 * Manages two database collections for the courses app: the links between instructors and courses,
 * and the sections that belong to a course. Each public method deserializes its untyped argument
 * into a request model and rejects missing or empty ids. It then builds one or more database
 * action requests for the fixed collection name and runs them through
 * _componentContext.Actions.RunAction. Provider failures are either passed through unchanged or
 * mapped to a courses-app error code, and successes are wrapped in a success code. Any exception,
 * including one thrown during deserialization, is turned into a GENERIC error that carries the
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Enums;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp : TalteRexAppBase, ICoursesApp
    {
        /// <summary>
        /// Makes one instructor the lead of a course in two separate update actions. The first
        /// clears IsLeadInstructor on every mapping of the course, and the second sets it on the
        /// single Course+Instructor match. This order leaves at most the requested instructor
        /// flagged. Because the actions run independently, a failing second update is returned
        /// after the first has already cleared the flags.
        /// </summary>
        public async Task<APIResult> ChangeLeadInstructor(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<ChangeLeadInstructorModel>(obj);

                // Both ids are required, and a null model is rejected too, so no database action
                // runs on bad input.
                if (requestData == null || requestData.Course == System.Guid.Empty || requestData.Instructor == System.Guid.Empty)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Course / Instructor");
                }

                // 1. Unset lead instructor for all instructors of this course
                var unsetCommand = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                    Data = new UpdateRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.Equals, Value = requestData.Course }
                        },
                        Data = new Dictionary<string, object>
                        {
                            ["IsLeadInstructor"] = false
                        }
                    }
                };
                APIResult unsetResult = await _componentContext.Actions.RunAction(unsetCommand);
                // A failed clear step is returned as the provider produced it, and the set step is
                // never attempted.
                if (!unsetResult.Success)
                {
                    return unsetResult;
                }

                // 2. Set lead instructor for the requested instructor
                var setCommand = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                    Data = new UpdateRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.Equals, Value = requestData.Course },
                            new DatabaseQuerySearchItem { Name = "Instructor", Condition = AttributeCondition.Equals, Value = requestData.Instructor }
                        },
                        Data = new Dictionary<string, object>
                        {
                            ["IsLeadInstructor"] = true
                        }
                    }
                };
                
                APIResult result = await _componentContext.Actions.RunAction(setCommand);
                
                // Success carries no payload; a failed set step is passed through as the raw
                // provider result.
                return result.Success ? CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).COURSE_LEAD_INSTRUCTOR_UPDATED.GetAPIResult() : result;
            }
            catch (System.Exception ex)
            {
                // Covers exceptions from deserialization and from either RunAction call alike.
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"Failed to change lead instructor: {ex.Message}");
            }
        }

        /// <summary>
        /// Inserts a Course+Instructor mapping after a lookup for an existing one. The lookup and
        /// the insert are separate actions.
        /// </summary>
        public async Task<APIResult> AssignInstructorToCourse(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<AssignInstructorToCourseModel>(obj);

                if (requestData == null || requestData.Course == System.Guid.Empty || requestData.Instructor == System.Guid.Empty)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Course / Instructor");
                }

                // The id is passed as UserId on the insert record and is not itself validated in
                // this method.
                var userId = await GetCurrentUserId();

                // These two equality conditions define what counts as the same mapping for the
                // duplicate lookup.
                var searchConditions = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.Equals, Value = requestData.Course },
                    new DatabaseQuerySearchItem { Name = "Instructor", Condition = AttributeCondition.Equals, Value = requestData.Instructor }
                };

                // Check whether this instructor-course mapping already exists
                var existingCommand = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                        Parameters = searchConditions
                    }
                };
                APIResult existingResult = await _componentContext.Actions.RunAction(existingCommand);
                // A duplicate is reported only when the lookup succeeded, its Data is an
                // IEnumerable<object>, and that sequence has at least one item. A failed lookup,
                // or Data of any other shape, falls through to the insert. For example,
                // Success=true with an empty list proceeds to insert, and Success=false also
                // proceeds.
                if (existingResult.Success && existingResult.Data is IEnumerable<object> existingItems && System.Linq.Enumerable.Any(existingItems))
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).INSTRUCTOR_ALREADY_EXISTS.GetAPIResult("This instructor is already assigned to the course.");
                }

                var data = new Dictionary<string, object>
                {
                    { "Course", requestData.Course },
                    { "Instructor", requestData.Instructor },
                    { "IsLeadInstructor", requestData?.IsLeadInstructor ?? false }
                };

                var command = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                        Data = data,
                        UserId = userId
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(command);
                
                // The insert result's Data is forwarded inside the success code, so the caller
                // receives whatever the provider returned for the new record.
                return result.Success ? CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).COURSE_INSTRUCTOR_ASSIGNED.GetAPIResult(result.Data) : result;
            }
            catch (System.Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"Failed to assign instructor: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes every mapping that matches both the course and the instructor, so repeated
        /// mappings for the same pair are removed together.
        /// </summary>
        public async Task<APIResult> RemoveCourseInstructor(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<RemoveCourseInstructorModel>(obj);

                if (requestData == null || requestData.Course == System.Guid.Empty || requestData.Instructor == System.Guid.Empty)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Course / Instructor");
                }

                var searchConditions = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.Equals, Value = requestData.Course },
                    new DatabaseQuerySearchItem { Name = "Instructor", Condition = AttributeCondition.Equals, Value = requestData.Instructor }
                };

                var command = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                    Data = new DeleteRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                        Parameters = searchConditions
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(command);

                // Unlike the other methods here, a failure is not passed through: it becomes
                // COURSE_INSTRUCTOR_REMOVE_FAILED carrying only the provider's message.
                return result.Success ? CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).COURSE_INSTRUCTOR_REMOVED.GetAPIResult() : CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).COURSE_INSTRUCTOR_REMOVE_FAILED.GetAPIResult(result.Message);
            }
            catch (System.Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"Failed to remove instructor: {ex.Message}");
            }
        }

        public async Task<APIResult> RemoveAllInstructorCourses(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<RemoveAllInstructorCoursesModel>(obj);
                // The null-conditional access makes instructorId a nullable Guid, which is null
                // when the model itself is null.
                var instructorId = requestData?.Instructor;

                // Null and Guid.Empty are both rejected, so the delete below never runs without a
                // concrete instructor.
                if (instructorId == null || instructorId == System.Guid.Empty)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Instructor");
                }

                // The only condition is Instructor, so the delete removes this instructor's
                // mappings across all courses at once.
                var searchConditions = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { Name = "Instructor", Condition = AttributeCondition.Equals, Value = instructorId }
                };

                var command = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                    Data = new DeleteRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                        Parameters = searchConditions
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(command);

                // A failure is mapped to COURSES_REMOVE_FAILED with the provider message, in the
                // same way as RemoveCourseInstructor.
                return result.Success ? CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).COURSES_REMOVED_FROM_INSTRUCTOR.GetAPIResult() : CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).COURSES_REMOVE_FAILED.GetAPIResult(result.Message);
            }
            catch (System.Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"Failed to remove instructor's courses: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds paging and ordering settings from an optional request and delegates the section
        /// query to GetFilteredRecords.
        /// </summary>
        public async Task<APIResult> GetSections(object obj)
        {
            try
            {
                GetSectionsModel requestData = ActionHelper.DeserializeSingleValue<GetSectionsModel>(obj);

                // A null model or missing fields fall back to -1 for Page and PageSize and to
                // empty strings for GroupBy and OrderBy. OrderDescendingBy has no fallback and may
                // stay null.
                SelectSettings settings = new SelectSettings
                {
                    Page        = requestData?.Page     ?? -1,
                    PageSize    = requestData?.PageSize ?? -1,
                    GroupBy     = requestData?.GroupBy  ?? "",
                    OrderBy     = requestData?.OrderBy  ?? "",
                    OrderDescendingBy = requestData?.OrderDescendingBy
                };
                // A missing filter text becomes an empty string, while Parameters is forwarded
                // as-is, possibly null.
                return await GetFilteredRecords("OBROVIK_APP_COURSES_SECTIONS", settings, requestData?.FilterText ?? "", requestData?.Parameters);
            }
            catch (Exception e)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"Failed to fetch sections: {e.Message}");
            }
        }

        public async Task<APIResult> GetSectionById(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetSectionByIdModel>(obj);
                // A null model and an empty id are treated as the same invalid input.
                if (requestData == null || requestData.Id == Guid.Empty)
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id");

                TalteRexComponentActionRequest command = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel { Collection = "OBROVIK_APP_COURSES_SECTIONS", Id = requestData.Id }
                };

                // The provider result is returned directly, without a success code wrapper, so a
                // lookup failure surfaces as the provider reported it.
                return await _componentContext.Actions.RunAction(command);
            }
            catch (Exception e)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"Failed to fetch section: {e.Message}");
            }
        }

        /// <summary>
        /// Returns all sections whose Course field equals the given id, with no paging or ordering
        /// applied.
        /// </summary>
        public async Task<APIResult> GetSectionsByCourseId(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetSectionsByCourseIdModel>(obj);
                if (requestData == null || requestData.Course == Guid.Empty)
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Course");

                TalteRexComponentActionRequest command = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_SECTIONS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.Equals, Value = requestData.Course }
                        }
                    }
                };

                // As with GetSectionById, the raw provider result is returned.
                return await _componentContext.Actions.RunAction(command);
            }
            catch (Exception e)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"Failed to fetch section: {e.Message}");
            }
        }

        /// <summary>
        /// Validates a new section, confirms the caller and the parent course, normalizes the
        /// content status, then inserts the record. Each check returns early, so later steps never
        /// run on an earlier failure.
        /// </summary>
        public async Task<APIResult> CreateSection(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<CreateSectionModel>(obj);
                if (requestData == null || requestData.Course == Guid.Empty)
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Course");
                // A title of only whitespace is rejected in the same way as a null or empty one.
                if (string.IsNullOrWhiteSpace(requestData.Title))
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Title");


                Guid userId = await GetCurrentUserId();
                // An empty user id ends the request before any database action is run.
                if (userId == Guid.Empty)
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult("");

                TalteRexComponentActionRequest courseCommand = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel { Collection = "OBROVIK_APP_COURSES_COURSES", Id = requestData.Course }
                };
                var courseCheck = await _componentContext.Actions.RunAction(courseCommand);
                // Any failure of the course lookup, whatever its cause, is reported as
                // COURSE_NOT_FOUND, and the provider's message is dropped.
                if (!courseCheck.Success)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).COURSE_NOT_FOUND.GetAPIResult("");
                }

                string contentStatus;
                try
                {
                    // The throw expression turns a null ContentStatus into an ArgumentException.
                    // The inner catch turns that exception, or any ArgumentException raised while
                    // normalizing, into DATA_NOT_VALID with its message. Such errors never reach
                    // the outer GENERIC handler.
                    contentStatus = CourseEnums.NormalizeEnum<CourseEnums.ContentStatus>(requestData.ContentStatus ?? throw new ArgumentException("Content Status is required"));
                }
                catch (ArgumentException ex)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(ex.Message);
                }

                // Optional fields get fixed defaults: an empty Description, zero duration and
                // lesson counts, IsPreview false, and IsRequired true. The stored ContentStatus is
                // the normalized string, not the raw input.
                var data = new Dictionary<string, object>
                {
                    { "Course", requestData.Course }, { "Title", requestData.Title },
                    { "Description", requestData?.Description ?? "" },
                    { "ContentStatus", contentStatus },
                    { "TotalDurationMinutes", requestData?.TotalDurationMinutes ?? 0 },
                    { "TotalLessons", requestData?.TotalLessons ?? 0 },
                    { "IsPreview", requestData?.IsPreview ?? false },
                    { "IsRequired", requestData?.IsRequired ?? true }
                };
                // SortOrder is written only when it has a value of zero or more. For example, 3 is
                // stored, while null or -1 leaves the key out of the inserted record.
                if (requestData.SortOrder.HasValue && requestData.SortOrder >= 0) data.Add("SortOrder", requestData.SortOrder);


                TalteRexComponentActionRequest command = new()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel { Collection = "OBROVIK_APP_COURSES_SECTIONS", Data = data, UserId = userId }
                };

                var result = await _componentContext.Actions.RunAction(command);
                // The insert result's Data is forwarded inside SECTION_CREATED; a failed insert is
                // passed through unchanged.
                return result.Success ? CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).SECTION_CREATED.GetAPIResult(result.Data) : result;
            }
            catch (Exception e)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"Failed to create section: {e.Message}");
            }
        }
    }
}
