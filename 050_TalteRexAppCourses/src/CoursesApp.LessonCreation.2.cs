/*
 * Creates lesson, lesson-slide and enrollment records by sending provider actions through the
 * component context. Each method deserializes its payload and checks required fields. It confirms
 * that each referenced parent record exists with a GetRecordById lookup, then resolves the current
 * user. Finally it builds a column dictionary with defaults and issues an InsertRecord stamped
 * with that user id. Validation and lookup failures come back as error APIResults, and any
 * exception thrown along the way is caught and turned into a generic error carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.App.Courses.Enums;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using static TalteRex.Abstractions.Core.ApiResultHelper;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp : TalteRexAppBase, ICoursesApp
    {
        // ==================== LESSONS ====================

        public async Task<APIResult> Lesson_CreateLesson(object? obj)
        {
            // Deserialization, action calls and the user lookup all run inside this try, so an
            // exception from any of them becomes a generic error result instead of propagating to
            // the caller.
            try
            {
                CreateLessonModel? lessonData = ActionHelper.DeserializeSingleValue<CreateLessonModel>(obj);

                // A null payload and an empty Section Guid are both rejected before any database
                // call, and both report "Section" as the invalid field.
                if (lessonData == null || lessonData.Section == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Section");

                TalteRexComponentActionRequest sectionCheckRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_SECTIONS",
                        Id = lessonData.Section
                    }
                };
                APIResult sectionResult = await _componentContext.Actions.RunAction(sectionCheckRequest);
                // Only the Success flag of the lookup is consulted here; the returned record data
                // is not inspected before the section is treated as existing.
                if (!sectionResult.Success)
                    return ErrorCodes.Get().CoursesApp().SECTION_NOT_FOUND.GetAPIResult();

                // The title is checked only after the section lookup, so a request with a valid
                // section but a blank or whitespace-only title still costs one database round
                // trip.
                if (string.IsNullOrWhiteSpace(lessonData.Title))
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Title");

                string normalizedContentStatus;
                string normalizedLessonType;
                // The ?? throw turns a missing value into an ArgumentException, which this catch
                // handles together with any ArgumentException raised by NormalizeEnum. Content
                // status is evaluated first, so when both values are missing only its message is
                // reported.
                try
                {
                    normalizedContentStatus = CourseEnums.NormalizeEnum<CourseEnums.ContentStatus>(lessonData.ContentStatus ?? throw new ArgumentException("Content Status is required"));
                    normalizedLessonType = CourseEnums.NormalizeEnum<CourseEnums.LessonType>(lessonData.LessonType ?? throw new ArgumentException("Lesson Type is required"));
                }
                catch (ArgumentException ex)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult(ex.Message);
                }

                // An empty Guid from GetCurrentUserId means no user could be resolved, and
                // creation stops with the authentication USER_NOT_FOUND error.
                Guid userId = await GetCurrentUserId();
                if (userId == Guid.Empty) return TalteRex.Abstractions.Providers.Authentication.AuthenticationErrorCodesExtension.Authentication(TalteRex.Abstractions.Core.ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();

                // Absent optional inputs get defaults here: Description, ContentUrl and
                // ContentText become empty strings, DurationMinutes 0, IsFree false and IsRequired
                // true. Every new lesson starts at Version 1 with zero view and completion counts.
                // The ContentUrl input is stored under the key "ContentURL".
                Dictionary<string, object?> dataToInsert = new()
                {
                    { "Section", lessonData.Section },
                    { "Title", lessonData.Title },
                    { "Description", lessonData?.Description ?? "" },
                    { "LessonType", normalizedLessonType },
                    { "ContentURL", lessonData?.ContentUrl ?? "" },
                    { "ContentText", lessonData?.ContentText ?? "" },
                    { "DurationMinutes", lessonData?.DurationMinutes  ?? 0 },
                    { "ContentStatus", normalizedContentStatus },
                    { "IsFree", lessonData?.IsFree  ?? false },
                    { "IsRequired", lessonData?.IsRequired ?? true },
                    { "Version", 1 },
                    { "ViewCount", 0 },
                    { "CompletionCount", 0 }
                };

                // These keys are added only when a value was supplied, so otherwise the inserted
                // record carries no SortOrder, AudioId or HasAudio entry at all. An AudioId equal
                // to Guid.Empty is treated the same as absent.
                if (lessonData?.SortOrder != null) dataToInsert["SortOrder"] = lessonData.SortOrder;
                if (lessonData?.AudioId != null && lessonData.AudioId != Guid.Empty)
                    dataToInsert["AudioId"] = lessonData.AudioId;
                if (lessonData?.HasAudio != null) dataToInsert["HasAudio"] = lessonData.HasAudio;

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSONS",
                        Data = dataToInsert,
                        UserId = userId
                    }
                };

                // On success the insert's returned data is wrapped in LESSON_CREATED; on failure
                // the provider's result is returned unchanged, so the caller sees the database
                // error itself.
                APIResult result = await _componentContext.Actions.RunAction(request);
                return result.Success
                ? SuccessCodes.Get().CoursesApp().LESSON_CREATED.GetAPIResult(data: result.Data)
                : result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                    $"Failed to create lesson: {ex.Message}");
            }
        }

        public async Task<APIResult> LessonSlide_CreateLessonSlide(object? obj)
        {
            try
            {
                CreateLessonSlideModel? slideData = ActionHelper.DeserializeSingleValue<CreateLessonSlideModel>(obj);

                // The parent lesson id is required; a null payload or an empty Guid is reported as
                // an invalid "Lesson" field.
                if (slideData == null || slideData.Lesson == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");

                TalteRexComponentActionRequest lessonCheckRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSONS",
                        Id = slideData.Lesson
                    }
                };
                APIResult lessonResult = await _componentContext.Actions.RunAction(lessonCheckRequest);
                // This lookup requires both Success and non-null Data, and a missing lesson is
                // reported as DATA_NOT_VALID for "Lesson" rather than as a not-found code.
                if (!lessonResult.Success || lessonResult.Data == null)
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");

                Guid userId = await GetCurrentUserId();
                if (userId == Guid.Empty) return TalteRex.Abstractions.Providers.Authentication.AuthenticationErrorCodesExtension.Authentication(TalteRex.Abstractions.Core.ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();

                // Order defaults to 0 and HtmlText to an empty string when they are not supplied.
                Dictionary<string, object?> dataToInsert = new()
                {
                    { "Lesson", slideData.Lesson },
                    { "Order", slideData?.Order  ?? 0 },
                    { "HtmlText", slideData?.HtmlText ?? "" }
                };

                // A lesson resource reference is validated only when it is present and not
                // Guid.Empty. If the referenced resource cannot be loaded, the whole slide
                // creation is aborted before anything is inserted.
                if (slideData?.LessonResource != null && slideData.LessonResource != Guid.Empty)
                {
                    TalteRexComponentActionRequest resourceCheckRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel
                        {
                            Collection = "OBROVIK_APP_COURSES_LESSON_RESOURCES",
                            Id = slideData.LessonResource.Value
                        }
                    };
                    APIResult resourceResult = await _componentContext.Actions.RunAction(resourceCheckRequest);
                    if (!resourceResult.Success || resourceResult.Data == null)
                        return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("LessonResource");

                    // The resource id is written only after the lookup has confirmed it, so an
                    // unchecked id never reaches the insert.
                    dataToInsert["LessonResource"] = slideData.LessonResource;
                }

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_SLIDES",
                        Data = dataToInsert,
                        UserId = userId
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                // Unlike lesson creation, a failed insert is mapped to
                // LESSON_SLIDE_CREATION_FAILED, with the provider's message passed along as the
                // detail.
                return result.Success
                ? SuccessCodes.Get().CoursesApp().LESSON_SLIDE_CREATED.GetAPIResult(data: result.Data)
                : ErrorCodes.Get().CoursesApp().LESSON_SLIDE_CREATION_FAILED.GetAPIResult(result.Message);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                    $"Failed to create lesson slide: {ex.Message}");
            }
        }

        public async Task<APIResult> Enrollment_CreateEnrollment(object? obj)
        {
            try
            {
                CreateUserEnrollmentModel? enrollmentData = ActionHelper.DeserializeSingleValue<CreateUserEnrollmentModel>(obj);
                // The course id is required; a null payload or an empty Guid reports "Course" as
                // the invalid field.
                if (enrollmentData == null || enrollmentData.Course == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course");

                TalteRexComponentActionRequest courseCheckRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = CollectionNames.COURSES,
                        Id = enrollmentData.Course
                    }
                };
                APIResult courseResult = await _componentContext.Actions.RunAction(courseCheckRequest);
                // Any unsuccessful course lookup, whatever its cause, is reported as
                // COURSE_NOT_FOUND.
                if (!courseResult.Success)
                    return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult();

                 // The resolved user id is used both as the enrollment's User value and as the
                 // insert's UserId. The enrolled user therefore always comes from the current
                 // session and never from the payload.
                 Guid userId = await GetCurrentUserId();
                 if (userId == Guid.Empty) return TalteRex.Abstractions.Providers.Authentication.AuthenticationErrorCodesExtension.Authentication(TalteRex.Abstractions.Core.ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();

                // CurrentLesson is stored explicitly as null, and EnrollmentStatus is stored as
                // null when it is not supplied. The status value is written as given, without the
                // enum normalization used for lessons.
                Dictionary<string, object?> dataToInsert = new()
                {
                    { "Course", enrollmentData.Course },
                    { "User", userId },
                    { "CurrentLesson", null },
                    { "EnrollmentStatus", enrollmentData.EnrollmentStatus  ?? (object?) null }
                };

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = CollectionNames.USER_ENROLLMENTS,
                        Data = dataToInsert,
                        UserId = userId
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                // As with lessons, a failed insert returns the provider's own result, and a
                // successful one wraps the inserted data in ENROLLMENT_CREATED.
                return result.Success
                    ? SuccessCodes.Get().CoursesApp().ENROLLMENT_CREATED.GetAPIResult(data: result.Data)
                    : result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                    $"Failed to create enrollment: {ex.Message}");
            }
        }
    }
}
