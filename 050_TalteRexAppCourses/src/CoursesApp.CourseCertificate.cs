/*
 * Records a user's progress on a lesson after confirming that every record it refers to exists. It
 * first checks the incoming model and its IDs. It then runs four lookups in a fixed order: course,
 * user, lesson, section. The first lookup that fails ends the call with its own not-found error.
 * Only after all four pass does it insert the progress record, so no row is written for a missing
 * course, user, lesson or section.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.App.Courses.Models;
using QRCoder;
using QuestPDF.Fluent;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalteRex.App.Courses;

public partial class CoursesApp
{
    public async Task<APIResult> CreateUserLessonProgress(object obj)
    {
        // A null result covers input that could not be read as the model, and it is reported as
        // invalid "Data".
        CreateUserLessonProgressModel? model = ActionHelper.DeserializeSingleValue<CreateUserLessonProgressModel>(obj);

        if (model == null) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Data");
        // The IDs are checked in the order User, Lesson, Section, Course, and the first empty one
        // is named in the error. For example, if both Lesson and Course are empty, only "Lesson"
        // is reported.
        if (model.User == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("User");
        if (model.Lesson == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");
        if (model.Section == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Section");
        if (model.Course == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course");

        try
        {
            TalteRexComponentActionRequest checkCourse = new()
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel { Collection = "OBROVIK_APP_COURSES_COURSES", Id = model.Course }
            };

            APIResult courseResult = await _componentContext.Actions.RunAction(checkCourse);

            // A lookup counts as found only when it succeeds and its Data is a dictionary. A
            // successful call that returns any other shape still gives COURSE_NOT_FOUND.
            if (!courseResult.Success || courseResult.Data is not Dictionary<string, object>)
            {
                return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult("");
            }

            APIResult userResult = await GetUserById(model.User);

            // Only the user lookup's Success flag is checked here; the shape of its Data is not.
            if (!userResult.Success)
            {
                return ErrorCodes.Get().CoursesApp().USER_NOT_FOUND.GetAPIResult("");
            }

            TalteRexComponentActionRequest checkLesson = new()
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel { Collection = "OBROVIK_APP_COURSES_LESSONS", Id = model.Lesson }
            };

            APIResult lessonResult = await _componentContext.Actions.RunAction(checkLesson);

            if (!lessonResult.Success || lessonResult.Data is not Dictionary<string, object>)
            {
                return ErrorCodes.Get().CoursesApp().LESSON_NOT_FOUND.GetAPIResult("");
            }

            TalteRexComponentActionRequest checkSection = new()
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel { Collection = "OBROVIK_APP_COURSES_SECTIONS", Id = model.Section }
            };

            APIResult sectionResult = await _componentContext.Actions.RunAction(checkSection);

            if (!sectionResult.Success || sectionResult.Data is not Dictionary<string, object>)
            {
                return ErrorCodes.Get().CoursesApp().SECTION_NOT_FOUND.GetAPIResult("");
            }

            // The four IDs are always stored. A null UserNotes is stored as an empty string, so
            // that key is always present.
            Dictionary<string, object> colAdditionalData = new()
            {
                { "User", model.User },
                { "Lesson", model.Lesson },
                { "Section", model.Section },
                { "Course", model.Course },
                { "UserNotes", model?.UserNotes ?? "" }
            };

            // The optional quiz, completion and video values are added only when they are
            // non-null. An unset value leaves its key out of the record rather than storing null.
            if (model?.QuizScore != null) colAdditionalData.Add("QuizScore", model.QuizScore);
            if (model?.QuizAttempts != null) colAdditionalData.Add("QuizAttempts", model.QuizAttempts);
            if (model?.QuizPassed != null) colAdditionalData.Add("QuizPassed", model.QuizPassed);
            if (model?.IsCompleted != null) colAdditionalData.Add("IsCompleted", model.IsCompleted);
            if (model?.VideoPositionSeconds != null) colAdditionalData.Add("VideoPositionSeconds", model.VideoPositionSeconds);
            if (model?.VideoDurationSeconds != null) colAdditionalData.Add("VideoDurationSeconds", model.VideoDurationSeconds);

            TalteRexComponentActionRequest request = new()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS",
                    Data = colAdditionalData
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(request);

            // On success the inserted data is wrapped in LESSON_PROGRESS_CREATED. On failure the
            // insert's own result is passed back unchanged.
            return result.Success ? SuccessCodes.Get().CoursesApp().LESSON_PROGRESS_CREATED.GetAPIResult(result.Data) : result;
        }
        catch (Exception ex)
        {
            // Any exception from the lookups or the insert becomes a generic error that carries
            // the exception message.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to create lesson progress: {ex.Message}");
        }
    }
}
