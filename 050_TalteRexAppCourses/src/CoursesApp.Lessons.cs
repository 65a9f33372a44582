/*
 * Handles lesson slide and lesson quiz actions. Each public method deserializes an untyped request
 * with ActionHelper into its own model and checks the required ids. It then builds a
 * TalteRexComponentActionRequest for a database provider action and runs it through
 * _componentContext.Actions. Create and update paths first look up each referenced Lesson or
 * LessonResource by id, and they stop with DATA_NOT_VALID naming that field if the lookup fails,
 * so nothing is written against a missing parent. Quiz questions and answers are stored as JSON
 * text, and every method turns any exception into a GENERIC error carrying its message, so callers
 * always get an APIResult back.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Models;
using System.Text.Json;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp
    {
        /// <summary>
        /// Returns the provider's GetRecords result as is, with no success code wrapped around it,
        /// so callers receive whatever the database action reports for slides of the given lesson.
        /// </summary>
        public async Task<APIResult> GetLessonSlidesByLessonId(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetLessonSlidesByLessonIdModel>(obj);

                // A null request and a Guid.Empty LessonId are both treated as a missing LessonId,
                // and the database is not queried in either case.
                if (requestData == null || requestData.LessonId == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("LessonId");
                }

                TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = DatabaseTables.LessonSlides,
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                // A single equality filter on the Lesson field, with no paging or
                                // ordering set, so every slide linked to the lesson is requested.
                                Name = DatabaseTableFields.Lesson,
                                Condition = AttributeCondition.EqualTo,
                                Value = requestData.LessonId
                            }
                        }
                    }
                };

                return await _componentContext.Actions.RunAction(actionRequest);
            }
            catch (Exception ex)
            {
                // Any exception thrown inside the try ends here, and its message is appended to
                // the GENERIC error text, so the caller gets a result instead of an exception.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch lesson slides: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes all slides whose Lesson field equals LessonId in one DeleteRecordsByConditions
        /// call. Unlike DeleteLessonSlides, it passes the provider's result through without a
        /// LESSON_SLIDE_DELETED code.
        /// </summary>
        public async Task<APIResult> DeleteLessonSlidesByLessonId(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<DeleteLessonSlidesByLessonIdModel>(obj);

                // Rejecting Guid.Empty here keeps a request with no LessonId from ever reaching
                // the conditional delete.
                if (requestData == null || requestData.LessonId == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("LessonId");
                }

                TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                    Data = new DeleteRecordsByConditionsModel
                    {
                        Collection = DatabaseTables.LessonSlides,
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = DatabaseTableFields.Lesson,
                                Condition = AttributeCondition.EqualTo,
                                Value = requestData.LessonId
                            }
                        }
                    }
                };

                return await _componentContext.Actions.RunAction(actionRequest);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to delete lesson slides: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a partial update in which only fields present in the request go into slideData.
        /// Any Lesson or LessonResource id is checked for existence before anything is written.
        /// </summary>
        public async Task<APIResult> UpdateLessonSlide(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<UpdateLessonSlideModel>(obj);

                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
                }

                // Prepare slide data for update
                Dictionary<string, object?> slideData = new Dictionary<string, object?>();

                // A null or Guid.Empty Lesson is simply left out of slideData, so this method
                // never sets Lesson to an empty id; only a real id triggers the lookup.
                if (requestData.Lesson != null && requestData.Lesson != Guid.Empty)
                {
                    // Verify new Lesson exists
                    TalteRexComponentActionRequest resourceActionRequest = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel
                        {
                            Collection = DatabaseTables.Lessons,
                            Id = requestData.Lesson ?? Guid.Empty
                        }
                    };

                    // A failing lookup returns before the LessonResource check and before the
                    // update, so a bad Lesson id leaves the slide unchanged.
                    APIResult resourceResult = await _componentContext.Actions.RunAction(resourceActionRequest);

                    // A failed call and a successful call with no data both count as a lesson that
                    // does not exist.
                    if (resourceResult.Success == false || resourceResult.Data == null)
                    {
                        return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");
                    }

                    slideData[DatabaseTableFields.Lesson] = requestData.Lesson;
                }

                // Same rule as for Lesson: only a non-null, non-empty LessonResource is verified
                // and written.
                if (requestData.LessonResource != null && requestData.LessonResource != Guid.Empty)
                {
                    // Verify new LessonResource exists
                    TalteRexComponentActionRequest resourceActionRequest = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel
                        {
                            Collection = DatabaseTables.LessonResources,
                            Id = requestData.LessonResource.Value
                        }
                    };

                    APIResult resourceResult = await _componentContext.Actions.RunAction(resourceActionRequest);

                    if (resourceResult.Success == false || resourceResult.Data == null)
                    {
                        // The error names LessonResource, so the caller can tell which of the two
                        // references failed.
                        return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("LessonResource");
                    }

                    slideData[DatabaseTableFields.LessonResource] = requestData.LessonResource;
                }

                // HasValue is tested rather than a non-zero value, so an Order of 0 is still
                // written. For example, Order = 0 puts 0 into slideData, while an absent Order
                // leaves the key out.
                if (requestData.Order.HasValue)
                {
                    slideData[DatabaseTableFields.Order] = requestData.Order.Value;
                }

                // Only null is skipped; an empty string is written, so a caller can set HtmlText
                // to blank.
                if (requestData.HtmlText != null)
                {
                    slideData[DatabaseTableFields.HtmlText] = requestData.HtmlText;
                }

                // If no optional field was supplied, slideData is empty and the update is still
                // sent with just the Id.
                TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = DatabaseTables.LessonSlides,
                        Id = requestData.Id,
                        Data = slideData
                    }
                };

                APIResult actionResult = await _componentContext.Actions.RunAction(actionRequest);

                // On success the provider's data is wrapped in LESSON_SLIDE_UPDATED; on failure
                // the provider's message is forwarded inside LESSON_SLIDE_UPDATION_FAILED.
                return actionResult.Success
                    ? SuccessCodes.Get().CoursesApp().LESSON_SLIDE_UPDATED.GetAPIResult(actionResult.Data)
                    : ErrorCodes.Get().CoursesApp().LESSON_SLIDE_UPDATION_FAILED.GetAPIResult(actionResult.Message);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to update lesson slide: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes slides by explicit ids in one DeleteRecordsByIds call; the ids are passed
        /// exactly as received, duplicates included.
        /// </summary>
        public async Task<APIResult> DeleteLessonSlides(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<DeleteLessonSlidesModel>(obj);
                // A null request and a null Ids list both become an empty list, so the single Any
                // check below covers null, missing and empty input.
                var ids = requestData?.Ids ?? new List<Guid>();

                if (ids.Any() == false)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Ids");
                }

                // Prepare delete action request
                TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel
                    {
                        Collection = DatabaseTables.LessonSlides,
                        Ids = ids
                    }
                };

                // Execute delete action
                APIResult actionResult = await _componentContext.Actions.RunAction(actionRequest);

                // On success only the LESSON_SLIDE_DELETED code is returned, with no data.
                return actionResult.Success
                    ? SuccessCodes.Get().CoursesApp().LESSON_SLIDE_DELETED.GetAPIResult()
                    : ErrorCodes.Get().CoursesApp().LESSON_SLIDE_DELETION_FAILED.GetAPIResult(actionResult.Message);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to delete lesson slides: {ex.Message}");
            }
        }

        /// <summary>
        /// No field is required here. Even a null request runs GetFilteredRecords, taking defaults
        /// for everything the request does not supply.
        /// </summary>
        public async Task<APIResult> GetLessonQuizzes(object obj)
        {
            try
            {
                GetLessonQuizzesModel? requestData = ActionHelper.DeserializeSingleValue<GetLessonQuizzesModel>(obj);

                // Missing paging values become -1, and missing grouping or ordering becomes an
                // empty string. For example, a request with PageSize 20 and no Page gives Page =
                // -1 and PageSize = 20. OrderDescendingBy is passed through unchanged, possibly
                // null.
                SelectSettings selectSettings = new SelectSettings
                {
                    Page = requestData?.Page ?? -1,
                    PageSize = requestData?.PageSize ?? -1,
                    GroupBy = requestData?.GroupBy ?? "",
                    OrderBy = requestData?.OrderBy ?? "",
                    OrderDescendingBy = requestData?.OrderDescendingBy
                };

                string filterText = requestData?.FilterText ?? "";

                // Parameters is null whenever the request is null, and GetFilteredRecords receives
                // it unchanged.
                return await GetFilteredRecords(DatabaseTables.LessonQuizzes, selectSettings, filterText, requestData?.Parameters);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch lesson quizzes: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the provider's GetRecordById result directly, so a missing quiz is reported
        /// however that action reports it.
        /// </summary>
        public async Task<APIResult> GetLessonQuizById(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetLessonQuizByIdModel>(obj);

                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
                }

                TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = DatabaseTables.LessonQuizzes,
                        Id = requestData.Id
                    }
                };

                return await _componentContext.Actions.RunAction(actionRequest);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch quiz: {ex.Message}");
            }
        }

        /// <summary>
        /// Fetches every quiz whose Lesson field equals LessonId using the same single equality
        /// filter as the slide query, and returns the raw provider result.
        /// </summary>
        public async Task<APIResult> GetLessonQuizzesByLessonId(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetLessonQuizzesByLessonIdModel>(obj);

                if (requestData == null || requestData.LessonId == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("LessonId");
                }

                TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = DatabaseTables.LessonQuizzes,
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = DatabaseTableFields.Lesson,
                                Condition = AttributeCondition.EqualTo,
                                Value = requestData.LessonId
                            }
                        }
                    }
                };

                return await _componentContext.Actions.RunAction(actionRequest);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch quiz: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks run in a fixed order: the request and LessonId, then the lesson lookup, then the
        /// signed-in user, and only then the insert. Each failure returns early, so no quiz row is
        /// created.
        /// </summary>
        public async Task<APIResult> CreateLessonQuiz(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<CreateLessonQuizModel>(obj);

                if (requestData == null || requestData.LessonId == Guid.Empty)
                {
                    // This guard and the lookup below both report the field as Lesson, so the
                    // caller sees one field name for either failure.
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");
                }

                APIResult lessonResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = DatabaseTables.Lessons,
                        Id = requestData.LessonId
                    }
                });

                if (lessonResult.Success == false || lessonResult.Data == null)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");
                }

                // The user is resolved only after the lesson is validated, so an unknown lesson is
                // reported even when no user is signed in.
                Guid userId = await GetCurrentUserId();

                // A Guid.Empty result is treated as no resolvable user and stops the insert.
                if (userId == Guid.Empty)
                {
                    return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
                }

                // WhenWritingNull drops null-valued properties from the JSON, so null optional
                // quiz fields do not appear in the stored text. A null QuizQuestions or
                // QuizAnswers as a whole still serializes to the text null.
                JsonSerializerOptions jsonOptions = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };

                // Questions and answers are stored as JSON strings rather than nested objects, and
                // the Lesson key links the quiz to its lesson.
                Dictionary<string, object?> quizData = new Dictionary<string, object?>
                {
                    { DatabaseTableFields.Lesson, requestData.LessonId },
                    { DatabaseTableFields.QuizQuestions, JsonSerializer.Serialize(requestData.QuizQuestions, jsonOptions) },
                    { DatabaseTableFields.QuizAnswers, JsonSerializer.Serialize(requestData.QuizAnswers, jsonOptions) }
                };

                // The resolved userId travels with the insert, which links the new quiz to the
                // signed-in user.
                APIResult insertResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = DatabaseTables.LessonQuizzes,
                        Data = quizData,
                        UserId = userId
                    }
                });

                // On success the inserted data is wrapped in LESSON_QUIZ_CREATED; on failure the
                // provider message goes into LESSON_QUIZ_CREATION_FAILED.
                return insertResult.Success
                    ? SuccessCodes.Get().CoursesApp().LESSON_QUIZ_CREATED.GetAPIResult(insertResult.Data)
                    : ErrorCodes.Get().CoursesApp().LESSON_QUIZ_CREATION_FAILED.GetAPIResult(insertResult.Message);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to create quiz: {ex.Message}");
            }
        }

        /// <summary>
        /// A partial update like UpdateLessonSlide, except that Lesson is compared only with
        /// Guid.Empty. Questions and answers are re-serialized whole when supplied.
        /// </summary>
        public async Task<APIResult> UpdateLessonQuiz(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<UpdateLessonQuizModel>(obj);

                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
                }

                Dictionary<string, object?> quizData = new Dictionary<string, object?>();

                // An empty Lesson skips both the existence lookup and the Lesson key, so the
                // quiz's lesson is left out of the update.
                if (requestData.Lesson != Guid.Empty)
                {
                    APIResult lessonResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel
                        {
                            Collection = DatabaseTables.Lessons,
                            Id = requestData.Lesson
                        }
                    });

                    if (lessonResult.Success == false || lessonResult.Data == null)
                    {
                        return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");
                    }

                    quizData[DatabaseTableFields.Lesson] = requestData.Lesson;
                }

                // A null QuizQuestions is left out of quizData, unlike create, where null is
                // serialized. A supplied value replaces the stored JSON text as a whole.
                if (requestData.QuizQuestions != null)
                {
                    // These are the same options as in CreateLessonQuiz, so updated JSON has the
                    // same shape as created JSON.
                    JsonSerializerOptions jsonOptions = new JsonSerializerOptions
                    {
                        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                    };
                    quizData[DatabaseTableFields.QuizQuestions] = JsonSerializer.Serialize(requestData.QuizQuestions, jsonOptions);
                }

                // Questions and answers are handled independently, so updating answers alone
                // leaves QuizQuestions out of quizData.
                if (requestData.QuizAnswers != null)
                {
                    JsonSerializerOptions jsonOptions = new JsonSerializerOptions
                    {
                        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                    };
                    quizData[DatabaseTableFields.QuizAnswers] = JsonSerializer.Serialize(requestData.QuizAnswers, jsonOptions);
                }

                // If neither Lesson nor either JSON field was supplied, quizData is empty and the
                // update is still sent with just the Id.
                APIResult updateResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = DatabaseTables.LessonQuizzes,
                        Id = requestData.Id,
                        Data = quizData
                    }
                });

                // On success the provider's data is wrapped in LESSON_QUIZ_UPDATED; on failure the
                // provider's message is forwarded inside LESSON_QUIZ_UPDATION_FAILED.
                return updateResult.Success
                    ? SuccessCodes.Get().CoursesApp().LESSON_QUIZ_UPDATED.GetAPIResult(updateResult.Data)
                    : ErrorCodes.Get().CoursesApp().LESSON_QUIZ_UPDATION_FAILED.GetAPIResult(updateResult.Message);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to update quiz: {ex.Message}");
            }
        }
    }
}
