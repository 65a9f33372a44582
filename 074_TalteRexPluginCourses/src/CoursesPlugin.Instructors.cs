/*
 * Handles instructor records, the course-to-instructor link rows, and two section reads. Each
 * public method deserializes its request model and rejects missing ids with DATA_NOT_VALID. It
 * then builds one or more database action requests against a fixed collection and runs them
 * through the component context. The outcome is mapped to a plugin success code, or the provider's
 * result is returned. Link rows in OBROVIK_PLUGIN_COURSES_COURSE_INSTRUCTORS carry Course,
 * Instructor and IsLeadInstructor. Assigning checks for an existing pair before inserting, and
 * changing the lead clears the flag for the whole course before setting it on one instructor.
 * Exceptions become a generic error carrying the exception message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Courses.Models;

namespace TalteRex.Plugin.Courses;

public partial class CoursesPlugin : TalteRexPluginBase
{
    /// <summary>
    /// Sends a partial update: only fields supplied in the request go into the dictionary, so
    /// omitted fields keep their stored values. Success returns INSTRUCTOR_UPDATED with the
    /// update's data; a failure is returned as the provider gave it.
    /// </summary>
    public async Task<APIResult> UpdateInstructor(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<UpdateInstructorModel>(obj);

            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
            }

            var instructorData = new Dictionary<string, object>();

            // Text fields are skipped when null, empty or whitespace, so this path cannot set Bio
            // or Credentials to an empty value. ExpertiseArea and IsActive below are skipped only
            // when null.
            if (!string.IsNullOrWhiteSpace(requestData.Bio))
            {
                instructorData["Bio"] = requestData.Bio;
            }

            if (!string.IsNullOrWhiteSpace(requestData.Credentials))
            {
                instructorData["Credentials"] = requestData.Credentials;
            }

            if (requestData.ExpertiseArea != null)
            {
                instructorData["ExpertiseArea"] = requestData.ExpertiseArea;
            }

            if (requestData.IsActive != null)
            {
                instructorData["IsActive"] = requestData.IsActive;
            }

            // SocialLinks is serialized to a JSON string and stored under that key rather than as
            // a nested object. The options tell the serializer to leave out null-valued
            // properties.
            if (requestData?.SocialLinks != null)
            {
                var options = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };
                var socialLinksJson = System.Text.Json.JsonSerializer.Serialize(requestData.SocialLinks ?? new Dictionary<string, string>(), options);
                instructorData["SocialLinks"] = socialLinksJson;
            }

            // If no optional field was supplied, the update is still sent, with an empty data
            // dictionary, for the validated Id.
            var actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_INSTRUCTORS",
                    Id = requestData?.Id ?? Guid.Empty,
                    Data = instructorData
                }
            };

            var result = await _componentContext.Actions.RunAction(actionRequest);

            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().INSTRUCTOR_UPDATED.GetAPIResult(result.Data)
                : result;
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update instructor: " + e.Message);
        }
    }

    /// <summary>
    /// A missing request or a missing Ids list is treated as an empty list and rejected, so the
    /// delete action only runs with at least one id. Rows are deleted only from the instructors
    /// collection. On success INSTRUCTORS_DELETED is returned with no data.
    /// </summary>
    public async Task<APIResult> DeleteInstructors(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<DeleteInstructorsModel>(obj);

            var ids = requestData?.Ids ?? new List<Guid>();

            if (!ids.Any())
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Ids");
            }

            var actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_INSTRUCTORS",
                    Ids = ids
                }
            };

            var result = await _componentContext.Actions.RunAction(actionRequest);

            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().INSTRUCTORS_DELETED.GetAPIResult()
                : result;
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete instructors: " + e.Message);
        }
    }

    /// <summary>
    /// At least one of Course or Instructor must be non-empty, and each non-empty one becomes an
    /// Equal condition. When both are set, both conditions are passed to the query. The provider's
    /// result is returned directly, with no plugin success code.
    /// </summary>
    public async Task<APIResult> GetCourseInstructors(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetCourseInstructorsModel>(obj);

            if (requestData == null || (requestData.Course == Guid.Empty && requestData.Instructor == Guid.Empty))
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Course or Instructor");
            }

            var conditions = new List<DatabaseQuerySearchItem>();
            // Course and Instructor are checked separately, so a request with only Instructor set
            // produces a single Instructor condition.
            if (requestData?.Course != null && requestData?.Course != Guid.Empty)
            {
                conditions.Add(new DatabaseQuerySearchItem
                {
                    Name = "Course",
                    Condition = AttributeCondition.Equal,
                    Value = requestData?.Course
                });
            }

            if (requestData?.Instructor != null && requestData?.Instructor != Guid.Empty)
            {
                conditions.Add(new DatabaseQuerySearchItem
                {
                    Name = "Instructor",
                    Condition = AttributeCondition.Equal,
                    Value = requestData?.Instructor
                });
            }

            var actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_COURSE_INSTRUCTORS",
                    Parameters = conditions
                }
            };

            return await _componentContext.Actions.RunAction(actionRequest);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch course instructors: " + e.Message);
        }
    }

    /// <summary>
    /// Makes one instructor the lead for a course by running two UpdateRecordsByConditions calls on
    /// the link rows. Only the second call's outcome decides whether COURSE_LEAD_INSTRUCTOR_UPDATED
    /// or the provider's result is returned.
    /// </summary>
    public async Task<APIResult> ChangeLeadInstructor(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<ChangeLeadInstructorModel>(obj);

            if (requestData == null || requestData.Course == Guid.Empty || requestData.Instructor == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Course / Instructor");
            }

            var resetRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_COURSE_INSTRUCTORS",
                    Parameters = new List<DatabaseQuerySearchItem> {
                        new DatabaseQuerySearchItem
                        {
                            Name = "Course",
                            Condition = AttributeCondition.Equal,
                            Value = requestData.Course
                        }
                    },
                    Data = new Dictionary<string, object> { { "IsLeadInstructor", false } }
                }
            };

            // This reset sets IsLeadInstructor to false on every link row of the course and must
            // run before the next update; reversed, it would clear the new lead too. Its result is
            // not inspected. If the instructor has no link row for the course, the next update
            // matches no row, and after this reset no row of the course is flagged.
            await _componentContext.Actions.RunAction(resetRequest);

            var setLeadRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_COURSE_INSTRUCTORS",
                    Parameters = new List<DatabaseQuerySearchItem> {
                        new DatabaseQuerySearchItem
                        {
                            Name = "Course",
                            Condition = AttributeCondition.Equal,
                            Value = requestData.Course
                        },
                        new DatabaseQuerySearchItem
                        {
                            Name = "Instructor",
                            Condition = AttributeCondition.Equal,
                            Value = requestData.Instructor
                        }
                    },
                    Data = new Dictionary<string, object> { { "IsLeadInstructor", true } }
                }
            };

            var result = await _componentContext.Actions.RunAction(setLeadRequest);

            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().COURSE_LEAD_INSTRUCTOR_UPDATED.GetAPIResult()
                : result;
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to change lead instructor: " + e.Message);
        }
    }

    /// <summary>
    /// Inserts one link row for a Course/Instructor pair and passes the id from GetCurrentUserId
    /// along with the insert as UserId.
    /// </summary>
    public async Task<APIResult> AssignInstructorToCourse(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<AssignInstructorToCourseModel>(obj);

            if (requestData == null || requestData.Course == Guid.Empty || requestData.Instructor == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Course / Instructor");
            }

            var userId = await GetCurrentUserId();


            var conditions = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Course",
                        Condition = AttributeCondition.Equal,
                        Value = requestData.Course
                    },
                    new DatabaseQuerySearchItem
                    {
                        Name = "Instructor",
                        Condition = AttributeCondition.Equal,
                        Value = requestData.Instructor
                    }
                };

            var checkRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_COURSE_INSTRUCTORS",
                    Parameters = conditions
                }
            };

            var checkResult = await _componentContext.Actions.RunAction(checkRequest);
            // Only a successful lookup with at least one record blocks the insert with
            // INSTRUCTOR_ALREADY_EXISTS. A failed lookup, or Data that is not an enumerable, lets
            // the insert go ahead.
            if (checkResult.Success && checkResult.Data is IEnumerable<object> records && records.Any())
            {
                return ErrorCodes.Get().CoursesPlugin().INSTRUCTOR_ALREADY_EXISTS.GetAPIResult("This instructor is already assigned to the course.");
            }


            // IsLeadInstructor defaults to false. Setting it true here leaves the flag on other
            // instructors of the course untouched; ChangeLeadInstructor is the method that clears
            // it across the course.
            var data = new Dictionary<string, object>
                {
                    { "Course", requestData.Course },
                    { "Instructor", requestData.Instructor },
                    { "IsLeadInstructor", requestData?.IsLeadInstructor ?? false }
                };

            var actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_COURSE_INSTRUCTORS",
                    Data = data,
                    UserId = userId
                }
            };

            var result = await _componentContext.Actions.RunAction(actionRequest);

            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().COURSE_INSTRUCTOR_ASSIGNED.GetAPIResult(result.Data)
                : result;
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to assign instructor: " + e.Message);
        }
    }

    /// <summary>
    /// Deletes the link rows matching both course and instructor, leaving the instructor record
    /// itself in place.
    /// </summary>
    public async Task<APIResult> RemoveCourseInstructor(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<RemoveCourseInstructorModel>(obj);

            if (requestData == null || requestData.Course == Guid.Empty || requestData.Instructor == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Course / Instructor");
            }

            var conditions = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Course",
                        Condition = AttributeCondition.Equal,
                        Value = requestData.Course
                    },
                    new DatabaseQuerySearchItem
                    {
                        Name = "Instructor",
                        Condition = AttributeCondition.Equal,
                        Value = requestData.Instructor
                    }
                };

            var actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_COURSE_INSTRUCTORS",
                    Parameters = conditions
                }
            };

            var result = await _componentContext.Actions.RunAction(actionRequest);

            // A failed delete is wrapped in COURSE_INSTRUCTOR_REMOVE_FAILED with the provider's
            // message, rather than returned as-is as in the update and insert methods.
            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().COURSE_INSTRUCTOR_REMOVED.GetAPIResult()
                : ErrorCodes.Get().CoursesPlugin().COURSE_INSTRUCTOR_REMOVE_FAILED.GetAPIResult(result.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to remove instructor: " + e.Message);
        }
    }

    /// <summary>
    /// Removes every course link row for one instructor, whatever the course. The instructor record
    /// is kept, and failures are wrapped in COURSES_REMOVE_FAILED with the provider's message.
    /// </summary>
    public async Task<APIResult> RemoveAllInstructorCourses(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<RemoveAllInstructorCoursesModel>(obj);

            var instructorId = requestData?.Instructor;
            // Covers both a missing request, which gives null through the null-conditional read,
            // and an explicit empty Guid.
            if (instructorId == null || instructorId == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Instructor");
            }

            var conditions = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Instructor",
                        Condition = AttributeCondition.Equal,
                        Value = instructorId
                    }
                };

            var actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_COURSE_INSTRUCTORS",
                    Parameters = conditions
                }
            };

            var result = await _componentContext.Actions.RunAction(actionRequest);

            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().COURSES_REMOVED_FROM_INSTRUCTOR.GetAPIResult()
                : ErrorCodes.Get().CoursesPlugin().COURSES_REMOVE_FAILED.GetAPIResult(result.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to remove instructor's courses: " + e.Message);
        }
    }

    /// <summary>
    /// Maps the request into SelectSettings and a filter string, then delegates to
    /// GetFilteredRecords for the sections collection. Every field has a fallback, so a null
    /// request still produces a call.
    /// </summary>
    public async Task<APIResult> GetSections(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetSectionsModel>(obj);

            // Missing paging values become -1 and missing grouping or ordering become empty
            // strings. OrderDescendingBy and Parameters are passed on as given, possibly null.
            var selectSettings = new SelectSettings
            {
                Page = requestData?.Page ?? (-1),
                PageSize = requestData?.PageSize ?? (-1),
                GroupBy = requestData?.GroupBy ?? "",
                OrderBy = requestData?.OrderBy ?? "",
                OrderDescendingBy = requestData?.OrderDescendingBy
            };

            var filterText = requestData?.FilterText ?? "";

            return await GetFilteredRecords(
                "OBROVIK_PLUGIN_COURSES_SECTIONS",
                selectSettings,
                filterText,
                requestData?.Parameters
            );
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch sections: " + e.Message);
        }
    }

    /// <summary>
    /// Requires a non-empty Id and returns the provider's GetRecordById result unchanged. Unlike
    /// the existence checks in the enrollment methods, the shape of Data is not checked here, so a
    /// missing section surfaces as whatever that action reports.
    /// </summary>
    public async Task<APIResult> GetSectionById(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetSectionByIdModel>(obj);

            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
            }

            var actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_SECTIONS",
                    Id = requestData.Id
                }
            };

            return await _componentContext.Actions.RunAction(actionRequest);
        }
        catch (Exception e)
        {
            // Exceptions from deserialization or the lookup become a generic error carrying the
            // exception message.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch section: " + e.Message);
        }
    }
}
