/*
 * Partially updates one user-enrollment record. The request is read into an
 * UpdateUserEnrollmentModel, a new course or user is checked to exist, and a changed user-course
 * pair is checked against other enrollments before any write. Only the fields the request sets are
 * collected into a dictionary, which is sent in one UpdateRecordById call. When the request marks
 * the enrollment completed, certificate issuing runs after that write succeeds. Any exception
 * becomes a generic error result rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.Extensions.Logging;
using QRCoder;
using System.Text.Json;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.Courses;


public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    /// <summary>
    /// Updates specific fields of enrollment by enrollment ID.
    /// Only non-null properties are updated.
    /// Useful for updating progress, completion status, or other enrollment attributes.
    /// </summary>
    /// <param name="obj">A single UpdateUserEnrollmentModel object containing the fields to update.</param>
    /// <returns>APIResult indicating success or failure with updated enrollment data.</returns>
    public async Task<APIResult> UpdateUserEnrollment(object? obj)
    {
        try
        {
            // A missing body or an empty Id stops here with DATA_NOT_VALID naming Id, before any
            // database call.
            var requestData = ActionHelper.DeserializeSingleValue<UpdateUserEnrollmentModel>(obj);
            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult("Id");
            }

            // Collects only the columns to change; columns left out of this dictionary are not
            // sent in the update below.
            var fieldsToUpdate = new Dictionary<string, object?>();

            // Validate course exists if provided
            if (requestData.Course != null && requestData.Course != Guid.Empty)
            {
                // The course is looked up by id. A failed lookup, or one whose Data is not a
                // dictionary record, is reported as COURSE_NOT_FOUND.
                var courseRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel()
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSES",
                        Id = requestData.Course ?? Guid.Empty
                    }
                };
                var courseResult = await _componentContext.Actions.RunAction(courseRequest);
                if (!courseResult.Success || courseResult.Data is not Dictionary<string, object>)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).COURSE_NOT_FOUND.GetAPIResult();
                }
                fieldsToUpdate.Add("Course", requestData.Course);
            }

            // Validate user exists if provided
            if (requestData.User != null && requestData.User != Guid.Empty)
            {
                // The user is checked through GetUserById, and any unsuccessful result is reported
                // as USER_NOT_FOUND whatever its own error was.
                var userResult = await GetUserById(requestData.User ?? Guid.Empty);
                if (!userResult.Success)
                {
                    return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult();
                }
                fieldsToUpdate.Add("User", requestData.User);
            }

            // Check for duplicate enrollment if UserId or CourseId are provided
            if ((requestData.User != null && requestData.User != Guid.Empty) || (requestData.Course != null && requestData.Course != Guid.Empty))
            {
                // The stored enrollment is read so the pair can be completed: whichever of user
                // and course the request leaves out is taken from the current record. A failed
                // read is returned to the caller as it is.
                var existingRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel()
                    {
                        Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                        Id = requestData.Id
                    }
                };
                var existingResult = await _componentContext.Actions.RunAction(existingRequest);
                if (!existingResult.Success)
                {
                    return existingResult;
                }
                var existingEnrollment = existingResult.Data as Dictionary<string, object>;
                // A missing or unparsable value leaves Guid.Empty, since TryParse sets its out
                // value to the default on failure.
                Guid.TryParse(existingEnrollment?.GetValueOrDefault("User")?.ToString(), out var currentUser);
                Guid.TryParse(existingEnrollment?.GetValueOrDefault("Course")?.ToString(), out var currentCourse);
                // Example: with (U1, C1) stored and a request that sets only Course C2, the target
                // pair is (U1, C2).
                var targetUser = (requestData.User != null && requestData.User != Guid.Empty) ? requestData.User.Value : currentUser;
                var targetCourse = (requestData.Course != null && requestData.Course != Guid.Empty) ? requestData.Course.Value : currentCourse;

                var checkRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "User",
                                Value = targetUser,
                                Condition = AttributeCondition.Equal
                            },
                            new DatabaseQuerySearchItem
                            {
                                Name = "Course",
                                Value = targetCourse,
                                Condition = AttributeCondition.Equal
                            }
                        }
                    }
                };

                // The duplicate rule applies only when the pair actually changes; otherwise
                // resubmitting the stored pair would find the enrollment itself. With (U1, C1)
                // stored and C2 requested, any existing (U1, C2) record rejects the update as
                // USER_ALREADY_ENROLLED. A failed query, or Data that is not a sequence, lets the
                // update go on.
                var checkResult = await _componentContext.Actions.RunAction(checkRequest);
                if (checkResult.Success && (targetUser != currentUser || targetCourse != currentCourse))
                {
                    if (checkResult.Data is System.Collections.Generic.IEnumerable<object> checkList)
                    {
                        if (checkList.Any())
                        {
                            return CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).USER_ALREADY_ENROLLED.GetAPIResult();
                        }
                    }
                }
            }

            // Add fields only if they are not null
            if (requestData.LastAccessedOn != null)
            {
                // Date and flag fields are sent only when set, so a null in the request means the
                // column is left out of the update.
                fieldsToUpdate.Add("LastAccessedOn", requestData.LastAccessedOn);
            }
            if (requestData.ExpiresOn != null)
            {
                fieldsToUpdate.Add("ExpiresOn", requestData.ExpiresOn);
            }
            if (requestData.CompletedOn != null)
            {
                fieldsToUpdate.Add("CompletedOn", requestData.CompletedOn);
            }
            if (requestData.EnrolledOn != null)
            {
                fieldsToUpdate.Add("EnrolledOn", requestData.EnrolledOn);
            }
            if (requestData.ProgressPercentage != null)
            {
                fieldsToUpdate["ProgressPercentage"] = requestData.ProgressPercentage;
            }
            if (requestData.IsCompleted != null)
            {
                fieldsToUpdate["IsCompleted"] = requestData.IsCompleted;
            }
            if (requestData.CertificateIssued != null)
            {
                fieldsToUpdate["CertificateIssued"] = requestData.CertificateIssued;
            }
            // A blank or whitespace URL is not sent either, so this method cannot set the URL to
            // an empty value.
            if (!string.IsNullOrWhiteSpace(requestData?.CertificateURL))
            {
                fieldsToUpdate["CertificateURL"] = requestData.CertificateURL;
            }

            // All collected columns go in one UpdateRecordById call on the enrollment Id. A failed
            // write returns the provider's result, and no certificate step runs.
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel()
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Id = requestData.Id,
                    Data = fieldsToUpdate
                }
            };
            var result = await _componentContext.Actions.RunAction(request);
            if (!result.Success)
            {
                return result;
            }

            // Auto-issue certificate if course is completed
            if(requestData?.IsCompleted == true)
            {
                // Runs only after the write succeeded and only when this request sets IsCompleted
                // to true; its result does not change the reply.
                await IssueCertificateForEnrollment(requestData.Id);
            }

            // The success result carries the Data returned by the update call.
            return CoursesAppSuccessCodeExtension.CoursesApp(SuccessCodes.Get())
                .USER_ENROLLMENT_UPDATED.GetAPIResult(result.Data);
        }
        catch (Exception ex)
        {
            // The exception message is put into the generic error text.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to update enrollment: {ex.Message}");
        }
    }
}
