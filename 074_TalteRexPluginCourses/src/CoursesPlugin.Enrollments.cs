/*
 * Creates two kinds of per-user course records: a user's enrollment in a course, and a user's
 * progress on one lesson. Both methods follow the same path. They deserialize the request and
 * reject empty ids. They then confirm that each referenced record exists through GetRecordById
 * actions on the component context. Finally they build a field dictionary and send one
 * InsertRecord action. Enrollment creation also runs a GetRecords lookup for an existing
 * User/Course pair before inserting. Any exception along the way is turned into a generic error
 * result that carries the exception message, instead of propagating.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Plugin.Courses.Models;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using TalteRex.Abstractions.Providers.Database;
using System.Linq.Expressions;
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses;

public partial class CoursesPlugin : TalteRexPluginBase
{
    #region CreateUserEnrollment

    /// <summary>
    /// On success this returns USER_ENROLLMENT_CREATED wrapping the insert's data. A failed insert
    /// is returned unchanged, so callers see the database provider's own result rather than a
    /// plugin error code.
    /// </summary>
    public async Task<APIResult> CreateUserEnrollment(object obj)
    {
        try
        {
            // Deserialization may yield null, and the next check catches that before any field is
            // read.
            var enrollment = ActionHelper.DeserializeSingleValue<CreateUserEnrollmentModel>(obj);
            
            // Both ids are required. A request with either one left as Guid.Empty stops here with
            // a single combined "User/Course" hint, before any database call is made.
            if (enrollment == null || enrollment.User == Guid.Empty || enrollment.Course == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("User/Course");
            }

            // Verify course exists
            var courseId = enrollment.Course;
            var courseData = new GetRecordByIdModel { Collection = "OBROVIK_PLUGIN_COURSES_COURSES", Id = courseId };
            var courseQuery = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = courseData
            };

            var courseResult = await _componentContext.Actions.RunAction(courseQuery);
            // A lookup counts as found only when it succeeds and its Data is a dictionary. A
            // successful call whose Data has any other shape still yields COURSE_NOT_FOUND.
            if (!courseResult.Success || courseResult.Data is not Dictionary<string, object>)
            {
                return ErrorCodes.Get().CoursesPlugin().COURSE_NOT_FOUND.GetAPIResult("");
            }

            // Verify user exists
            var userData = new GetRecordByIdModel { Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS", Id = enrollment.User };
            var userQuery = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = userData
            };

            var userResult = await _componentContext.Actions.RunAction(userQuery);
            // The user lookup follows the same rule as the course lookup. It runs only after the
            // course was found, so a request where both are missing reports COURSE_NOT_FOUND.
            if (!userResult.Success || userResult.Data is not Dictionary<string, object>)
            {
                return ErrorCodes.Get().CoursesPlugin().USER_NOT_FOUND.GetAPIResult("");
            }

            // Check if user is already enrolled
            var checkExistingData = new GetRecordsModel
            {
                Collection = "OBROVIK_PLUGIN_COURSES_USER_ENROLLMENTS",
                Parameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.Equal, Value = enrollment.User },
                    new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.Equal, Value = enrollment.Course }
                }
            };

            var checkExistingQuery = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = checkExistingData
            };

            var existingResult = await _componentContext.Actions.RunAction(checkExistingQuery);
            // Only a successful lookup that returns at least one matching record blocks the
            // insert. If the query fails or its Data is not an enumerable, the method goes on and
            // inserts. For example, an existing row with the same User and Course returns
            // USER_ALREADY_ENROLLED.
            if (existingResult.Success && existingResult.Data is IEnumerable<dynamic> existing && existing.Any())
            {
                return ErrorCodes.Get().CoursesPlugin().USER_ALREADY_ENROLLED.GetAPIResult("");
            }

            // Create enrollment
            var enrollmentData = new Dictionary<string, object?>
            {
                { "User", enrollment.User },
                { "Course", enrollment.Course },
                { "ProgressPercentage", enrollment?.ProgressPercentage ?? 0 },
                { "IsCompleted", enrollment?.IsCompleted ?? false },
                { "CertificateIssued", enrollment?.CertificateIssued ?? false },
                { "CertificateURL", enrollment?.CertificateURL ?? "" }
            };

            // Optional dates are added only when set, so an unset date is left out of the insert
            // entirely rather than stored as null. The progress, flag and URL fields above always
            // get a value instead, falling back to 0, false or an empty string.
            if (enrollment?.LastAccessedOn.HasValue == true)
            {
                enrollmentData.Add("LastAccessedOn", enrollment.LastAccessedOn);
            }

            if (enrollment?.ExpiresOn.HasValue == true)
            {
                enrollmentData.Add("ExpiresOn", enrollment.ExpiresOn);
            }

            if (enrollment?.CompletedOn.HasValue == true)
            {
                enrollmentData.Add("CompletedOn", enrollment.CompletedOn);
            }

            if (enrollment?.EnrolledOn.HasValue == true)
            {
                enrollmentData.Add("EnrolledOn", enrollment.EnrolledOn);
            }

            // The duplicate check above uses this same collection name. Both must stay in step for
            // that check to see rows inserted here.
            var createData = new InsertRecordModel { Collection = "OBROVIK_PLUGIN_COURSES_USER_ENROLLMENTS", Data = enrollmentData };

            var createQuery = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = createData
            };

            var result = await _componentContext.Actions.RunAction(createQuery);

            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().USER_ENROLLMENT_CREATED.GetAPIResult(result.Data)
                : result;
        }
        catch (Exception ex)
        {
            // Exceptions from deserialization or from any action call end here, and the exception
            // message is passed through in the result text.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to create enrollment: {ex.Message}");
        }
    }

    #endregion

    #region CreateUserLessonProgress

    /// <summary>
    /// Inserts one progress row for a user, lesson, section and course. All four ids must be
    /// non-empty and each must resolve to an existing record first. Returns LESSON_PROGRESS_CREATED
    /// with the insert data, or the provider's failed result as it came back.
    /// </summary>
    public async Task<APIResult> CreateUserLessonProgress(object obj)
    {
        try
        {
            var progress = ActionHelper.DeserializeSingleValue<CreateUserLessonProgressModel>(obj);
            
            if (progress == null)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Data");
            }

            // Ids are checked one at a time in the order User, Lesson, Section, Course, and the
            // first empty one is named in the error. For example, a request with User set but
            // Lesson and Section empty returns DATA_NOT_VALID with "Lesson".
            if (progress.User == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("User");
            }

            if (progress.Lesson == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Lesson");
            }

            if (progress.Section == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Section");
            }

            if (progress.Course == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Course");
            }

            // Verify course exists
            var courseData = new GetRecordByIdModel { Collection = "OBROVIK_PLUGIN_COURSES_COURSES", Id = progress.Course };
            var courseQuery = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = courseData
            };

            // The four lookups run one after another in the order course, user, lesson, section,
            // so only the first missing record is reported. Each record counts as found only if
            // the call succeeds and returns a dictionary.
            var courseResult = await _componentContext.Actions.RunAction(courseQuery);
            if (!courseResult.Success || courseResult.Data is not Dictionary<string, object>)
            {
                return ErrorCodes.Get().CoursesPlugin().COURSE_NOT_FOUND.GetAPIResult("");
            }

            // Verify user exists
            var userData = new GetRecordByIdModel { Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS", Id = progress.User };
            var userQuery = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = userData
            };

            var userResult = await _componentContext.Actions.RunAction(userQuery);
            if (!userResult.Success || userResult.Data is not Dictionary<string, object>)
            {
                return ErrorCodes.Get().CoursesPlugin().USER_NOT_FOUND.GetAPIResult("");
            }

            // Verify lesson exists
            var lessonData = new GetRecordByIdModel { Collection = "OBROVIK_PLUGIN_COURSES_LESSONS", Id = progress.Lesson };
            var lessonQuery = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = lessonData
            };

            var lessonResult = await _componentContext.Actions.RunAction(lessonQuery);
            if (!lessonResult.Success || lessonResult.Data is not Dictionary<string, object>)
            {
                return ErrorCodes.Get().CoursesPlugin().LESSON_NOT_FOUND.GetAPIResult("");
            }

            // Verify section exists
            var sectionData = new GetRecordByIdModel { Collection = "OBROVIK_PLUGIN_COURSES_SECTIONS", Id = progress.Section };
            var sectionQuery = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = sectionData
            };

            var sectionResult = await _componentContext.Actions.RunAction(sectionQuery);
            if (!sectionResult.Success || sectionResult.Data is not Dictionary<string, object>)
            {
                return ErrorCodes.Get().CoursesPlugin().SECTION_NOT_FOUND.GetAPIResult("");
            }

            // Create lesson progress
            var progressData = new Dictionary<string, object?>
            {
                { "User", progress.User },
                { "Lesson", progress.Lesson },
                { "Section", progress.Section },
                { "Course", progress.Course },
                { "UserNotes", progress?.UserNotes ?? "" }
            };

            // Quiz, completion and video fields are written only when they have a value, so an
            // unset field is absent from the insert. UserNotes is always written, as an empty
            // string when missing.
            if (progress?.QuizScore.HasValue == true)
            {
                progressData.Add("QuizScore", progress.QuizScore);
            }

            if (progress?.QuizAttempts.HasValue == true)
            {
                progressData.Add("QuizAttempts", progress.QuizAttempts);
            }

            if (progress?.QuizPassed.HasValue == true)
            {
                progressData.Add("QuizPassed", progress.QuizPassed);
            }

            if (progress?.IsCompleted.HasValue == true)
            {
                progressData.Add("IsCompleted", progress.IsCompleted);
            }

            if (progress?.VideoPositionSeconds.HasValue == true)
            {
                progressData.Add("VideoPositionSeconds", progress.VideoPositionSeconds);
            }

            if (progress?.VideoDurationSeconds.HasValue == true)
            {
                progressData.Add("VideoDurationSeconds", progress.VideoDurationSeconds);
            }

            var createData = new InsertRecordModel { Collection = "OBROVIK_PLUGIN_COURSES_USER_LESSON_PROGRESS", Data = progressData };

            var createQuery = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = createData
            };

            // Each call sends a fresh InsertRecord. No lookup for an existing row of the same user
            // and lesson precedes it here.
            var result = await _componentContext.Actions.RunAction(createQuery);

            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().LESSON_PROGRESS_CREATED.GetAPIResult(result.Data)
                : result;
        }
        catch (Exception ex)
        {
            // Any exception ends here and becomes a generic error whose text ends with the
            // exception message.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to create lesson progress: {ex.Message}");
        }
    }

    #endregion
}
