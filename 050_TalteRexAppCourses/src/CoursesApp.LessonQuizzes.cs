/*
 * Handles lesson quiz requests. Each public method turns its untyped argument into a request model
 * and rejects a missing or empty identifier with DATA_NOT_VALID. It then sends a database provider
 * action on the OBROVIK_APP_COURSES_LESSON_QUIZZES collection through
 * _componentContext.Actions.RunAction. The read methods return the provider's APIResult unchanged,
 * while create and update wrap it in LESSON_QUIZ success or failure codes. Before writing, create
 * and update look up the referenced lesson in OBROVIK_APP_COURSES_LESSONS and refuse to write when
 * it is not found. Quiz questions and answers are stored as JSON strings, and any exception is
 * returned as a GENERIC error that carries the exception's message.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Models;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp
    {
        /// <summary>
        /// Get lesson quizzes
        /// </summary>
        public async Task<APIResult> GetLessonQuizzes(object obj)
        {
            // Any exception from deserialising or from GetFilteredRecords is caught here and
            // returned as a GENERIC error, so the caller never sees it thrown.
            try
            {
                // A null result is allowed here, and every setting below then falls back to its
                // default, so the query still runs when the request body is missing.
                GetLessonQuizzesModel? requestData = ActionHelper.DeserializeSingleValue<GetLessonQuizzesModel>(obj);
                // Paging, grouping, ordering and the free-text filter go to the shared
                // GetFilteredRecords helper, and its result is returned as is. For example, a
                // request carrying only PageSize 20 sends Page -1, PageSize 20, empty GroupBy,
                // OrderBy and FilterText, and null OrderDescendingBy and Parameters.
                return await GetFilteredRecords(
                    "OBROVIK_APP_COURSES_LESSON_QUIZZES",
                    new SelectSettings
                    {
                        Page = requestData?.Page ?? -1,
                        PageSize = requestData?.PageSize ?? -1,
                        GroupBy = requestData?.GroupBy ?? "",
                        OrderBy = requestData?.OrderBy ?? "",
                        OrderDescendingBy = requestData?.OrderDescendingBy
                    },
                    requestData?.FilterText ?? "",
                    requestData?.Parameters
                );
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch lesson quizzes: " + exception.Message);
            }
        }

        /// <summary>
        /// Get lesson quiz by id
        /// </summary>
        public async Task<APIResult> GetLessonQuizById(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetLessonQuizByIdModel>(obj);
                // Guid.Empty counts as missing, so a request with no Id or with the empty Guid is
                // refused before any database call is made.
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
                }

                TalteRexComponentActionRequest actionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_QUIZZES",
                        Id = requestData.Id
                    }
                };

                // The provider's APIResult is returned without a success code around it, so a
                // record that is not found reaches the caller however the database provider
                // reports it.
                return await _componentContext.Actions.RunAction(actionRequest);
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch quiz: " + exception.Message);
            }
        }

        /// <summary>
        /// Get lesson quizzes by lesson id
        /// </summary>
        public async Task<APIResult> GetLessonQuizzesByLessonId(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetLessonQuizzesByLessonIdModel>(obj);
                // The same guard as for Id applies, so an empty LessonId never becomes a filter
                // that matches nothing.
                if (requestData == null || requestData.LessonId == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("LessonId");
                }

                TalteRexComponentActionRequest actionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_QUIZZES",
                        Parameters = new List<DatabaseQuerySearchItem>()
                        {
                            new()
                            {
                                // Matches quizzes whose Lesson field equals the given id, which is
                                // the same field that CreateLessonQuiz and UpdateLessonQuiz write
                                // the lesson id into.
                                Name = "Lesson",
                                Condition = AttributeCondition.Equal,
                                Value = requestData.LessonId
                            }
                        }
                    }
                };

                return await _componentContext.Actions.RunAction(actionRequest);
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch quiz: " + exception.Message);
            }
        }

        /// <summary>
        /// Create a new lesson quiz
        /// </summary>
        public async Task<APIResult> CreateLessonQuiz(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<CreateLessonQuizModel>(obj);
                // The model's LessonId is checked, but the error names "Lesson" because that is
                // the field the quiz record stores.
                if (requestData == null || requestData.LessonId == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");
                }

                // A quiz may only point at a lesson that exists. The lookup counts as found only
                // when it succeeds and its Data is a Dictionary<string, object>, so any other
                // payload is treated as not found.
                TalteRexComponentActionRequest checkLessonRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSONS",
                        Id = requestData.LessonId
                    }
                };

                APIResult lessonCheckResult = await _componentContext.Actions.RunAction(checkLessonRequest);
                if (!lessonCheckResult.Success || lessonCheckResult.Data is not Dictionary<string, object>)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");
                }

                // The lesson check runs before the user lookup, so an unknown lesson returns
                // DATA_NOT_VALID even when no current user can be resolved.
                Guid userId = await GetCurrentUserId();
                if (userId == Guid.Empty)
                {
                    return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
                }

                // Null properties inside the question and answer objects are left out of the
                // stored JSON.
                var jsonSerializerOptions = new JsonSerializerOptions()
                {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };
                // Questions and answers are kept as serialised JSON strings rather than nested
                // objects. If either value is itself null, the serializer writes the text null
                // into that field instead of leaving it out.
                Dictionary<string, object?> quizData = new()
                {
                    { "Lesson", requestData.LessonId },
                    { "QuizQuestions", JsonSerializer.Serialize(requestData.QuizQuestions, jsonSerializerOptions) },
                    { "QuizAnswers", JsonSerializer.Serialize(requestData.QuizAnswers, jsonSerializerOptions) }
                };

                TalteRexComponentActionRequest actionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_QUIZZES",
                        Data = quizData,
                        UserId = userId
                    }
                };

                // The insert runs only after both the lesson and user checks have passed, so a
                // failed check never leaves a partial quiz record.
                APIResult result = await _componentContext.Actions.RunAction(actionRequest);
                // On success the provider's data for the inserted record is returned under
                // LESSON_QUIZ_CREATED. On failure the provider's message is carried into
                // LESSON_QUIZ_CREATION_FAILED.
                return result.Success
                    ? SuccessCodes.Get().CoursesApp().LESSON_QUIZ_CREATED.GetAPIResult(result.Data)
                    : ErrorCodes.Get().CoursesApp().LESSON_QUIZ_CREATION_FAILED.GetAPIResult(result.Message);
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create quiz: " + exception.Message);
            }
        }

        /// <summary>
        /// Update a lesson quiz
        /// </summary>
        public async Task<APIResult> UpdateLessonQuiz(object obj)
        {
            try
            {
                // Unlike create, update does not resolve the current user and sends no UserId with
                // the request.
                var requestData = ActionHelper.DeserializeSingleValue<UpdateLessonQuizModel>(obj);
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
                }

                // Only the fields supplied in the request are added to this dictionary, so only
                // they are sent to the provider. If nothing is supplied, the dictionary stays
                // empty and the update request is still sent.
                Dictionary<string, object?> quizData = new();

                // An empty Lesson means the lesson is not being changed. A non-empty one must name
                // an existing lesson, checked the same way as in CreateLessonQuiz, before it is
                // written.
                if (requestData.Lesson != Guid.Empty)
                {
                    APIResult lessonCheckResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel()
                        {
                            Collection = "OBROVIK_APP_COURSES_LESSONS",
                            Id = requestData.Lesson
                        }
                    });

                    if (!lessonCheckResult.Success || lessonCheckResult.Data is not Dictionary<string, object>)
                    {
                        return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");
                    }
                    quizData["Lesson"] = requestData.Lesson;
                }

                // A null value leaves the stored questions out of the update, while an empty
                // collection is serialised and sent, which replaces them.
                if (requestData.QuizQuestions != null)
                {
                    var jsonSerializerOptions = new JsonSerializerOptions()
                    {
                        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                    };
                    quizData["QuizQuestions"] = JsonSerializer.Serialize(requestData.QuizQuestions, jsonSerializerOptions);
                }

                // Answers follow the same rule as the questions, and they use their own copy of
                // the same serializer options.
                if (requestData.QuizAnswers != null)
                {
                    var jsonSerializerOptions = new JsonSerializerOptions()
                    {
                        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                    };
                    quizData["QuizAnswers"] = JsonSerializer.Serialize(requestData.QuizAnswers, jsonSerializerOptions);
                }

                APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_QUIZZES",
                        Id = requestData.Id,
                        Data = quizData
                    }
                });

                // The success and failure mapping mirrors CreateLessonQuiz, using the UPDATED and
                // UPDATION_FAILED codes instead.
                return result.Success
                    ? SuccessCodes.Get().CoursesApp().LESSON_QUIZ_UPDATED.GetAPIResult(result.Data)
                    : ErrorCodes.Get().CoursesApp().LESSON_QUIZ_UPDATION_FAILED.GetAPIResult(result.Message);
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update quiz: " + exception.Message);
            }
        }
    }
}
