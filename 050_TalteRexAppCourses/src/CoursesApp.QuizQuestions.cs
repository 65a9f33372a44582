/*
 * Handles three lesson-quiz requests on CoursesApp, each against the
 * OBROVIK_APP_COURSES_LESSON_QUIZZES collection: deleting by a list of ids, deleting all quizzes
 * of a lesson, and listing a lesson's quizzes without their answers. Each method deserializes the
 * untyped payload into its request model and validates it before any database work. It then hands
 * a database provider action to _componentContext.Actions.RunAction. Any exception is caught and
 * returned as a generic error result carrying the exception message, so callers receive an
 * APIResult instead of a throw.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Constants;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalteRex.App.Courses;
using static TalteRex.Abstractions.Core.Actions;
using static TalteRex.Abstractions.Core.ErrorCodes;
using static TalteRex.Abstractions.Core.GenericErrorCodes;
using static TalteRex.Abstractions.Core.ProviderActions;
using static TalteRex.Abstractions.Core.SuccessCodes;
using static TalteRex.Abstractions.Providers.Database.DatabaseProviderActions;

public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    /// <summary>
    /// Deletes quiz records from OBROVIK_APP_COURSES_LESSON_QUIZZES using the database provider actions.
    /// Expects JSON payload: { "ids": [Guid, ...] }
    /// </summary>
    public async Task<APIResult> DeleteLessonQuizzes(object obj)
    {
        try
        {
            var model = obj.DeserializeSingleValue<DeleteLessonQuizzesModel>();
            // A null model and a null Ids list both become an empty list, so the check below
            // rejects them. For example, a payload of {"ids": []} returns DATA_NOT_VALID for "Ids"
            // and makes no database call.
            var idsToDelete = model?.Ids ?? new List<Guid>();

            if (!idsToDelete.Any())
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Ids");
            }

            APIResult deleteResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_APP_COURSES_LESSON_QUIZZES",
                    Ids = idsToDelete
                }
            });

            // The provider's outcome is mapped to course-specific codes. On failure, the
            // provider's message is passed through as the error detail.
            return deleteResult.Success ? SuccessCodes.Get().CoursesApp().LESSON_QUIZ_DELETED.GetAPIResult() : ErrorCodes.Get().CoursesApp().LESSON_QUIZ_DELETION_FAILED.GetAPIResult(deleteResult.Message);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete quiz: " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes a quiz record from OBROVIK_APP_COURSES_LESSON_QUIZZES using the database provider actions.
    /// Expects JSON payload: { "lessonId": "Guid" }
    /// </summary>
    public async Task<APIResult> DeleteLessonQuizByLessonId(object obj)
    {
        try
        {
            var model = obj.DeserializeSingleValue<DeleteLessonQuizzesByLessonIdModel>();

            // A missing model and an empty lesson id are rejected alike, before any delete request
            // is built.
            if (model == null || model.LessonId == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("LessonId");
            }

            // Unlike DeleteLessonQuizzes, this returns the provider's APIResult unchanged rather
            // than mapping it to course success or error codes.
            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_APP_COURSES_LESSON_QUIZZES",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            // Quiz records are matched on their "Lesson" field, which is the same
                            // field the read in GetLessonQuizQuestions filters on.
                            Name = "Lesson",
                            Condition = AttributeCondition.Equal,
                            Value = model.LessonId
                        }
                    }
                }
            });
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete quiz: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns every quiz record of one lesson, with the QuizAnswers entry removed from each.
    /// Expects JSON payload: { "lessonId": "Guid" }.
    /// </summary>
    public async Task<APIResult> GetLessonQuizQuestions(object obj)
    {
        try
        {
            // Deserialize the payload to get the lesson ID
            var model = obj.DeserializeSingleValue<GetLessonQuizQuestionsModel>();

            if (model == null || model.LessonId == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("LessonId");
            }

            // Create a database request to get all quizzes for this lesson
            var getRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_LESSON_QUIZZES",
                    Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Lesson",
                                Condition = AttributeCondition.Equal,
                                Value = model.LessonId
                            }
                        }
                }
            };

            APIResult getResult = await _componentContext.Actions.RunAction(getRequest);

            // A provider failure, or a success with no data, is returned as-is, so the caller sees
            // the provider's code rather than a course code.
            if (getResult.Success == false || getResult.Data == null)
            {
                return getResult;
            }

            // If Data is not a list of dictionaries, the cast yields null and an empty list is
            // used. The call then succeeds with no questions.
            List<Dictionary<string, object>> quizzes = getResult.Data as List<Dictionary<string, object>>
                ?? new List<Dictionary<string, object>>();

            // Strip QuizAnswers (correctness is intentionally hidden from student API)
            var result = quizzes.Select(quiz =>
            {
                // Removing the key from a new dictionary leaves the records held in getResult.Data
                // untouched. The copy is shallow, so nested values stay shared with the originals.
                var copy = new Dictionary<string, object>(quiz);
                if (copy.ContainsKey("QuizAnswers"))
                {
                    copy.Remove("QuizAnswers");
                }
                return copy;
            }).ToList();

            // The list holds one stripped copy per fetched quiz, in the provider's order.
            return SuccessCodes.Get().CoursesApp().LESSONS_QUESTIONS_LOADED.GetAPIResult(result);
        }
        catch (Exception ex)
        {
            // Read failures use the same generic code as the deletes, but the message prefix reads
            // "fetch" instead of "delete".
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch quiz: " + ex.Message);
        }
    }
}
