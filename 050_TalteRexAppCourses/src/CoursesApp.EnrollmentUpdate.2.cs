/*
 * Applies a partial update to an existing enrollment: each nullable request field that carries a
 * value is written, and a field left null keeps its stored value. A changed course or user is
 * first checked for existence, then the resulting user and course pair is checked against other
 * enrollments, all before anything is written. After a successful update, a request that marks the
 * enrollment completed also triggers certificate issuance for it. Validation failures return
 * courses error codes, and any exception becomes a generic error.
 */
using System.Linq.Expressions;
using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Mail;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using TalteRex.App.Courses.Models.DatabaseSchema;
using TalteRex.App.Courses.Options;

namespace TalteRex.App.Courses;

public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    public async Task<APIResult> UpdateUserEnrollment(object obj)
    {
        try
        {
            UpdateUserEnrollmentModel? requestData = ActionHelper.DeserializeSingleValue<UpdateUserEnrollmentModel>(obj);

            // Id identifies the enrollment to change and is the only required field.
            if (requestData is null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
            }

            Dictionary<string, object?> setClause = new Dictionary<string, object?>();

            // A null or empty Course means no change of course. Only the Success flag of the
            // lookup is checked here, so the shape of the returned record is not inspected.
            if (requestData.Course is not null && requestData.Course != Guid.Empty)
            {
                TalteRexComponentActionRequest checkCourseRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSES",
                        Id = requestData.Course.Value
                    }
                };
                APIResult courseResult = await _componentContext.Actions.RunAction(checkCourseRequest);
                if (!courseResult.Success)
                {
                    return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult();
                }
                // Nothing is written yet, because a later failed check returns before the update
                // and this entry is dropped with it.
                setClause.Add("Course", requestData.Course.Value);
            }

            if (requestData.User is not null && requestData.User != Guid.Empty)
            {
                TalteRexComponentActionRequest checkUserRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                        Id = requestData.User.Value
                    }
                };
                APIResult userResult = await _componentContext.Actions.RunAction(checkUserRequest);
                if (!userResult.Success)
                {
                    return ErrorCodes.Get().CoursesApp().USER_NOT_FOUND.GetAPIResult();
                }
                setClause.Add("User", requestData.User);
            }

            // The duplicate check runs only when User or Course is supplied, so an update that
            // touches other fields alone never queries for other enrollments.
            if ((requestData.User is not null && requestData.User != Guid.Empty) || (requestData.Course is not null && requestData.Course != Guid.Empty))
            {
                // A field the update leaves out keeps the enrollment's stored value, and the
                // enrollment itself is no duplicate while the pair stays as stored.
                var stored = (await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel { Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS", Id = requestData.Id }
                })).Data as Dictionary<string, object>;
                // If the stored enrollment cannot be loaded, or a value does not parse, the out
                // Guid is Guid.Empty. The target pair then differs from the stored one, and any
                // match blocks the update.
                Guid.TryParse(stored?.GetValueOrDefault("User")?.ToString(), out Guid storedUser);
                Guid.TryParse(stored?.GetValueOrDefault("Course")?.ToString(), out Guid storedCourse);
                Guid targetUser = requestData.User is not null && requestData.User != Guid.Empty ? requestData.User.Value : storedUser;
                Guid targetCourse = requestData.Course is not null && requestData.Course != Guid.Empty ? requestData.Course.Value : storedCourse;
                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.Equal, Value = targetUser },
                            new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.Equal, Value = targetCourse },
                        }
                    }
                };
                var result = await _componentContext.Actions.RunAction(request);
                // Matches count only when the target pair differs from the stored pair. For stored
                // (U1, C1), moving to course C2 queries (U1, C2) and any row found blocks the
                // update. Resending C1 gives a target equal to the stored pair, so the row found
                // is this enrollment itself and is ignored.
                if (result.Success && (targetUser != storedUser || targetCourse != storedCourse) && result.Data is IEnumerable<object> data && data.Any())
                {
                    return ErrorCodes.Get().CoursesApp().USER_ALREADY_ENROLLED.GetAPIResult();
                }
            }

            // A date is written only when supplied, and a null leaves the stored date, so this
            // method cannot clear a date.
            if (requestData.LastAccessedOn is not null)
            {
                setClause.Add("LastAccessedOn", requestData.LastAccessedOn);
            }
            if (requestData.ExpiresOn is not null)
            {
                setClause.Add("ExpiresOn", requestData.ExpiresOn);
            }
            if (requestData.CompletedOn is not null)
            {
                setClause.Add("CompletedOn", requestData.CompletedOn);
            }
            if (requestData.EnrolledOn is not null)
            {
                setClause.Add("EnrolledOn", requestData.EnrolledOn);
            }
            if (requestData.ProgressPercentage is not null)
            {
                setClause["ProgressPercentage"] = requestData.ProgressPercentage;
            }
            if (requestData.IsCompleted is not null)
            {
                setClause["IsCompleted"] = requestData.IsCompleted;
            }
            if (requestData.CertificateIssued is not null)
            {
                setClause["CertificateIssued"] = requestData.CertificateIssued;
            }
            // An empty or whitespace-only URL is skipped, so this method cannot clear a stored
            // certificate URL.
            if (!string.IsNullOrWhiteSpace(requestData.CertificateURL))
            {
                setClause["CertificateURL"] = requestData.CertificateURL;
            }

            // If no field was supplied, setClause is empty and the update is still sent with no
            // fields.
            TalteRexComponentActionRequest updateRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Id = requestData.Id,
                    Data = setClause,
                }
            };

            APIResult updateResult = await _componentContext.Actions.RunAction(updateRequest);
            if (!updateResult.Success)
            {
                return updateResult;
            }

            // Only an explicit true in this request triggers issuance. Its result is not checked,
            // and the update's result is returned. An exception from it lands in the catch below,
            // which reports a failure even though the update is already stored.
            if (requestData.IsCompleted.GetValueOrDefault())
            {
                await IssueCertificateForEnrollment(requestData.Id);
            }

            return SuccessCodes.Get().CoursesApp().USER_ENROLLMENT_UPDATED.GetAPIResult(updateResult.Data);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update enrollment: " + ex.Message);
        }
    }

}
