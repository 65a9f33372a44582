/*
 * Grades a submitted lesson quiz. It checks the request, loads the quiz record by id through the
 * database provider's get-by-id action, and parses the record's JSON question list and answer key.
 * Each submitted answer is compared against the key, and the method returns the score, the number
 * of graded questions and a per-question breakdown. Problems with the request or the record become
 * error results, and any thrown exception becomes a generic error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Models;
using Newtonsoft.Json;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp
    {
        public async Task<APIResult> SubmitLessonQuiz(object obj)
        {
            try
            {
                SubmitLessonQuizModel requestData = ActionHelper.DeserializeSingleValue<SubmitLessonQuizModel>(obj);

                // A missing quiz id or an empty answer list is rejected before any database call.
                // The rejection names the field that failed.
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id");
                }

                if (requestData.Answers == null || !requestData.Answers.Any())
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Answers");
                }

                APIResult quizResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSON_QUIZZES",
                        Id = requestData.Id
                    }
                }, null);

                // A failed lookup, or one that returned no data, is handed back to the caller as
                // it came.
                if (!quizResult.Success || quizResult.Data == null)
                {
                    return quizResult;
                }

                Dictionary<string, object> quiz = quizResult.Data as Dictionary<string, object>;
                if (quiz == null)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult("Quiz not found");
                }

                // The question list and the answer key are stored as JSON strings on the record. A
                // missing key or a null value leaves the variable null, which the checks below
                // report as not found.
                dynamic quizQuestions = quiz.ContainsKey("QuizQuestions") ? quiz["QuizQuestions"]?.ToString() : null;
                dynamic quizAnswers = quiz.ContainsKey("QuizAnswers") ? quiz["QuizAnswers"]?.ToString() : null;

                if (string.IsNullOrEmpty(quizQuestions))
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult("QuizQuestions");
                }

                if (string.IsNullOrEmpty(quizAnswers))
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult("QuizAnswers");
                }

                var questions = JsonConvert.DeserializeObject<List<object>>(quizQuestions);
                var answers = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(quizAnswers);

                var correctAnswers = new Dictionary<int, string>();
                // Builds a lookup from question id to correct answer. A duplicate id keeps the
                // later entry. An entry without "id" or "answer" throws, and the catch at the end
                // turns that into the generic error.
                foreach (var answer in answers)
                {
                    int id = Convert.ToInt32(answer["id"]);
                    string correct = answer["answer"]?.ToString() ?? "";
                    correctAnswers[id] = correct;
                }

                int score = 0;
                int maxScore = 0;
                var questionResults = new List<object>();

                foreach (var q in questions)
                {
                    int questionId = 0;
                    // Questions with no id, an id that isn't an integer, or id 0 are skipped. They
                    // don't count toward the total.
                    if (q.id == null || !int.TryParse(q.id.ToString(), out questionId) || questionId == 0)
                    {
                        continue;
                    }

                    maxScore++;
                    // A question with no entry in the answer key is compared against an empty
                    // string.
                    string correct = correctAnswers.ContainsKey(questionId) ? correctAnswers[questionId] : "";
                    // If the learner sent the same question id more than once, the first answer is
                    // used. An unanswered question is graded as an empty string.
                    string submitted = requestData.Answers.FirstOrDefault(a => a.Id == questionId)?.Answer ?? "";
                    bool isMcq = q.Choices != null && q.Choices.Count > 0;
                    // A question with a non-empty Choices list needs an exact, case-sensitive
                    // match. Other questions are trimmed and compared ignoring case, so " Paris "
                    // matches "paris" for free text but not for a choice question.
                    bool isCorrect = isMcq ? submitted == correct : string.Equals(submitted?.Trim(), correct?.Trim(), StringComparison.OrdinalIgnoreCase);
                    if (isCorrect)
                    {
                        score++;
                    }
                    questionResults.Add(new
                    {
                        id = questionId,
                        submitted = submitted,
                        correct = correct,
                        isCorrect = isCorrect
                    });
                }

                Dictionary<string, object> newList = new()
                {
                    { "Quiz", requestData.Id},
                    { "Answers", JsonConvert.SerializeObject(requestData.Answers)},
                    { "Score", score}
                };


                // For example, if four of five graded questions are right, the result has score 4,
                // total 5 and five result entries.
                return CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get()).QUIZ_SUBMITTED.GetAPIResult(new
                {
                    score = score,
                    total = maxScore,
                    results = questionResults
                });
            }
            catch (Exception ex)
            {
                // Malformed JSON, missing keys and failed conversions all end here, and the
                // exception message is added to the error.
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"Quiz submission failed: {ex.Message}");
            }
        }
    }
}
