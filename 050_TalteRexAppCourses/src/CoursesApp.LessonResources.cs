using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp : TalteRexAppBase, ICoursesApp
    {
        #region Lesson Resources

        /// <summary>
        /// Paged or filtered listing of lesson resources. A missing or undeserializable body is not
        /// an error. Paging falls back to -1, and grouping, ordering and filter text fall back to
        /// empty strings, which are passed on to GetFilteredRecords as they are.
        /// </summary>
        public async Task<APIResult> GetLessonResources(object obj)
        {
            try
            {
                GetLessonResourcesModel? model = ActionHelper.DeserializeSingleValue<GetLessonResourcesModel>(obj);
                SelectSettings selectSettings = new()
                {
                    Page = model?.Page ?? -1,
                    PageSize = model?.PageSize ?? -1,
                    GroupBy = model?.GroupBy ?? "",
                    OrderBy = model?.OrderBy ?? "",
                    OrderDescendingBy = model?.OrderDescendingBy
                };

                // model?.Parameters may be null when no body was given. GetFilteredRecords
                // receives it unchanged.
                return await GetFilteredRecords("OBROVIK_APP_COURSES_LESSON_RESOURCES", selectSettings, model?.FilterText ?? "", model?.Parameters);
            }
            catch (Exception ex)
            {
                // Every exception becomes a GENERIC error result with the exception message
                // appended, so callers always get an APIResult and never a thrown exception.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch lesson resources: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns every resource whose Lesson equals the given id. The request goes straight to
        /// GetRecords with no paging, so the whole match set comes back.
        /// </summary>
        public async Task<APIResult> GetLessonResourcesByLessonId(object obj)
        {
            try
            {
                GetLessonResourcesByLessonIdModel? model = ActionHelper.DeserializeSingleValue<GetLessonResourcesByLessonIdModel>(obj);
                // Guid.Empty is treated like a missing lesson, so the query is never run with an
                // empty id.
                if (model == null || model.Lesson == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");

                List<DatabaseQuerySearchItem> dbQueryParameters =
                [
                    new DatabaseQuerySearchItem
                    {
                        Name = "Lesson",
                        Condition = AttributeCondition.Equal,
                        Value = model.Lesson
                    }
                ];

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_RESOURCES",
                        Parameters = dbQueryParameters
                    }
                };

                return await _componentContext.Actions.RunAction(request);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch lesson resources: " + ex.Message);
            }
        }

#if false // repeat: the build takes it from CoursesApp.cs (enrollments and progress after the models: CoursesApp.EnrollmentCreation.cs, CoursesApp.EnrollmentUpdate.cs, CoursesApp.CourseCertificate.cs)
        public async Task<APIResult> UpdateLessonResource(object obj)
        {
            try
            {
                UpdateLessonResourceModel? requestData = ActionHelper.DeserializeSingleValue<UpdateLessonResourceModel>(obj);
                if (requestData == null || requestData.Id == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");

                // Built up field by field below. If the request carries nothing usable, it stays
                // empty and the update is still sent with no fields.
                Dictionary<string, object?> resourceData = [];

                // A Lesson is only written after a lookup in the lessons collection succeeds, so a
                // resource is never pointed at a lesson id that the database provider cannot find.
                // Null and Guid.Empty both mean "leave the lesson unchanged", not "clear it".
                if (requestData.Lesson != null && requestData.Lesson != Guid.Empty)
                {
                    TalteRexComponentActionRequest lessonRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel
                        {
                            Collection = "OBROVIK_APP_COURSES_LESSONS",
                            Id = requestData.Lesson ?? Guid.Empty
                        }
                    };
                    // Any failed lookup, or one that finds no lesson, is reported as LESSON_NOT_FOUND,
                    // whatever the provider's own error was, and the update below never runs.
                    APIResult lessonResult = await _componentContext.Actions.RunAction(lessonRequest);
                    if (!lessonResult.Success || lessonResult.Data is not Dictionary<string, object>)
                        return ErrorCodes.Get().CoursesApp().LESSON_NOT_FOUND.GetAPIResult();

                    resourceData["Lesson"] = requestData.Lesson ?? Guid.Empty;
                }

                // Blank or whitespace-only Title and Description are skipped rather than written.
                // Through this method a text field can be replaced but never cleared.
                if (!string.IsNullOrWhiteSpace(requestData.Title)) resourceData["Title"] = requestData.Title;
                if (!string.IsNullOrWhiteSpace(requestData.Description)) resourceData["Description"] = requestData.Description;
                // Nullable fields are copied only when present, so a partial request changes just
                // the fields it carries. For example, { Id, SortOrder = 3 } updates SortOrder
                // alone.
                if (requestData.SortOrder != null) resourceData["SortOrder"] = requestData.SortOrder;
                if (requestData.IsDownloadable != null) resourceData["IsDownloadable"] = requestData.IsDownloadable;

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_RESOURCES",
                        Id = requestData.Id,
                        Data = resourceData
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                // The success code wraps the provider's data. On failure the provider's own result
                // is returned unchanged.
                return result.Success ? SuccessCodes.Get().CoursesApp().LESSON_RESOURCE_UPDATED.GetAPIResult(result.Data) : result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update lesson resource: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes all the given ids in one provider call. A null body, a null list and an empty
        /// list are all rejected the same way before anything is sent.
        /// </summary>
        public async Task<APIResult> DeleteLessonResources(object obj)
        {
            try
            {
                DeleteLessonResourcesModel? model = ActionHelper.DeserializeSingleValue<DeleteLessonResourcesModel>(obj);
                List<Guid> guids = model?.Ids ?? [];
                // Guarding here keeps DeleteRecordsByIds from ever receiving an empty id list.
                if (!guids.Any())
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Ids");

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_RESOURCES",
                        Ids = guids
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                // The success result carries no data, so callers cannot tell from it how many
                // records were actually removed.
                return result.Success ? SuccessCodes.Get().CoursesApp().LESSON_RESOURCES_DELETED.GetAPIResult() : result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete lesson resources: " + ex.Message);
            }
        }
#endif

        #endregion Lesson Resources

        #region User Enrollments

#if false // repeat: the build takes it from CoursesApp.cs (enrollments and progress after the models: CoursesApp.EnrollmentCreation.cs, CoursesApp.EnrollmentUpdate.cs, CoursesApp.CourseCertificate.cs)
        public async Task<APIResult> GetUserEnrollments(object obj)
        {
            try
            {
                GetUserEnrollmentsModel? model = ActionHelper.DeserializeSingleValue<GetUserEnrollmentsModel>(obj);
                SelectSettings selectSettings = new()
                {
                    Page = model?.Page ?? -1,
                    PageSize = model?.PageSize ?? -1,
                    GroupBy = model?.GroupBy ?? "",
                    OrderBy = model?.OrderBy ?? "",
                    OrderDescendingBy = model?.OrderDescendingBy
                };

                return await GetFilteredRecords("OBROVIK_APP_COURSES_USER_ENROLLMENTS", selectSettings, model?.FilterText ?? "", model?.Parameters);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch enrollments: " + ex.Message);
            }
        }

        public async Task<APIResult> GetUserEnrollmentById(object obj)
        {
            try
            {
                GetUserEnrollmentByIdModel? model = ActionHelper.DeserializeSingleValue<GetUserEnrollmentByIdModel>(obj);
                if (model == null || model.Id == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                        Id = model.Id
                    }
                };

                return await _componentContext.Actions.RunAction(request);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch enrollment: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists all enrollments for one user, without paging. The error label says "UserId"
        /// although the field is named User.
        /// </summary>
        public async Task<APIResult> GetUserEnrollmentsByUser(object obj)
        {
            try
            {
                GetUserEnrollmentsByUserModel? model = ActionHelper.DeserializeSingleValue<GetUserEnrollmentsByUserModel>(obj);
                if (model == null || model.User == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("UserId");

                List<DatabaseQuerySearchItem> dbQueryParameters =
                [
                    new DatabaseQuerySearchItem
                    {
                        Name = "User",
                        Condition = AttributeCondition.Equal,
                        Value = model.User
                    }
                ];

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                        Parameters = dbQueryParameters
                    }
                };

                return await _componentContext.Actions.RunAction(request);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch enrollments: " + ex.Message);
            }
        }

        /// <summary>
        /// Inserts one enrollment. Course, User, Batch, CourseCode and EnrollmentNumber must all be
        /// set, while payment and status fields may be null and are stored as null.
        /// </summary>
        public async Task<APIResult> CreateUserEnrollment(object obj)
        {
            try
            {
                CreateUserEnrollmentModel? requestData = ActionHelper.DeserializeSingleValue<CreateUserEnrollmentModel>(obj);
                // A body that does not deserialize gets INVALID_REQUEST. A body with missing
                // fields gets DATA_NOT_VALID below.
                if (requestData == null)
                    return ErrorCodes.Get().Generic().INVALID_REQUEST.GetAPIResult("Enrollment data is required");

                if (string.IsNullOrWhiteSpace(requestData.CourseCode) || requestData.Course == Guid.Empty ||
                    requestData.User == Guid.Empty || string.IsNullOrWhiteSpace(requestData.EnrollmentNumber) ||
                    requestData.Batch == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course, User, CourseCode, EnrollmentNumber and Batch are required");

                Dictionary<string, object?> enrollmentData = new()
                {
                    { "Course", requestData.Course },
                    { "User", requestData.User },
                    { "CourseCode", requestData.CourseCode },
                    { "EnrollmentNumber", requestData.EnrollmentNumber },
                    { "Batch", requestData.Batch },
                    { "EnrollmentStatus", requestData.EnrollmentStatus },
                    { "PaymentStatus", requestData.PaymentStatus },
                    { "AmountPaid", requestData.AmountPaid },
                    { "PaymentReference", requestData.PaymentReference },
                    { "ProgressPercentage", requestData.ProgressPercentage ?? 0 },
                    { "CompletedLessons", requestData.CompletedLessons ?? 0 },
                    { "EnrolledAt", requestData.EnrolledAt ?? DateTime.UtcNow },
                    { "ExpiresAt", requestData.ExpiresAt }
                };

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                        Record = enrollmentData
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                return result.Success ? SuccessCodes.Get().CoursesApp().USER_ENROLLMENT_CREATED.GetAPIResult(result.Data) : result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create enrollment: " + ex.Message);
            }
        }

        /// <summary>
        /// Partial update of an enrollment. Course and User are not among the copied fields, so
        /// this method cannot move an enrollment to another course or user.
        /// </summary>
        public async Task<APIResult> UpdateUserEnrollment(object obj)
        {
            try
            {
                UpdateUserEnrollmentModel? requestData = ActionHelper.DeserializeSingleValue<UpdateUserEnrollmentModel>(obj);
                if (requestData == null || requestData.Id == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");

                Dictionary<string, object?> enrollmentData = [];

                if (!string.IsNullOrWhiteSpace(requestData.CourseCode)) enrollmentData["CourseCode"] = requestData.CourseCode;
                if (!string.IsNullOrWhiteSpace(requestData.EnrollmentNumber)) enrollmentData["EnrollmentNumber"] = requestData.EnrollmentNumber;
                // Null and Guid.Empty both leave Batch unchanged, so Batch cannot be cleared here.
                if (requestData.Batch != null && requestData.Batch != Guid.Empty) enrollmentData["Batch"] = requestData.Batch;
                // Only null is skipped for these fields, so empty strings and zero amounts or
                // counts are written as sent.
                if (requestData.EnrollmentStatus != null) enrollmentData["EnrollmentStatus"] = requestData.EnrollmentStatus;
                if (requestData.PaymentStatus != null) enrollmentData["PaymentStatus"] = requestData.PaymentStatus;
                if (requestData.AmountPaid != null) enrollmentData["AmountPaid"] = requestData.AmountPaid;
                if (requestData.PaymentReference != null) enrollmentData["PaymentReference"] = requestData.PaymentReference;
                if (requestData.ProgressPercentage != null) enrollmentData["ProgressPercentage"] = requestData.ProgressPercentage;
                if (requestData.CompletedLessons != null) enrollmentData["CompletedLessons"] = requestData.CompletedLessons;
                if (requestData.CompletedAt != null) enrollmentData["CompletedAt"] = requestData.CompletedAt;
                if (requestData.ExpiresAt != null) enrollmentData["ExpiresAt"] = requestData.ExpiresAt;

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                        Id = requestData.Id,
                        Data = enrollmentData
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                return result.Success ? SuccessCodes.Get().CoursesApp().USER_ENROLLMENT_UPDATED.GetAPIResult(result.Data) : result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update enrollment: " + ex.Message);
            }
        }

        public async Task<APIResult> DeleteUserEnrollments(object obj)
        {
            try
            {
                DeleteUserEnrollmentsModel? model = ActionHelper.DeserializeSingleValue<DeleteUserEnrollmentsModel>(obj);
                List<Guid> guids = model?.Ids ?? [];
                if (!guids.Any())
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Ids");

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                        Ids = guids
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                return result.Success ? SuccessCodes.Get().CoursesApp().USER_ENROLLMENTS_DELETED.GetAPIResult() : result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete enrollments: " + ex.Message);
            }
        }
#endif

        #endregion User Enrollments

        #region User Lesson Progress

#if false // repeat: the build takes it from CoursesApp.cs (enrollments and progress after the models: CoursesApp.EnrollmentCreation.cs, CoursesApp.EnrollmentUpdate.cs, CoursesApp.CourseCertificate.cs)
        /// <summary>
        /// Paged or filtered listing of progress records, using the same defaults as the resource
        /// listing above.
        /// </summary>
        public async Task<APIResult> GetUserLessonProgress(object obj)
        {
            try
            {
                GetUserLessonProgressModel? model = ActionHelper.DeserializeSingleValue<GetUserLessonProgressModel>(obj);
                SelectSettings selectSettings = new()
                {
                    Page = model?.Page ?? -1,
                    PageSize = model?.PageSize ?? -1,
                    GroupBy = model?.GroupBy ?? "",
                    OrderBy = model?.OrderBy ?? "",
                    OrderDescendingBy = model?.OrderDescendingBy
                };

                return await GetFilteredRecords("OBROVIK_APP_COURSES_USER_LESSON_PROGRESS", selectSettings, model?.FilterText ?? "", model?.Parameters);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch lesson progress: " + ex.Message);
            }
        }

        public async Task<APIResult> GetUserLessonProgressById(object obj)
        {
            try
            {
                GetUserLessonProgressByIdModel? model = ActionHelper.DeserializeSingleValue<GetUserLessonProgressByIdModel>(obj);
                if (model == null || model.Id == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS",
                        Id = model.Id
                    }
                };

                return await _componentContext.Actions.RunAction(request);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch progress: " + ex.Message);
            }
        }

        /// <summary>
        /// Progress records for one user, optionally narrowed to a single lesson. The conditions
        /// are passed as a list, so with a lesson given, both must match.
        /// </summary>
        public async Task<APIResult> GetUserLessonProgressByUser(object obj)
        {
            try
            {
                GetUserLessonProgressByUserModel? model = ActionHelper.DeserializeSingleValue<GetUserLessonProgressByUserModel>(obj);
                if (model == null || model.User == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("User");

                List<DatabaseQuerySearchItem> dbQueryParameters =
                [
                    new DatabaseQuerySearchItem
                    {
                        Name = "User",
                        Condition = AttributeCondition.Equal,
                        Value = model.User
                    }
                ];
                // Null and Guid.Empty both mean "all lessons" for this user, so an empty lesson id
                // never becomes a filter that matches nothing.
                if (model.Lesson.HasValue && model.Lesson.Value != Guid.Empty)
                {
                    dbQueryParameters.Add(
                        new DatabaseQuerySearchItem
                        {
                            Name = "Lesson",
                            Condition = AttributeCondition.Equal,
                            Value = model.Lesson.Value
                        }
                    );
                }

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS",
                        Parameters = dbQueryParameters
                    }
                };

                return await _componentContext.Actions.RunAction(request);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch progress: " + ex.Message);
            }
        }

        /// <summary>
        /// Inserts one progress row. All five foreign ids are required to be non-empty. No check is
        /// made here that they exist or belong together.
        /// </summary>
        public async Task<APIResult> CreateUserLessonProgress(object obj)
        {
            try
            {
                CreateUserLessonProgressModel? requestData = ActionHelper.DeserializeSingleValue<CreateUserLessonProgressModel>(obj);
                if (requestData == null)
                    return ErrorCodes.Get().Generic().INVALID_REQUEST.GetAPIResult("Progress data is required");

                if (requestData.Course == Guid.Empty || requestData.Module == Guid.Empty || 
                    requestData.Lesson == Guid.Empty || requestData.User == Guid.Empty || 
                    requestData.Enrollment == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course, Module, Lesson, User and Enrollment are required");

                Dictionary<string, object?> progressData = new()
                {
                    { "Course", requestData.Course },
                    { "Module", requestData.Module },
                    { "Lesson", requestData.Lesson },
                    { "User", requestData.User },
                    { "Enrollment", requestData.Enrollment },
                    { "VideoPositionSeconds", requestData.VideoPositionSeconds ?? 0 },
                    { "QuizAttempts", requestData.QuizAttempts ?? 0 },
                    { "QuizScore", requestData.QuizScore },
                    { "QuizPassed", requestData.QuizPassed ?? false },
                    { "IsCompleted", requestData.IsCompleted ?? false },
                    { "LastAccessedAt", requestData.LastAccessedAt ?? DateTime.UtcNow },
                    { "CompletedOn", requestData.CompletedOn },
                    { "UserNotes", requestData.UserNotes }
                };

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS",
                        Record = progressData
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                return result.Success ? SuccessCodes.Get().CoursesApp().LESSON_PROGRESS_CREATED.GetAPIResult(result.Data) : result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create progress: " + ex.Message);
            }
        }

        /// <summary>
        /// Partial update of a progress row. The Course, Module, Lesson, User and Enrollment links
        /// are not copied, so they never change through this method.
        /// </summary>
        public async Task<APIResult> UpdateUserLessonProgress(object obj)
        {
            try
            {
                UpdateUserLessonProgressModel? requestData = ActionHelper.DeserializeSingleValue<UpdateUserLessonProgressModel>(obj);
                if (requestData == null || requestData.Id == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");

                Dictionary<string, object?> progressData = [];

                if (requestData.VideoPositionSeconds != null) progressData["VideoPositionSeconds"] = requestData.VideoPositionSeconds;
                if (requestData.QuizAttempts != null) progressData["QuizAttempts"] = requestData.QuizAttempts;
                if (requestData.QuizScore != null) progressData["QuizScore"] = requestData.QuizScore;
                if (requestData.QuizPassed != null) progressData["QuizPassed"] = requestData.QuizPassed;
                if (requestData.IsCompleted != null) progressData["IsCompleted"] = requestData.IsCompleted;
                if (requestData.CompletedOn != null) progressData["CompletedOn"] = requestData.CompletedOn;
                // Blank notes are skipped, so notes can be replaced but never cleared. The other
                // fields are skipped only when null, so false and 0 are written.
                if (!string.IsNullOrWhiteSpace(requestData.UserNotes)) progressData["UserNotes"] = requestData.UserNotes;
                // Stamped on every update, even when no other field is set, so a request carrying
                // only an Id still changes the record and moves LastAccessedAt to the current UTC
                // time.
                progressData["LastAccessedAt"] = DateTime.UtcNow;

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS",
                        Id = requestData.Id,
                        Data = progressData
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                // The success code wraps the provider's data. On failure the provider's result is
                // passed through unchanged.
                return result.Success ? SuccessCodes.Get().CoursesApp().LESSON_PROGRESS_UPDATED.GetAPIResult(result.Data) : result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update lesson progress: " + ex.Message);
            }
        }
#endif

        #endregion User Lesson Progress
    }
}
