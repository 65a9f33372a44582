/*
 * Three async handlers for the courses app. Two of them check a payload, confirm through database
 * provider actions that the records it references exist, and then insert an enrollment or a
 * lesson-progress record. The third lists issued certificates, each joined with its course record.
 * Every database access is a request to _componentContext.Actions.RunAction naming a provider
 * action and a collection. Each handler maps a failed lookup to a specific error code, returns a
 * failed insert result unchanged, and turns any exception into a generic error carrying the
 * exception message.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;

namespace TalteRex.App.Courses;

public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    /// <summary>
    /// Needs non-empty User and Course ids. It checks that the course exists, then the user, then
    /// rejects an existing enrollment for the same pair before inserting.
    /// </summary>
    public async Task<APIResult> CreateUserEnrollment(object obj)
    {
        try
        {
            CreateUserEnrollmentModel? model = ActionHelper.DeserializeSingleValue<CreateUserEnrollmentModel>(obj);
            // One DATA_NOT_VALID result labelled "User/Course" covers a null payload and either
            // empty id, so the caller cannot tell which of the three cases failed.
            if (model == null || model.User == Guid.Empty || model.Course == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("User/Course");

            TalteRexComponentActionRequest cr = new() { Action = Actions.Get().Provider().Database().GetRecordById, Data = new GetRecordByIdModel { Collection = "OBROVIK_APP_COURSES_COURSES", Id = model.Course } };
            // Any unsuccessful lookup is reported as COURSE_NOT_FOUND, whatever the provider's
            // reason. The course is checked before the user, so when both are missing only the
            // course error comes back.
            if (!(await _componentContext.Actions.RunAction(cr)).Success) return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult();

            TalteRexComponentActionRequest ur = new() { Action = Actions.Get().Provider().Database().GetRecordById, Data = new GetRecordByIdModel { Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS", Id = model.User } };
            if (!(await _componentContext.Actions.RunAction(ur)).Success) return ErrorCodes.Get().CoursesApp().USER_NOT_FOUND.GetAPIResult();

            // Check if user is already enrolled
            TalteRexComponentActionRequest checkEnrollmentRequest = new()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.EqualTo, Value = model.User },
                        new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.EqualTo, Value = model.Course }
                    }
                }
            };

            // The duplicate query filters on both User and Course with equality, so an enrollment
            // by the same user in another course does not count.
            APIResult enrollRes = await _componentContext.Actions.RunAction(checkEnrollmentRequest);
            // Only a successful query whose Data is a non-empty enumerable blocks the insert. A
            // failed query, or Data of another shape, falls through to insertion.
            if (enrollRes.Success && enrollRes.Data is IEnumerable<object> enrolls && enrolls.Any())
            {
                return ErrorCodes.Get().CoursesApp().USER_ALREADY_ENROLLED.GetAPIResult();
            }

            // These six fields are always stored. A null model value takes the default here, so a
            // payload with no progress gives ProgressPercentage 0, IsCompleted false and
            // CertificateURL "".
            Dictionary<string, object> recordData = new Dictionary<string, object>
            {
                { "User", model.User },
                { "Course", model.Course },
                { "ProgressPercentage", model?.ProgressPercentage ?? 0m },
                { "IsCompleted", model?.IsCompleted ?? false },
                { "CertificateIssued", model?.CertificateIssued ?? false },
                { "CertificateURL", model?.CertificateURL ?? "" }
            };

            // Date fields are added only when set, so the stored record omits them instead of
            // holding null. EnrolledOn is not filled in here when the payload lacks it.
            if (model?.LastAccessedOn != null) recordData.Add("LastAccessedOn", model.LastAccessedOn);
            if (model?.ExpiresOn != null) recordData.Add("ExpiresOn", model.ExpiresOn);
            if (model?.CompletedOn != null) recordData.Add("CompletedOn", model.CompletedOn);
            if (model?.EnrolledOn != null) recordData.Add("EnrolledOn", model.EnrolledOn);

            TalteRexComponentActionRequest ir = new()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel { Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS", Data = recordData }
            };

            APIResult res = await _componentContext.Actions.RunAction(ir);
            // On success the insert's Data is wrapped in USER_ENROLLMENT_CREATED. On failure the
            // provider's result goes back as it is.
            return res.Success ? SuccessCodes.Get().CoursesApp().USER_ENROLLMENT_CREATED.GetAPIResult(res.Data) : res;
        }
        catch (Exception ex) { return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to create enrollment: {ex.Message}"); }
    }

    /// <summary>
    /// Stores one progress record for a user's lesson after checking four ids and confirming that
    /// the course, user, lesson and section exist, in that order. Each record is checked on its
    /// own; the code does not compare the ids with one another and runs no duplicate query before
    /// inserting.
    /// </summary>
    public async Task<APIResult> CreateUserLessonProgress(object obj)
    {
        try
        {
            CreateUserLessonProgressModel? model = ActionHelper.DeserializeSingleValue<CreateUserLessonProgressModel>(obj);
            // The checks run in order and return the name of the first bad field. A payload with
            // both Lesson and Section empty yields DATA_NOT_VALID for "Lesson".
            if (model == null) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Data");
            if (model.User == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("User");
            if (model.Lesson == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Lesson");
            if (model.Section == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Section");
            if (model.Course == Guid.Empty) return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course");

            TalteRexComponentActionRequest cr = new() { Action = Actions.Get().Provider().Database().GetRecordById, Data = new GetRecordByIdModel { Collection = "OBROVIK_APP_COURSES_COURSES", Id = model.Course } };
            if (!(await _componentContext.Actions.RunAction(cr)).Success) return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult();

            TalteRexComponentActionRequest ur = new() { Action = Actions.Get().Provider().Database().GetRecordById, Data = new GetRecordByIdModel { Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS", Id = model.User } };
            if (!(await _componentContext.Actions.RunAction(ur)).Success) return ErrorCodes.Get().CoursesApp().USER_NOT_FOUND.GetAPIResult();

            TalteRexComponentActionRequest lr = new() { Action = Actions.Get().Provider().Database().GetRecordById, Data = new GetRecordByIdModel { Collection = "OBROVIK_APP_COURSES_LESSONS", Id = model.Lesson } };
            if (!(await _componentContext.Actions.RunAction(lr)).Success) return ErrorCodes.Get().CoursesApp().LESSON_NOT_FOUND.GetAPIResult();

            TalteRexComponentActionRequest sr = new() { Action = Actions.Get().Provider().Database().GetRecordById, Data = new GetRecordByIdModel { Collection = "OBROVIK_APP_COURSES_SECTIONS", Id = model.Section } };
            if (!(await _componentContext.Actions.RunAction(sr)).Success) return ErrorCodes.Get().CoursesApp().SECTION_NOT_FOUND.GetAPIResult();

            // UserNotes is always stored, as "" when null. The quiz, completion and video fields
            // below are added only when the payload carries them.
            Dictionary<string, object> recordData = new Dictionary<string, object>
            {
                { "User", model.User },
                { "Lesson", model.Lesson },
                { "Section", model.Section },
                { "Course", model.Course },
                { "UserNotes", model?.UserNotes ?? "" }
            };

            // Leaving out null keys means the record holds only the values the caller supplied,
            // for example a video position with no quiz data.
            if (model?.QuizScore != null) recordData.Add("QuizScore", model.QuizScore);
            if (model?.QuizAttempts != null) recordData.Add("QuizAttempts", model.QuizAttempts);
            if (model?.QuizPassed != null) recordData.Add("QuizPassed", model.QuizPassed);
            if (model?.IsCompleted != null) recordData.Add("IsCompleted", model.IsCompleted);
            if (model?.VideoPositionSeconds != null) recordData.Add("VideoPositionSeconds", model.VideoPositionSeconds);
            if (model?.VideoDurationSeconds != null) recordData.Add("VideoDurationSeconds", model.VideoDurationSeconds);

            TalteRexComponentActionRequest ir = new()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel { Collection = "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS", Data = recordData }
            };

            APIResult res = await _componentContext.Actions.RunAction(ir);
            // Same result handling as enrollment creation: LESSON_PROGRESS_CREATED wraps the
            // inserted Data, and a failed insert is returned unchanged.
            return res.Success ? SuccessCodes.Get().CoursesApp().LESSON_PROGRESS_CREATED.GetAPIResult(res.Data) : res;
        }
        catch (Exception ex) { return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to create lesson progress: {ex.Message}"); }
    }

    /// <summary>
    /// Lists enrollments with CertificateIssued true, optionally filtered to one user, each paired
    /// with the dictionary form of its course record.
    /// </summary>
    public async Task<APIResult> GetUserCertificates(object obj)
    {
        try
        {
            Guid? userId = null;
            // obj is read through ToString. Null, or text that does not parse as a Guid, leaves
            // userId unset, so no user filter is added and issued certificates of all users are
            // returned.
            if (obj != null && Guid.TryParse(obj.ToString(), out Guid parsedId))
            {
                userId = parsedId;
            }

            List<DatabaseQuerySearchItem> parameters = new List<DatabaseQuerySearchItem>();
            if (userId != null)
            {
                parameters.Add(new DatabaseQuerySearchItem
                {
                    Name = "User",
                    Condition = AttributeCondition.EqualTo,
                    Value = userId
                });
            }
            
            // Issued certificates
            parameters.Add(new DatabaseQuerySearchItem
            {
                Name = "CertificateIssued",
                Condition = AttributeCondition.EqualTo,
                Value = true
            });

            // With a user id the query has two equality conditions (User and CertificateIssued);
            // without one it has only the CertificateIssued condition.
            TalteRexComponentActionRequest req = new()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Parameters = parameters
                }
            };

            APIResult res = await _componentContext.Actions.RunAction(req);
            
            // Only a successful result with enumerable Data is post-processed. Otherwise the
            // provider's result, failed or of another shape, is returned directly.
            if (res.Success && res.Data != null && res.Data is IEnumerable<object> enumerableObj)
            {
                List<CourseCertificateModel> certificates = new List<CourseCertificateModel>();
                
                foreach (object item in enumerableObj)
                {
                    // Try to get Course ID
                    var json = TalteRex.Abstractions.Serialization.WorkspaceSerializationHelpers.Serialize(item);
                    // Serializing and deserializing the item turns a record of any runtime type
                    // into a string-keyed dictionary, so its fields can be read by name.
                    var parsedDict = TalteRex.Abstractions.Serialization.WorkspaceSerializationHelpers.Deserialize<Dictionary<string, object>>(json);
                    
                    if (parsedDict != null && parsedDict.ContainsKey("Course") && parsedDict["Course"] != null)
                    {
                        // Guid.Parse throws when the Course value is not a Guid. The outer catch
                        // then returns the generic error, and the certificates already gathered
                        // are lost.
                        Guid courseId = Guid.Parse(parsedDict["Course"]?.ToString() ?? String.Empty);
                        TalteRexComponentActionRequest courseReq = new()
                        {
                            Action = Actions.Get().Provider().Database().GetRecordById,
                            Data = new GetRecordByIdModel { Collection = "OBROVIK_APP_COURSES_COURSES", Id = courseId }
                        };
                        // One course lookup is made per enrollment, so n enrollments cost n+1
                        // provider calls in total.
                        APIResult courseRes = await _componentContext.Actions.RunAction(courseReq);
                        
                        // An enrollment whose course lookup fails or returns no data is left out
                        // of the list without any error.
                        if (courseRes.Success && courseRes.Data != null)
                        {
                            var courseJson = TalteRex.Abstractions.Serialization.WorkspaceSerializationHelpers.Serialize(courseRes.Data);
                            var courseDict = TalteRex.Abstractions.Serialization.WorkspaceSerializationHelpers.Deserialize<Dictionary<string, object>>(courseJson);
                            
                            // CertificateUrl is null when the enrollment has no CertificateURL
                            // key. Enrollment keeps every field of the enrollment record.
                            certificates.Add(new CourseCertificateModel
                            {
                                CertificateUrl = parsedDict.ContainsKey("CertificateURL") ? parsedDict["CertificateURL"]?.ToString() : null,
                                Enrollment = parsedDict,
                                Course = courseDict
                            });
                        }
                    }
                }
                
                // CERTIFICATE_ISSUED is returned even when the list is empty, for instance when no
                // enrollment has an issued certificate.
                return SuccessCodes.Get().CoursesApp().CERTIFICATE_ISSUED.GetAPIResult(certificates);
            }

            return res;
        }
        catch (Exception ex) { return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch certificates: {ex.Message}"); }
    }
}
