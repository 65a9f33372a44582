/*
 * Grades a submitted lesson quiz against the quiz record stored in the database and returns the
 * score without writing anything back. The request is deserialized and checked for a quiz Id and
 * at least one answer. The quiz is then loaded by id, and its QuizQuestions and QuizAnswers JSON
 * strings are parsed. Correct answers go into a map keyed by question id, and each valid question
 * is graded against the first submitted answer with the same id. Any exception along the way is
 * turned into a generic error carrying the exception message.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using TalteRex.Plugin.Courses.Models;

namespace TalteRex.Plugin.Courses
{
    public partial class CoursesPlugin : TalteRexPluginBase
    {
        public async Task<APIResult> SubmitLessonQuiz(object obj)
        {
            try
            {
                SubmitLessonQuizModel requestData = ActionHelper.DeserializeSingleValue<SubmitLessonQuizModel>(obj);

                // An empty Guid is rejected here, before any database call is made.
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return CoursesPluginErrorCodeExtension
                        .CoursesPlugin(ErrorCodes.Get())
                        .DATA_NOT_VALID
                        .GetAPIResult(nameof(requestData.Id));
                }

                if (requestData.Answers == null || !requestData.Answers.Any())
                {
                    return CoursesPluginErrorCodeExtension
                        .CoursesPlugin(ErrorCodes.Get())
                        .DATA_NOT_VALID
                        .GetAPIResult(nameof(requestData.Answers));
                }

                // Fetch quiz from DB
                APIResult quizResult = await _componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel
                        {
                            Collection = "OBROVIK_PLUGIN_COURSES_LESSON_QUIZZES",
                            Id = requestData.Id
                        }
                    },
                    null
                );

                // A failed or empty lookup is returned unchanged, so the caller sees the database
                // provider's own error.
                if (!quizResult.Success || quizResult.Data == null)
                {
                    return quizResult;
                }

                // Only a dictionary-shaped record is usable; any other Data type is reported as
                // NO_DATA_FOUND.
                Dictionary<string, object> quiz = quizResult.Data as Dictionary<string, object>;
                if (quiz == null)
                {
                    return CoursesPluginErrorCodeExtension
                        .CoursesPlugin(ErrorCodes.Get())
                        .NO_DATA_FOUND
                        .GetAPIResult("Quiz not found");
                }

                // Get questions and correct answers
                var questionsJson = quiz.ContainsKey("QuizQuestions") ? quiz["QuizQuestions"]?.ToString() : null;
                // Both fields are read through ToString, so they must hold JSON text; a missing
                // key or empty text stops grading with NO_DATA_FOUND.
                var answersJson = quiz.ContainsKey("QuizAnswers") ? quiz["QuizAnswers"]?.ToString() : null;

                if (string.IsNullOrEmpty(questionsJson))
                {
                    return CoursesPluginErrorCodeExtension
                        .CoursesPlugin(ErrorCodes.Get())
                        .NO_DATA_FOUND
                        .GetAPIResult("QuizQuestions");
                }

                if (string.IsNullOrEmpty(answersJson))
                {
                    return CoursesPluginErrorCodeExtension
                        .CoursesPlugin(ErrorCodes.Get())
                        .NO_DATA_FOUND
                        .GetAPIResult("QuizAnswers");
                }

                // Parse questions and correct answers
                var questions = JsonConvert.DeserializeObject<List<object>>(questionsJson);
                // Each correct answer must be an object with "id" and "answer" keys. A missing
                // "id" key or a non-numeric id throws, and the catch at the end reports the
                // exception.
                var correctAnswers = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(answersJson);

                // Build answer lookup: questionId -> correct answer
                Dictionary<int, string> answerMap = new Dictionary<int, string>();
                foreach (var a in correctAnswers)
                {
                    int id = Convert.ToInt32(a["id"]);
                    string answer = a["answer"]?.ToString() ?? "";
                    // The indexer overwrites on a repeated id, so the last entry wins: entries {id
                    // 1, "A"} and {id 1, "B"} leave map[1] = "B".
                    answerMap[id] = answer;
                }

                // Grade the quiz
                int score = 0;
                int total = 0;
                var results = new List<object>();

                // Questions are parsed as plain objects and read dynamically, so a member such as
                // id or Choices is resolved only at run time.
                foreach (dynamic q in questions)
                {
                    // Skip items without a valid question id
                    int questionId = 0;
                    // A question with a missing, non-integer or zero id is skipped and does not
                    // count toward Total. An id of "3" is graded, while "abc" or "0" is skipped.
                    if (q.id == null || !int.TryParse(q.id.ToString(), out questionId) || questionId == 0) continue;

                    // With no stored answer the expected value is "", so an empty or missing user
                    // answer to that question grades as correct.
                    string correctAnswer = answerMap.ContainsKey(questionId) ? answerMap[questionId] : "";

                    // Find matching user answer
                    var userAnswer = requestData.Answers.FirstOrDefault(a => a.Id == questionId);
                    string userValue = userAnswer?.Answer ?? "";

                    // Determine question type
                    var choices = q.Choices;
                    // A question whose Choices list is present and non-empty is treated as
                    // multiple choice and needs an exact, case-sensitive match.
                    bool isMCQ = choices != null && choices.Count > 0;

                    bool isCorrect;
                    if (isMCQ)
                    {
                        isCorrect = userValue == correctAnswer;
                    }
                    else
                    {
                        // Free-text answers are trimmed and compared ignoring case, so " Paris "
                        // matches "paris".
                        isCorrect = string.Equals(userValue?.Trim(), correctAnswer?.Trim(), StringComparison.OrdinalIgnoreCase);
                    }

                    if (isCorrect) score++;
                    // Total counts every graded question, so Score never exceeds Total.
                    total++;

                    results.Add(new
                    {
                        QuestionId = questionId,
                        UserAnswer = userValue,
                        CorrectAnswer = correctAnswer,
                        IsCorrect = isCorrect
                    });
                }

                var attemptData = new Dictionary<string, object>
                {
                    { "Quiz", requestData.Id },
                    { "Answers", JsonConvert.SerializeObject(requestData.Answers) },
                    { "Score", score }
                };

                // The response carries Score, Total and one result per graded question, in
                // question order.
                return CoursesPluginSuccessCodeExtension
                    .CoursesPlugin(SuccessCodes.Get())
                    .QUIZ_SUBMITTED
                    .GetAPIResult(new { Score = score, Total = total, Results = results }, null, "");
            }
            catch (Exception e)
            {
                // Parse errors, missing keys and provider exceptions all end here, with the
                // exception message appended to a fixed prefix.
                return GenericErrorCodesExtension
                    .Generic(ErrorCodes.Get())
                    .GENERIC
                    .GetAPIResult($"Quiz submission failed: {e.Message}");
            }
        }
    }
}
