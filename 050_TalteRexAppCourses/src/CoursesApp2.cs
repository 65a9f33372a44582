/*
 * Grades a learner's submission for a lesson quiz. It validates the request, loads the quiz record
 * by id, and parses the record's stored question list and answer key from JSON. It then compares
 * each submitted answer with the key and returns the score, the number of graded questions and a
 * result for each question. Any exception, such as a key entry that lacks a required field,
 * becomes a generic error result with the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;
using Newtonsoft.Json;
namespace TalteRex.App.Courses
{
    public partial class CoursesApp : TalteRexAppBase, ICoursesApp
    {
        public async Task<APIResult> SubmitLessonQuiz(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<SubmitLessonQuizModel>(obj);
                // A missing id or an empty answer list is rejected here, before any database call
                // is made.
                if (requestData == null || requestData.Id == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
                if (requestData.Answers == null || !requestData.Answers.Any()) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Answers");

                var getQuizResult = await _componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel { Collection = "OBROVIK_APP_COURSES_LESSON_QUIZZES", Id = requestData.Id }
                    });

                // A failed lookup, or a success that carries no data, is passed back to the caller
                // unchanged.
                if (!getQuizResult.Success || getQuizResult.Data == null) return getQuizResult;

                // The record must be exactly a string-keyed dictionary of dynamic values; any
                // other shape is reported as not found.
                if (getQuizResult.Data is not Dictionary<string, dynamic> quiz) return ErrorCodes.Get().CoursesApp().NO_DATA_FOUND.GetAPIResult("Quiz not found");

                var quizQ = quiz.ContainsKey("QuizQuestions") ? quiz["QuizQuestions"]?.ToString() : null;
                var quizA = quiz.ContainsKey("QuizAnswers") ? quiz["QuizAnswers"]?.ToString() : null;
                if (string.IsNullOrEmpty(quizQ)) return ErrorCodes.Get().CoursesApp().NO_DATA_FOUND.GetAPIResult("QuizQuestions");
                if (string.IsNullOrEmpty(quizA)) return ErrorCodes.Get().CoursesApp().NO_DATA_FOUND.GetAPIResult("QuizAnswers");

                var questions = JsonConvert.DeserializeObject<List<dynamic>>(quizQ);
                var answers = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(quizA);

                // Build lookup: questionId -> expected answer (as string)
                var answerLookup = new Dictionary<int, string>();
                foreach (var a in answers)
                {
                    // Each key entry needs both an "id" and an "answer" field, and a missing field
                    // throws into the catch below. If an id repeats, the later entry overwrites
                    // the earlier one.
                    int qid = Convert.ToInt32(a["id"]);
                    string ansStr = a["answer"]?.ToString() ?? "";
                    answerLookup[qid] = ansStr;
                }

                // Prepare result (running totals)
                int score = 0; // number correct
                int totalGraded = 0; // number of graded questions
                var results = new List<object>();

                foreach (var q in questions)
                {
                    int questionId = 0;
                    // Ids are parsed from their string form, so both 3 and "3" are accepted.
                    // Questions with no id, a non-numeric id or id 0 are skipped and not counted
                    // in the total.
                    if (q.id == null || !int.TryParse(q.id.ToString(), out questionId) || questionId == 0) continue;

                    totalGraded++;

                    // The stored expected answer; a question with no key entry expects an empty
                    // string.
                    var given = answerLookup.ContainsKey(questionId) ? answerLookup[questionId] : "";
                    // If the learner sent several answers for one id, only the first is used. An
                    // unanswered question is compared as an empty string.
                    var aq = requestData.Answers.FirstOrDefault(a => a.Id == questionId)?.Answer ?? "";

                    // Choice questions compare exactly; others ignore case and surrounding spaces
                    bool isChoiceQuestion = q.Choices != null && q.Choices.Count > 0;
                    // For example, a choice question keyed "B" fails for "b", while a text
                    // question keyed "Paris" passes for " paris ".
                    bool isCorrect = isChoiceQuestion
                        ? aq == given
                        : string.Equals(aq?.Trim(), given?.Trim(), StringComparison.OrdinalIgnoreCase);

                    if (isCorrect) score++;
                    results.Add(new { id = questionId, given = aq, expected = given, correct = isCorrect });
                }

                var saveData = new Dictionary<string, object>
                {
                    { "Quiz", requestData.Id },
                    { "Answers", JsonConvert.SerializeObject(requestData.Answers) },
                    { "Score", score }
                };                

                // The score can never exceed the total, because both are counted in the same loop
                // over graded questions.
                return SuccessCodes.Get().CoursesApp().QUIZ_SUBMITTED.GetAPIResult(new { score = score, total = totalGraded, results = results });
            }
            catch (Exception er)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Quiz submission failed: " + er.Message);
            }
        }
    }
}
