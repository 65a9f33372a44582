/*
 * Creates one user enrollment after checking that the course and the user exist and that no
 * enrollment already links the two. The checks run in order against the course store, the user
 * lookup and the enrollment store, and a failed check returns its error code before anything is
 * written. Optional progress fields that are left out get fixed defaults, and any exception
 * becomes a generic error result.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalteRex.App.Courses;

public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    public async Task<APIResult> CreateUserEnrollment(object obj)
    {
        CreateUserEnrollmentModel? model = ActionHelper.DeserializeSingleValue<CreateUserEnrollmentModel>(obj);

        // Both ids must be non-empty Guids, and the error names User/Course together rather than
        // saying which one was missing.
        if (model == null || model.User == Guid.Empty || model.Course == Guid.Empty)
        {
            return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("User/Course");
        }

        try
        {
            TalteRexComponentActionRequest checkCourse = new()
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel { Collection = "OBROVIK_APP_COURSES_COURSES", Id = model.Course }
            };

            APIResult courseResult = await _componentContext.Actions.RunAction(checkCourse);

            // The course must load successfully and come back as a dictionary, so a successful
            // call with any other Data still counts as not found.
            if (!courseResult.Success || courseResult.Data is not Dictionary<string, object>)
            {
                return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult("");
            }

            APIResult userResult = await GetUserById(model.User);

            if (!userResult.Success)
            {
                return ErrorCodes.Get().CoursesApp().USER_NOT_FOUND.GetAPIResult("");
            }

            TalteRexComponentActionRequest checkEnrollment = new()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new() { Name = "User", Condition = AttributeCondition.Equal, Value = model.User },
                        new() { Name = "Course", Condition = AttributeCondition.Equal, Value = model.Course }
                    }
                }
            };

            APIResult existingResult = await _componentContext.Actions.RunAction(checkEnrollment);

            // Only a successful query that returns at least one row blocks the insert. A failed
            // query, or Data that is not an enumerable, lets creation go on.
            if (existingResult.Success && existingResult.Data is IEnumerable<object> existingList && existingList.Any())
            {
                return ErrorCodes.Get().CoursesApp().USER_ALREADY_ENROLLED.GetAPIResult("");
            }

            // Values left out default to 0 progress, not completed, no certificate and an empty
            // certificate URL.
            Dictionary<string, object> enrollmentData = new()
            {
                { "User", model.User },
                { "Course", model.Course },
                { "ProgressPercentage", model?.ProgressPercentage ?? 0 },
                { "IsCompleted", model?.IsCompleted ?? false },
                { "CertificateIssued", model?.CertificateIssued ?? false },
                { "CertificateURL", model?.CertificateURL ?? "" },
            };

            // A date is added only when supplied, so a date left out has no key at all in the
            // stored record rather than a null value.
            if (model?.LastAccessedOn != null) enrollmentData.Add("LastAccessedOn", model.LastAccessedOn);
            if (model?.ExpiresOn != null) enrollmentData.Add("ExpiresOn", model.ExpiresOn);
            if (model?.CompletedOn != null) enrollmentData.Add("CompletedOn", model.CompletedOn);
            if (model?.EnrolledOn != null) enrollmentData.Add("EnrolledOn", model.EnrolledOn);

            TalteRexComponentActionRequest request = new()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Data = enrollmentData
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(request);

            // On failure the insert's own result is returned unchanged, so the caller sees the
            // provider's error rather than a courses error code.
            return result.Success ? SuccessCodes.Get().CoursesApp().USER_ENROLLMENT_CREATED.GetAPIResult(result.Data) : result;
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to create enrollment: {ex.Message}");
        }
    }
}
