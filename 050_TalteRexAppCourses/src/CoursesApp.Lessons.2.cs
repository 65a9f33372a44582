/*
 * Creates a lesson only after two checks pass: the model must satisfy ValidateLessonData, and its
 * LessonTypeId must match a record in the lesson types collection. Only then is the current user
 * resolved and the lesson inserted into the lessons collection under that user's id, with defaults
 * for missing optional fields. Every outcome, including exceptions, is returned as an APIResult.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Models;
using TalteRex.App.Courses.Enums;
using TalteRex.App.Courses.Errors;
using TalteRex.App.Courses.Success;
using TalteRex.Abstractions.Core.Cursor;
using TalteRex.Abstractions.Providers.Authentication;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp : TalteRexAppBase
    {
        // Lesson Management Methods
        public async Task<APIResult> CreateLesson(object obj)
        {
            try
            {
                CreateLessonModel? data = ActionHelper.DeserializeSingleValue<CreateLessonModel>(obj);
                if (data == null)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("");
                }

                // ValidateLessonData returns null when the model is acceptable, and otherwise a
                // ready error result that is returned as it is.
                APIResult? validationError = ValidateLessonData(data);
                if (validationError != null)
                {
                    return validationError;
                }

                // Validate LessonTypeId
                TalteRexComponentActionRequest findLessonTypesAction = new TalteRexComponentActionRequest()
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).Select,
                    Data = new SelectRecordModel
                    {
                        Collection = LESSON_TYPES_COLLECTION,
                        Filter = new Filter
                        {
                            AndFilters = new List<Filter>
                            {
                                new Filter
                                {
                                    // A single equality filter inside an AND group matches the
                                    // stored record id against LessonTypeId.
                                    Field = "_id",
                                    Value = data.LessonTypeId,
                                    Operator = FilterOperators.Equals
                                }
                            }
                        }
                    }
                };

                APIResult findLessonTypesResult = await _componentContext.Actions.RunAction(findLessonTypesAction);
                // A failed query is returned unchanged rather than reported as a missing lesson
                // type.
                if (!findLessonTypesResult.Success)
                {
                    return findLessonTypesResult;
                }

                // Data that is not a List<Dictionary<string, object>> is treated like an empty
                // list, so an unexpected result shape reads as a missing lesson type. That case
                // reuses the COURSE_NOT_FOUND code with a lesson-type message.
                List<Dictionary<string, object>>? lessonTypes = findLessonTypesResult.Data as List<Dictionary<string, object>>;
                if (lessonTypes == null || lessonTypes.Count == 0)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).COURSE_NOT_FOUND.GetAPIResult($"Lesson type with ID '{data.LessonTypeId}' not found");
                }

                // The user check comes after the lesson type lookup, so a call without a signed-in
                // user still runs that query.
                Guid userId = await GetCurrentUserId();
                if (userId == Guid.Empty)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult("");
                }

                // Missing optional values default to an empty description, duration 0, sort order
                // 1 and unpublished. LessonTypeId is stored as supplied once it is confirmed to
                // exist.
                Dictionary<string, object> lessonData = new Dictionary<string, object>
                {
                    ["Title"] = data!.Title,
                    ["Description"] = data.Description ?? "",
                    ["Duration"] = data.Duration ?? 0,
                    ["SortOrder"] = data.SortOrder ?? 1,
                    ["IsPublished"] = data.IsPublished ?? false,
                    ["LessonTypeId"] = data.LessonTypeId
                };

                TalteRexComponentActionRequest action = new TalteRexComponentActionRequest()
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = LESSONS_COLLECTION,
                        Data = lessonData,
                        UserId = userId
                    }
                };

                APIResult response = await _componentContext.Actions.RunAction(action);
                // A failed insert becomes LESSON_CREATION_FAILED carrying the provider message,
                // and a successful one returns LESSON_CREATED with the insert's Data.
                return response.Success ? SuccessCodesExtensions.GetAPIResult(CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).LESSON_CREATED, response.Data, null, "") : CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).LESSON_CREATION_FAILED.GetAPIResult(response.Message);
            }
            catch (Exception ex)
            {
                // Any exception ends here as GENERIC, with its message appended.
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"Failed to create lesson: {ex.Message}");
            }
        }
    }
}
