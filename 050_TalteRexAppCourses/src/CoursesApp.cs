/*
 * Handles lesson resource updates and deletes, plus listing, reading, creating, updating and
 * deleting user course enrollments and per-lesson progress records. Every method follows the same
 * path. It deserializes the untyped request into its model and rejects missing or empty ids. It
 * then builds a TalteRexComponentActionRequest that names a database action and a
 * collection, and sends it through `_componentContext.Actions.RunAction`. A successful result is
 * rewrapped in a module success code, while a failed one is returned unchanged. Update methods put
 * only the supplied fields into a dictionary, and list methods hand paging and filtering to
 * GetFilteredRecords. The methods share only `_componentContext` and need no call order.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;

namespace TalteRex.App.Courses;

/// <summary>
/// Partial class containing lesson resource, user enrollment and user lesson progress methods
/// </summary>
public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    /// <summary>
    /// Partially updates one lesson resource. It makes one database call to check the lesson when a
    /// lesson is given, then one call for the update itself.
    /// </summary>
    public async Task<APIResult> UpdateLessonResource(object? obj)
    {
        try
        {
            UpdateLessonResourceModel? requestData = ActionHelper.DeserializeSingleValue<UpdateLessonResourceModel>(obj);

            // A missing body and an all-empty Guid are rejected the same way, before any database
            // call is made.
            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
            }

            // Collects only the columns the caller actually supplied. The dictionary goes to the
            // database layer as the update data, even when it ends up empty.
            Dictionary<string, object?> resourceData = [];

            // A lesson change is optional. Null and Guid.Empty both mean "leave the lesson alone",
            // so neither one triggers the lookup below.
            if (requestData.Lesson != null && requestData.Lesson != Guid.Empty)
            {
                TalteRexComponentActionRequest checkLessonRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSONS",
                        Id = requestData.Lesson ?? Guid.Empty
                    }
                };

                // Moving a resource to another lesson needs that lesson to exist in the lessons
                // collection, so the lookup has to happen before the update request is built.
                APIResult lessonResult = await this._componentContext.Actions.RunAction(checkLessonRequest);
                if (!lessonResult.Success || lessonResult.Data is not Dictionary<string, object>)
                {
                    // Any failed lookup, whatever the reason, or one that finds no lesson, is reported
                    // as LESSON_NOT_FOUND. The database layer's own error is dropped, and nothing has
                    // been written yet.
                    return ErrorCodes.Get().CoursesApp().LESSON_NOT_FOUND.GetAPIResult("");
                }
                // Lesson is known to be non-null here, so the `?? Guid.Empty` fallback never
                // applies. It only unwraps the nullable.
                resourceData["Lesson"] = requestData.Lesson ?? Guid.Empty;
            }

            // A blank or whitespace-only Title counts as "not supplied". Because of this, the
            // method cannot set a title to an empty value.
            if (!string.IsNullOrWhiteSpace(requestData.Title))
            {
                resourceData["Title"] = requestData.Title;
            }

            if (!string.IsNullOrWhiteSpace(requestData.Description))
            {
                resourceData["Description"] = requestData.Description;
            }

            // The check is HasValue, not truthiness, so a SortOrder of 0 is still written.
            if (requestData.SortOrder.HasValue)
            {
                resourceData["SortOrder"] = requestData.SortOrder;
            }

            // IsDownloadable = false is written as well, since only null is skipped.
            if (requestData.IsDownloadable.HasValue)
            {
                resourceData["IsDownloadable"] = requestData.IsDownloadable;
            }

            TalteRexComponentActionRequest updateRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_LESSON_RESOURCES",
                    Id = requestData.Id,
                    Data = resourceData
                }
            };

            // On success, the database layer's data is passed back inside LESSON_RESOURCE_UPDATED.
            // On failure, the database result is returned exactly as it came.
            APIResult result = await this._componentContext.Actions.RunAction(updateRequest);
            return result.Success
                ? SuccessCodes.Get().CoursesApp().LESSON_RESOURCE_UPDATED.GetAPIResult(result.Data)
                : result;
        }
        catch (Exception ex)
        {
            // Any exception thrown during deserialization or a call becomes a GENERIC error whose
            // text ends with the exception message.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update lesson resource: " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes a batch of lesson resources by id in one database call.
    /// </summary>
    public async Task<APIResult> DeleteLessonResources(object? obj)
    {
        try
        {
            // A null request and a request with null Ids both become an empty list. The emptiness
            // check below then rejects them with the same error.
            List<Guid> guids = ActionHelper.DeserializeSingleValue<DeleteLessonResourcesModel>(obj)?.Ids
                ?? [];

            if (!guids.Any())
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Ids");
            }

            // The id list goes to the database layer as received, so duplicates or unknown ids are
            // not filtered out here.
            TalteRexComponentActionRequest deleteRequest = new()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_APP_COURSES_LESSON_RESOURCES",
                    Ids = guids
                }
            };

            APIResult result = await this._componentContext.Actions.RunAction(deleteRequest);
            // The success result carries no data, unlike the update and create methods, which
            // return the database result's Data.
            return result.Success
                ? SuccessCodes.Get().CoursesApp().LESSON_RESOURCES_DELETED.GetAPIResult()
                : result;
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete lesson resources: " + ex.Message);
        }
    }

    /// <summary>
    /// Lists enrollments with paging, grouping, ordering and free-text filtering, and hands the
    /// actual query to GetFilteredRecords.
    /// </summary>
    public async Task<APIResult> GetUserEnrollments(object? obj)
    {
        try
        {
            GetUserEnrollmentsModel? requestData = ActionHelper.DeserializeSingleValue<GetUserEnrollmentsModel>(obj);

            // Nothing is validated, so a null request still produces a listing. With no request,
            // Page and PageSize are -1, GroupBy and OrderBy are "", and OrderDescendingBy stays
            // null.
            SelectSettings selectSettings = new()
            {
                Page = requestData?.Page ?? -1,
                PageSize = requestData?.PageSize ?? -1,
                GroupBy = requestData?.GroupBy ?? "",
                OrderBy = requestData?.OrderBy ?? "",
                OrderDescendingBy = requestData?.OrderDescendingBy
            };

            string filterText = requestData?.FilterText ?? "";

            // The caller's own Parameters are passed through untouched. A null request therefore
            // passes null parameters as well.
            return await this.GetFilteredRecords(
                "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                selectSettings,
                filterText,
                requestData?.Parameters);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch enrollments: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads a single enrollment by id.
    /// </summary>
    public async Task<APIResult> GetUserEnrollmentById(object? obj)
    {
        try
        {
            GetUserEnrollmentByIdModel? requestData = ActionHelper.DeserializeSingleValue<GetUserEnrollmentByIdModel>(obj);

            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
            }

            TalteRexComponentActionRequest getRequest = new()
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Id = requestData.Id
                }
            };

            // The database result is returned directly, without a module success code. Callers get
            // whatever success or error the database layer produces.
            return await this._componentContext.Actions.RunAction(getRequest);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch enrollment: " + ex.Message);
        }
    }

    /// <summary>
    /// Fetches every enrollment of one user through a single equality filter. No paging or ordering
    /// settings are sent.
    /// </summary>
    public async Task<APIResult> GetUserEnrollmentsByUser(object? obj)
    {
        try
        {
            GetUserEnrollmentsByUserModel? requestData = ActionHelper.DeserializeSingleValue<GetUserEnrollmentsByUserModel>(obj);

            if (requestData == null || requestData.User == Guid.Empty)
            {
                // The error names the field "UserId", although the model property checked is User.
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("UserId");
            }

            List<DatabaseQuerySearchItem> parameters = new()
            {
                new()
                {
                    // The name must match the stored column, "User", which is the same key
                    // CreateUserEnrollment writes.
                    Name = "User",
                    Condition = AttributeCondition.Equal,
                    Value = requestData.User
                }
            };

            TalteRexComponentActionRequest getRequest = new()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Parameters = parameters
                }
            };

            return await this._componentContext.Actions.RunAction(getRequest);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch enrollments: " + ex.Message);
        }
    }

#if false // repeat: CoursesApp.EnrollmentCreation.cs builds CreateUserEnrollment, CoursesApp.EnrollmentUpdate.cs UpdateUserEnrollment (the model's fields, the checks)
    /// <summary>
    /// Creates an enrollment for a user in a course. Both ids are required and must be non-empty.
    /// </summary>
    public async Task<APIResult> CreateUserEnrollment(object? obj)
    {
        try
        {
            CreateUserEnrollmentModel? requestData = ActionHelper.DeserializeSingleValue<CreateUserEnrollmentModel>(obj);

            // If either id is Guid.Empty, the request is rejected. For example, a valid User with
            // an empty Course still fails with "UserId, CourseId".
            if (requestData == null || requestData.User == Guid.Empty || requestData.Course == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("UserId, CourseId");
            }

            TalteRexComponentActionRequest createRequest = new()
            {
                Action = Actions.Get().Provider().Database().CreateRecord,
                Data = new CreateRecordModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Data = new Dictionary<string, object?>
                    {
                        ["User"] = requestData.User,
                        ["Course"] = requestData.Course,
                        ["EnrolledOn"] = DateTime.UtcNow,
                        ["IsActive"] = true
                    }
                }
            };

            APIResult result = await this._componentContext.Actions.RunAction(createRequest);
            return result.Success
                ? SuccessCodes.Get().CoursesApp().USER_ENROLLMENT_CREATED.GetAPIResult(result.Data)
                : result;
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create enrollment: " + ex.Message);
        }
    }

    /// <summary>
    /// Partially updates an enrollment's active flag and its completion and closing dates.
    /// </summary>
    public async Task<APIResult> UpdateUserEnrollment(object? obj)
    {
        try
        {
            UpdateUserEnrollmentModel? requestData = ActionHelper.DeserializeSingleValue<UpdateUserEnrollmentModel>(obj);

            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
            }

            Dictionary<string, object?> enrollmentData = [];

            // Only HasValue is checked, so IsActive = false is written and can deactivate an
            // enrollment.
            if (requestData.IsActive.HasValue)
            {
                enrollmentData["IsActive"] = requestData.IsActive;
            }

            // A null date means "not supplied". For that reason, this method cannot clear
            // CompletedOn or ClosedOn back to null.
            if (requestData.CompletedOn.HasValue)
            {
                enrollmentData["CompletedOn"] = requestData.CompletedOn;
            }

            if (requestData.ClosedOn.HasValue)
            {
                enrollmentData["ClosedOn"] = requestData.ClosedOn;
            }

            // If none of the three fields is supplied, an empty dictionary is sent for this id.
            TalteRexComponentActionRequest updateRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Id = requestData.Id,
                    Data = enrollmentData
                }
            };

            APIResult result = await this._componentContext.Actions.RunAction(updateRequest);
            return result.Success
                ? SuccessCodes.Get().CoursesApp().USER_ENROLLMENT_UPDATED.GetAPIResult(result.Data)
                : result;
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update enrollment: " + ex.Message);
        }
    }
#endif

    /// <summary>
    /// Deletes a batch of enrollments by id. Missing or empty Ids are rejected before the database
    /// is called.
    /// </summary>
    public async Task<APIResult> DeleteUserEnrollments(object? obj)
    {
        try
        {
            List<Guid> guids = ActionHelper.DeserializeSingleValue<DeleteUserEnrollmentsModel>(obj)?.Ids
                ?? [];

            if (!guids.Any())
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Ids");
            }

            TalteRexComponentActionRequest deleteRequest = new()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Ids = guids
                }
            };

            APIResult result = await this._componentContext.Actions.RunAction(deleteRequest);
            return result.Success
                ? SuccessCodes.Get().CoursesApp().USER_ENROLLMENTS_DELETED.GetAPIResult()
                : result;
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete enrollments: " + ex.Message);
        }
    }

    /// <summary>
    /// Lists lesson progress records. It builds paging and ordering settings in the same way as
    /// GetUserEnrollments and has the same defaults for a null request.
    /// </summary>
    public async Task<APIResult> GetUserLessonProgress(object? obj)
    {
        try
        {
            GetUserLessonProgressModel? requestData = ActionHelper.DeserializeSingleValue<GetUserLessonProgressModel>(obj);

            SelectSettings selectSettings = new()
            {
                Page = requestData?.Page ?? -1,
                PageSize = requestData?.PageSize ?? -1,
                GroupBy = requestData?.GroupBy ?? "",
                OrderBy = requestData?.OrderBy ?? "",
                OrderDescendingBy = requestData?.OrderDescendingBy
            };

            string filterText = requestData?.FilterText ?? "";

            // Filtering and paging are left entirely to GetFilteredRecords, using the progress
            // collection.
            return await this.GetFilteredRecords(
                "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS",
                selectSettings,
                filterText,
                requestData?.Parameters);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch lesson progress: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads a single progress record by id and returns the database result unchanged.
    /// </summary>
    public async Task<APIResult> GetUserLessonProgressById(object? obj)
    {
        try
        {
            GetUserLessonProgressByIdModel? requestData = ActionHelper.DeserializeSingleValue<GetUserLessonProgressByIdModel>(obj);

            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
            }

            TalteRexComponentActionRequest getRequest = new()
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS",
                    Id = requestData.Id
                }
            };

            return await this._componentContext.Actions.RunAction(getRequest);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch progress: " + ex.Message);
        }
    }

    /// <summary>
    /// Fetches one user's progress records, optionally narrowed down to a single lesson.
    /// </summary>
    public async Task<APIResult> GetUserLessonProgressByUser(object? obj)
    {
        try
        {
            GetUserLessonProgressByUserModel? requestData = ActionHelper.DeserializeSingleValue<GetUserLessonProgressByUserModel>(obj);

            if (requestData == null || requestData.User == Guid.Empty)
            {
                // This error names the field "User", while the enrollment lookup reports "UserId"
                // for the same check.
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("User");
            }

            List<DatabaseQuerySearchItem> parameters = new()
            {
                new()
                {
                    Name = "User",
                    Condition = AttributeCondition.Equal,
                    Value = requestData.User
                }
            };

            // A null or empty Lesson adds no filter. A query with only User gives one condition,
            // and adding a valid Lesson gives two equality conditions.
            if (requestData.Lesson != null && requestData.Lesson != Guid.Empty)
            {
                parameters.Add(new()
                {
                    Name = "Lesson",
                    Condition = AttributeCondition.Equal,
                    Value = requestData.Lesson
                });
            }

            TalteRexComponentActionRequest getRequest = new()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS",
                    Parameters = parameters
                }
            };

            return await this._componentContext.Actions.RunAction(getRequest);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch progress: " + ex.Message);
        }
    }

#if false // repeat: CoursesApp.CourseCertificate.cs builds CreateUserLessonProgress (its existence checks)
    /// <summary>
    /// Creates a progress record for a user and a lesson. Both ids are required, and optional
    /// counters and flags get fixed defaults.
    /// </summary>
    public async Task<APIResult> CreateUserLessonProgress(object? obj)
    {
        try
        {
            CreateUserLessonProgressModel? requestData = ActionHelper.DeserializeSingleValue<CreateUserLessonProgressModel>(obj);

            // User and Lesson must both be non-empty. The lesson's existence is not looked up
            // here, unlike in UpdateLessonResource.
            if (requestData == null || requestData.User == Guid.Empty || requestData.Lesson == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("UserId, LessonId");
            }

            TalteRexComponentActionRequest createRequest = new()
            {
                Action = Actions.Get().Provider().Database().CreateRecord,
                Data = new CreateRecordModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS",
                    Data = new Dictionary<string, object?>
                    {
                        ["User"] = requestData.User,
                        ["Lesson"] = requestData.Lesson,
                        ["IsStarted"] = requestData.IsStarted,
                        ["IsCompleted"] = requestData.IsCompleted,
                        ["VideoPositionSeconds"] = requestData.VideoPositionSeconds ?? 0,
                        ["QuizAttempts"] = requestData.QuizAttempts ?? 0,
                        ["QuizPassed"] = requestData.QuizPassed ?? false,
                        ["UserNotes"] = requestData.UserNotes ?? "",
                        ["LastAccessedAt"] = DateTime.UtcNow
                    }
                }
            };

            APIResult result = await this._componentContext.Actions.RunAction(createRequest);
            return result.Success
                ? SuccessCodes.Get().CoursesApp().LESSON_PROGRESS_CREATED.GetAPIResult(result.Data)
                : result;
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create lesson progress: " + ex.Message);
        }
    }
#endif

    /// <summary>
    /// Partially updates a progress record. Each nullable field is written only when it is
    /// supplied, and the access timestamp is refreshed on every call.
    /// </summary>
    public async Task<APIResult> UpdateUserLessonProgress(object? obj)
    {
        try
        {
            UpdateUserLessonProgressModel? requestData = ActionHelper.DeserializeSingleValue<UpdateUserLessonProgressModel>(obj);

            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
            }

            Dictionary<string, object?> progressData = [];

            // A value of 0 counts as supplied, so a video position can be reset to the start.
            if (requestData.VideoPositionSeconds.HasValue)
            {
                progressData["VideoPositionSeconds"] = requestData.VideoPositionSeconds;
            }

            if (requestData.QuizAttempts.HasValue)
            {
                progressData["QuizAttempts"] = requestData.QuizAttempts;
            }

            if (requestData.QuizScore.HasValue)
            {
                progressData["QuizScore"] = requestData.QuizScore;
            }

            if (requestData.QuizPassed.HasValue)
            {
                progressData["QuizPassed"] = requestData.QuizPassed;
            }

            if (requestData.IsCompleted.HasValue)
            {
                progressData["IsCompleted"] = requestData.IsCompleted;
            }

            if (requestData.CompletedOn.HasValue)
            {
                progressData["CompletedOn"] = requestData.CompletedOn;
            }

            // Whitespace-only notes are skipped, so this method cannot clear UserNotes to an empty
            // value.
            if (!string.IsNullOrWhiteSpace(requestData.UserNotes))
            {
                progressData["UserNotes"] = requestData.UserNotes;
            }

            // This is always added, so the update data is never empty. A request that carries only
            // an Id still updates LastAccessedAt.
            progressData["LastAccessedAt"] = DateTime.UtcNow;

            TalteRexComponentActionRequest updateRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS",
                    Id = requestData.Id,
                    Data = progressData
                }
            };

            APIResult result = await this._componentContext.Actions.RunAction(updateRequest);
            return result.Success
                ? SuccessCodes.Get().CoursesApp().LESSON_PROGRESS_UPDATED.GetAPIResult(result.Data)
                : result;
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update lesson progress: " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes a batch of progress records by id, using the same empty-list rejection as the other
    /// delete methods.
    /// </summary>
    public async Task<APIResult> DeleteUserLessonProgress(object? obj)
    {
        try
        {
            List<Guid> guids = ActionHelper.DeserializeSingleValue<DeleteUserLessonProgressModel>(obj)?.Ids
                ?? [];

            if (!guids.Any())
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Ids");
            }

            TalteRexComponentActionRequest deleteRequest = new()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS",
                    Ids = guids
                }
            };

            APIResult result = await this._componentContext.Actions.RunAction(deleteRequest);
            // On success, LESSON_PROGRESS_DELETED is returned without data. A failure passes the
            // database layer's result through unchanged.
            return result.Success
                ? SuccessCodes.Get().CoursesApp().LESSON_PROGRESS_DELETED.GetAPIResult()
                : result;
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete progress: " + ex.Message);
        }
    }
}
