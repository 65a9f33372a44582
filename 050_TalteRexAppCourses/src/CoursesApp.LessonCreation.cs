/*
 * Creates lesson and lesson-slide records for the courses app and returns coded API results. Each
 * create method reads the request data into a model, checks that required fields are present and
 * that referenced parent records exist through database provider actions, then resolves the
 * current user. It builds a key-value record with defaults for omitted fields and inserts it under
 * that user id. All storage goes through _componentContext.Actions.RunAction, so lookups and
 * inserts are separate awaited calls, with no transaction spanning them. After a successful lesson
 * insert, cached course lists are invalidated so that later reads see the new lesson.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.AI;
using System.Security.Cryptography;
using System.IO.Compression;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using TalteRex.App.Courses.Enums;
using TalteRex.Abstractions.Providers.Media;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp : TalteRexAppBase, ICoursesApp
    {

        #region Lesson Ordering & Details

        /// <summary>
        /// Runs checks in a fixed order: section id, section existence, title, enums, user. Each
        /// stops at the first failure, so later checks, and the insert, never run after an earlier
        /// rejection.
        /// </summary>
        public async Task<APIResult> CreateLesson(object obj)
        {
            try
            {

                // A missing body or an empty Section id is rejected before any database call, and
                // the error names the "Section" field.
                CreateLessonModel? createModel = ActionHelper.DeserializeSingleValue<CreateLessonModel>(obj);
                if (createModel == null || createModel.Section == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Section");
                }
                // Any unsuccessful lookup result, or one that finds no section, is reported as
                // SECTION_NOT_FOUND, whatever the underlying cause of the failure was.
                APIResult sectionResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new Abstractions.Providers.Database.GetRecordByIdModel()
                    {
                        Collection = "OBROVIK_APP_COURSES_SECTIONS",
                        Id = createModel.Section,
                    }
                });
                if (!sectionResult.Success || sectionResult.Data is not Dictionary<string, object>)
                {
                    return ErrorCodes.Get().CoursesApp().SECTION_NOT_FOUND.GetAPIResult();
                }


                // The title is checked only after the section lookup, so an untitled request with
                // a valid section still costs one database read. Whitespace-only titles count as
                // missing.
                if (string.IsNullOrWhiteSpace(createModel.Title))
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Title");
                }

                // Validate and Normalize Enums
                string? statusStr, typeStr;
                try
                {
                    // A null ContentStatus or LessonType throws an ArgumentException that the
                    // catch below turns into DATA_NOT_VALID. Normalization failures that throw
                    // ArgumentException end the same way. The normalized strings are what get
                    // stored, not the raw input.
                    statusStr = CourseEnums.NormalizeEnum<CourseEnums.ContentStatus>(createModel.ContentStatus ?? throw new ArgumentException("Content Status is required"));
                    typeStr = CourseEnums.NormalizeEnum<CourseEnums.LessonType>(createModel.LessonType ?? throw new ArgumentException("Lesson Type is required"));
                }
                catch (ArgumentException ex)
                {
                    // The full exception goes only to the console; the returned error does not
                    // name which enum failed.
                    Console.WriteLine($"[Error] {ex}");
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult();
                }

                // The user id becomes the record owner in InsertRecordModel. Guid.Empty is treated
                // as no resolved user.
                Guid userId = await GetCurrentUserId();

                if (userId == Guid.Empty)
                {
                    return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
                }

                JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions()
                {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };

                // Omitted fields get fixed defaults, and every lesson starts at Version 1 with
                // zero views and completions. For example, input with only Section, Title, status
                // and type stores Description "", DurationMinutes 0, IsFree false and IsRequired
                // true.
                Dictionary<string, object> lessonData = new Dictionary<string, object>
                {
                    { "Section", createModel.Section },
                    { "Title", createModel.Title },
                    {"Description",createModel?.Description ?? ""},
                    {"LessonType",typeStr},
                    {"ContentURL",createModel?.ContentUrl ?? ""},
                    {"ContentText",createModel?.ContentText ?? ""},
                    {"DurationMinutes",createModel?.DurationMinutes ?? 0},
                    {"ContentStatus", statusStr },
                    {"IsFree",createModel?.IsFree ?? false},
                    {"IsRequired",createModel?.IsRequired ?? true},
                    { "Version", 1 },
                    { "ViewCount", 0 },{ "CompletionCount", 0 }


                };
                // Add optional fields
                if (createModel?.SortOrder.HasValue == true)
                {
                    // SortOrder is stored only when supplied, so an omitted value leaves the key
                    // absent rather than writing 0.
                    lessonData["SortOrder"] = createModel.SortOrder;
                }

                // An AudioId of Guid.Empty is treated like null and left out of the record.
                if (createModel?.AudioId != null && createModel.AudioId != Guid.Empty)
                {
                    lessonData["AudioId"] = createModel.AudioId;
                }



                // HasAudio is stored whenever it is supplied, including false. It is not checked
                // against AudioId, so a record can have HasAudio true and no AudioId.
                if (createModel?.HasAudio != null)
                {
                    lessonData["HasAudio"] = createModel.HasAudio;
                }

                TalteRexComponentActionRequest dbRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new Abstractions.Providers.Database.InsertRecordModel()
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSONS",
                        Data = lessonData,
                        UserId = userId
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(dbRequest);

                if (result.Success)
                {
                    // The cache is invalidated only after a successful insert, so a failed insert
                    // leaves cached lists untouched.
                    await InvalidateCoursesListCacheAsync();
                }

                // On failure the database provider's result is returned unchanged instead of being
                // mapped to a courses error code.
                return result.Success
                    ? SuccessCodes.Get().CoursesApp().LESSON_CREATED.GetAPIResult(result.Data)
                    : result;
            }
            catch (Exception ex)
            {
                // Any unexpected exception becomes a GENERIC error that carries the exception
                // message.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to create lesson: {ex.Message}");
            }
        }

        #endregion

        #region Lesson Slide Ordering & Details

        /// <summary>
        /// Needs an existing lesson and the current user. Any lesson resource it is given is
        /// checked for existence before it is linked to the slide.
        /// </summary>
        public async Task<APIResult> CreateLessonSlide(object obj)
        {
            try
            {
                CreateLessonSlideModel? createModel = ActionHelper.DeserializeSingleValue<CreateLessonSlideModel>(obj);

                if (createModel == null || createModel.Lesson == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");
                }
                APIResult lessonResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new Abstractions.Providers.Database.GetRecordByIdModel()
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSONS",
                        Id = createModel.Lesson,
                    }
                });
                // Both an unsuccessful lookup and a successful one with no data are rejected. Here
                // a missing lesson is reported as DATA_NOT_VALID for "Lesson", not as a not-found
                // code.
                if (!lessonResult.Success || lessonResult.Data is not Dictionary<string, object>)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");
                }

                Guid userId = await GetCurrentUserId();

                if (userId == Guid.Empty)
                {
                    return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
                }
                // Omitted Order defaults to 0 and omitted HtmlText to "". For example, several
                // slides created without an Order all store 0.
                Dictionary<string, object> slideData = new Dictionary<string, object>
                {
                    { "Lesson", createModel.Lesson },
                    { "Order", createModel?.Order ?? 0},
                    { "HtmlText", createModel?.HtmlText ?? ""},
                };
                // LessonResource is optional; null and Guid.Empty both skip the extra lookup and
                // leave the key out of the record.
                if (createModel?.LessonResource != null && createModel?.LessonResource != Guid.Empty)
                {
                    APIResult lessonResourceResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new Abstractions.Providers.Database.GetRecordByIdModel()
                        {
                            Collection = "OBROVIK_APP_COURSES_LESSON_RESOURCES",
                            Id = createModel.LessonResource.Value,
                        }
                    });
                    if (!lessonResourceResult.Success || lessonResourceResult.Data is not Dictionary<string, object>)
                    {
                        // A resource id that cannot be found stops the whole create, so a slide is
                        // never stored pointing at an unknown resource.
                        return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("LessonResource");
                    }
                    slideData["LessonResource"] = createModel.LessonResource;
                }


                TalteRexComponentActionRequest dbRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new Abstractions.Providers.Database.InsertRecordModel()
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_SLIDES",
                        Data = slideData,
                        UserId = userId
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(dbRequest);

                // Unlike CreateLesson, an insert failure is wrapped in
                // LESSON_SLIDE_CREATION_FAILED with the provider's message.
                return result.Success
                    ? SuccessCodes.Get().CoursesApp().LESSON_SLIDE_CREATED.GetAPIResult(result.Data)
                    : ErrorCodes.Get().CoursesApp().LESSON_SLIDE_CREATION_FAILED.GetAPIResult(result.Message);
            }
            catch (Exception ex)
            {
                // Exceptions from deserialization, lookups or the insert all end here as a GENERIC
                // error.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to create lesson slide: {ex.Message}");
            }
        }

        #endregion


#if false // repeat: CoursesApp.EnrollmentCreation.cs builds CreateUserEnrollment
        public Task<APIResult> CreateUserEnrollment(TalteRexComponentActionRequest request, APIResult? _ = null)
        {
            CreateUserEnrollmentModel? createModel = ActionHelper.DeserializeSingleValue<CreateUserEnrollmentModel>(request.Data);
            // Task.FromResult returns an already completed task, since nothing in this method is
            // awaited.
            return Task.FromResult(SuccessCodes.Get().CoursesApp().CREATED.GetAPIResult(new
            {
                message = "User enrollment created successfully"
            }));
        }
#endif
    }
}
