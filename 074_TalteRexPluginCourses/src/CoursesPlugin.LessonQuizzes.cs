/*
 * Creates, updates, deletes and reads lesson quizzes. Each handler deserializes its request,
 * checks it, and turns it into one or more database provider actions run through
 * _componentContext.Actions.RunAction. Quizzes live in OBROVIK_PLUGIN_COURSES_LESSON_QUIZZES and
 * point to a lesson through their "Lesson" field, which create and update check against
 * OBROVIK_PLUGIN_COURSES_LESSONS before writing. Questions and answers are stored as JSON text
 * produced by System.Text.Json, not as nested objects. GetLessonQuizQuestions reads the same
 * records by lesson and strips "QuizAnswers" before returning them, and every handler reports any
 * exception as a generic error carrying its message.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Plugin.Courses.Models;
using TalteRex.Abstractions.Providers.Database;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;

namespace TalteRex.Plugin.Courses
{
    public partial class CoursesPlugin : TalteRexPluginBase
    {
        // Lesson Quiz Management
        public async Task<APIResult> CreateLessonQuiz(object obj)
        {
            try
            {
                // Inserts one quiz record for an existing lesson. The checks run in a fixed order:
                // the lesson id is present, the lesson exists, then a current user exists. So a
                // request for an unknown lesson is rejected as DATA_NOT_VALID even when
                // GetCurrentUserId would return Guid.Empty.
                CreateLessonQuizModel? requestData = ActionHelper.DeserializeSingleValue<CreateLessonQuizModel>(obj);

                if (requestData == null || requestData.LessonId == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Lesson");
                }

                // Check if referenced lesson exists
                APIResult lessonCheck = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel()
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_LESSONS",
                        Id = requestData.LessonId
                    }
                });

                // The lesson counts as existing only when the lookup succeeds and its Data is a
                // Dictionary<string, object>. A successful call that returns any other shape is
                // treated the same as a missing lesson.
                if (!lessonCheck.Success || lessonCheck.Data is not Dictionary<string, object>)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Lesson");
                }

                // Get current user
                Guid userId = await GetCurrentUserId();
                // Guid.Empty is the only sign here that there is no current user. The insert below
                // carries UserId, so the handler stops with USER_NOT_FOUND before writing
                // anything.
                if (userId == Guid.Empty)
                {
                    return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
                }

                // Prepare quiz data
                JsonSerializerOptions options = new JsonSerializerOptions()
                {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };

                // With WhenWritingNull, null properties inside questions or answers are left out
                // of the stored JSON text. If QuizQuestions or QuizAnswers itself is null, the
                // stored value is the text "null" rather than a missing key.
                Dictionary<string, dynamic?> quizData = new()
                {
                    { "Lesson", requestData.LessonId },
                    { "QuizQuestions",JsonSerializer.Serialize(requestData.QuizQuestions, options) },
                    { "QuizAnswers", JsonSerializer.Serialize(requestData.QuizAnswers, options) }
                };

                APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel()
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_LESSON_QUIZZES",
                        Data = quizData,
                        UserId = userId
                    }
                });

                // On success the provider's Data from the insert is passed back inside
                // LESSON_QUIZ_CREATED. On failure only the provider's message is kept.
                return result.Success
                    ? SuccessCodes.Get().CoursesPlugin().LESSON_QUIZ_CREATED.GetAPIResult(result.Data)
                    : ErrorCodes.Get().CoursesPlugin().LESSON_QUIZ_CREATION_FAILED.GetAPIResult(result.Message);
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create quiz: " + e.Message);
            }
        }

        /// <summary>
        /// Performs a partial update: quizData gains only the keys the caller supplied, and only
        /// those are sent to UpdateRecordById. For example, a request carrying just Id and
        /// QuizAnswers sends a one-key dictionary holding "QuizAnswers" as JSON text.
        /// </summary>
        public async Task<APIResult> UpdateLessonQuiz(object obj)
        {
            try
            {
                UpdateLessonQuizModel? requestData = ActionHelper.DeserializeSingleValue<UpdateLessonQuizModel>(obj);

                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
                }

                Dictionary<string, dynamic?> quizData = new();

                // An empty Lesson leaves the lesson out of the update. A non-empty one must point
                // to an existing lesson record, checked the same way as on create, before it is
                // added.
                if (requestData.Lesson != Guid.Empty)
                {
                    APIResult lessonCheck = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel()
                        {
                            Collection = "OBROVIK_PLUGIN_COURSES_LESSONS",
                            Id = requestData.Lesson
                        }
                    });

                    if (!lessonCheck.Success || lessonCheck.Data is not Dictionary<string, object>)
                    {
                        return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Lesson");
                    }

                    quizData["Lesson"] = requestData.Lesson;
                }

                // A null list skips the field. An empty list is still serialized, to "[]", and is
                // sent as the new value.
                if (requestData.QuizQuestions != null)
                {
                    JsonSerializerOptions options = new JsonSerializerOptions()
                    {
                        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                    };
                    quizData["QuizQuestions"] = JsonSerializer.Serialize(requestData.QuizQuestions, options);
                }

                if (requestData.QuizAnswers != null)
                {
                    JsonSerializerOptions options = new JsonSerializerOptions()
                    {
                        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                    };
                    quizData["QuizAnswers"] = JsonSerializer.Serialize(requestData.QuizAnswers, options);
                }

                // When only Id was supplied, quizData is empty and the update request is still
                // sent.
                APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel()
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_LESSON_QUIZZES",
                        Id = requestData.Id,
                        Data = quizData
                    }
                });

                return result.Success
                    ? SuccessCodes.Get().CoursesPlugin().LESSON_QUIZ_UPDATED.GetAPIResult(result.Data)
                    : ErrorCodes.Get().CoursesPlugin().LESSON_QUIZ_UPDATION_FAILED.GetAPIResult(result.Message);
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update quiz: " + e.Message);
            }
        }

        public async Task<APIResult> DeleteLessonQuizzes(object obj)
        {
            try
            {
                DeleteLessonQuizzesModel? requestData = ActionHelper.DeserializeSingleValue<DeleteLessonQuizzesModel>(obj);

                // A null request and a request without Ids both become an empty list. Both are
                // rejected as DATA_NOT_VALID before any delete request is built.
                List<Guid> ids = requestData?.Ids ?? new List<Guid>();

                if (!ids.Any())
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Ids");
                }

                APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel()
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_LESSON_QUIZZES",
                        Ids = ids
                    }
                });

                return result.Success
                    ? SuccessCodes.Get().CoursesPlugin().LESSON_QUIZ_DELETED.GetAPIResult()
                    : ErrorCodes.Get().CoursesPlugin().LESSON_QUIZ_DELETION_FAILED.GetAPIResult(result.Message);
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete quiz: " + e.Message);
            }
        }

        public async Task<APIResult> DeleteLessonQuizByLessonId(object obj)
        {
            try
            {
                // Deletes every quiz whose Lesson equals the given id through one condition-based
                // delete. An empty LessonId is rejected first, so no delete runs with Guid.Empty
                // as the condition value.
                DeleteLessonQuizzesByLessonIdModel? requestData = ActionHelper.DeserializeSingleValue<DeleteLessonQuizzesByLessonIdModel?>(obj);

                if (requestData == null || requestData.LessonId == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("LessonId");
                }

                APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                    Data = new DeleteRecordsByConditionsModel()
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_LESSON_QUIZZES",
                        Parameters = new List<DatabaseQuerySearchItem>()
                        {
                            new DatabaseQuerySearchItem()
                            {
                                Name = "Lesson",
                                Condition = AttributeCondition.Equal,
                                Value = requestData.LessonId
                            }
                        }
                    }
                });

                // Unlike the other handlers here, the provider result is returned unchanged,
                // whether it succeeded or not, with no plugin success or error code.
                return result;
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete quiz: " + e.Message);
            }
        }

        public async Task<APIResult> GetLessonQuizQuestions(object obj)
        {
            try
            {
                GetLessonQuizQuestionsModel? requestData = ActionHelper.DeserializeSingleValue<GetLessonQuizQuestionsModel>(obj);
                if (requestData == null || requestData.LessonId == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("LessonId");
                }

                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_LESSON_QUIZZES",
                        Parameters = new List<DatabaseQuerySearchItem>()
                        {
                            new DatabaseQuerySearchItem()
                            {
                                Name = "Lesson",
                                Condition = AttributeCondition.Equal,
                                Value = requestData.LessonId
                            }
                        }
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request);
                // A failed lookup, or one with null Data, goes back exactly as the provider
                // returned it.
                if (!result.Success || result.Data == null)
                {
                    return result;
                }

                // If Data is not exactly a List<Dictionary<string, dynamic?>>, the as-cast yields
                // null. The method then reports success with an empty list instead of failing.
                List<Dictionary<string, dynamic?>> records = result.Data as List<Dictionary<string, dynamic?>> ?? new List<Dictionary<string, dynamic?>>();

                // Remove QuizAnswers from each record
                List<Dictionary<string, dynamic?>> safeRecords = records.Select(quiz =>
                {
                    // Each record is copied before "QuizAnswers" is removed, so the dictionaries
                    // in the provider's result stay unchanged and only the copies leave this
                    // method.
                    Dictionary<string, dynamic?> quizDict = new Dictionary<string, dynamic?>(quiz);
                    if (quizDict.ContainsKey("QuizAnswers"))
                    {
                        quizDict.Remove("QuizAnswers");
                    }
                    return quizDict;
                }).ToList();

                // For example, two records with keys Id, Lesson, QuizQuestions and QuizAnswers
                // come back as two dictionaries holding only Id, Lesson and QuizQuestions.
                return SuccessCodes.Get().CoursesPlugin().LESSONS_QUESTIONS_LOADED.GetAPIResult(safeRecords);
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch quiz: " + e.Message);
            }
        }
    }
}
