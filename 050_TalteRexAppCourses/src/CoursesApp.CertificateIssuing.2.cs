/*
 * Issues a course certificate for an enrollment and reads certificate records back as models.
 * Issuing loads the enrollment and returns any certificate that already exists for the same user
 * and course. Otherwise it requires the course to allow certificates and every lesson to be
 * completed, then inserts the record and flags the enrollment. Finally it reads the stored record
 * back. Mapping joins each certificate record with its course, instructor and recipient details.
 * Helpers build file names and verification links, and they fetch media bytes either directly or
 * from a returned URL.
 */
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using Microsoft.Extensions.Logging;
using QRCoder;

namespace TalteRex.App.Courses;

public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    // -------------------------------------------------------------------------
    // Certificates
    // -------------------------------------------------------------------------

    private async Task<(Dictionary<string, object>? certificate, APIResult? error)> IssueCertificateForEnrollment(Guid enrollmentId)
    {
        // Every return sets exactly one side of the tuple: the certificate with a null error, or a
        // null certificate with an error result. The checks run in order, and an early return
        // leaves the database untouched until the insert step.
        _logger.LogInformation("COURSES: Issuing certificate for enrollment {EnrollmentId}", enrollmentId);

        // A failed lookup and data that is not a dictionary both end as NO_DATA_FOUND, with the
        // provider's error code and message in the diagnostic.
        TalteRexComponentActionRequest getEnrollmentAction = new()
        {
            Action = Actions.Get().Provider().Database().GetRecordById,
            Data = new GetRecordByIdModel
            {
                Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                Id = enrollmentId
            }
        };
        APIResult enrollmentResult = await _componentContext.Actions.RunAction(getEnrollmentAction)!;
        if (!enrollmentResult.Success || enrollmentResult.Data is not Dictionary<string, object> enrollment)
        {
            _logger.LogWarning("COURSES: Certificate not issued: enrollment {EnrollmentId} was not found", enrollmentId);
            return (null, ErrorCodes.Get().CoursesApp().NO_DATA_FOUND.GetAPIResult($"enrollment {enrollmentId} was not found in OBROVIK_APP_COURSES_USER_ENROLLMENTS: {enrollmentResult.ErrorCode} {enrollmentResult.Message}"));
        }

        // Course and User must both parse as Guids. A blank or malformed value stops issuing here,
        // before any read of certificates or course.
        if (!Guid.TryParse(GetRecordString(enrollment, "Course"), out Guid courseId) ||
            !Guid.TryParse(GetRecordString(enrollment, "User"), out Guid userId))
        {
            _logger.LogWarning("COURSES: Certificate not issued: enrollment {EnrollmentId} has no readable user or course", enrollmentId);
            return (null, ErrorCodes.Get().CoursesApp().NO_DATA_FOUND.GetAPIResult($"enrollment {enrollmentId} has no readable user or course. User={GetRecordString(enrollment, "User")}, Course={GetRecordString(enrollment, "Course")}"));
        }

        // A certificate is never issued twice: if one already exists for this
        // user and course, it is the same certificate, not a new one.
        List<Dictionary<string, object>> existingCertificates = await GetCertificateRecords(new()
        {
            new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.EqualTo, Value = userId },
            new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.EqualTo, Value = courseId }
        });
        // The existing record is returned as stored, without rechecking completion or course
        // settings and without touching the enrollment's CertificateIssued flag. If several match,
        // the first one the provider returned wins.
        if (existingCertificates.Any())
        {
            _logger.LogInformation("COURSES: Certificate {CertificateId} already exists for user {UserId} on course {CourseId}, returning it", GetRecordString(existingCertificates.First(), "Id"), userId, courseId);
            return (existingCertificates.First(), null);
        }

        // The course is resolved as its own step so a missing course and a
        // course that simply is not certificate eligible can never be
        // reported as an insert failure.
        Dictionary<string, object>? course = await GetCourseRecordById(courseId);
        if (course == null)
        {
            _logger.LogWarning("COURSES: Certificate not issued: course {CourseId} was not found", courseId);
            return (null, ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult($"course {courseId}, referenced by enrollment {enrollmentId}, was not found"));
        }

        if (!GetRecordBool(course, "HasCertificate"))
        {
            _logger.LogInformation("COURSES: Certificate not issued: course {CourseId} does not have HasCertificate set", courseId);
            return (null, ErrorCodes.Get().CoursesApp().CERTIFICATE_NOT_AVAILABLE_FOR_COURSE.GetAPIResult($"course {courseId} does not have HasCertificate set. Turn it on in the course settings."));
        }

        int totalLessons = await GetCourseLessonCount(courseId);
        int completedLessons = await GetCompletedLessonCount(userId, courseId);
        // Zero lessons needs its own test because 0 < 0 is false and would otherwise pass. For
        // example, with 10 lessons and 9 completed, issuing stops here. With 10 of 10 completed,
        // it proceeds.
        if (totalLessons == 0 || completedLessons < totalLessons)
        {
            string lessonDiagnostic = totalLessons == 0
                ? $"course {courseId} has no lessons, so it can never be completed"
                : $"user {userId} has completed {completedLessons} of {totalLessons} lessons of course {courseId}";
            _logger.LogInformation("COURSES: Certificate not issued: {Diagnostic}", lessonDiagnostic);
            return (null, ErrorCodes.Get().CoursesApp().COURSE_NOT_COMPLETED.GetAPIResult(lessonDiagnostic));
        }

        // IssuedOn prefers the enrollment's CompletedOn, so the certificate carries the completion
        // date. Only when that value is unreadable does it fall back to the current UTC time.
        Dictionary<string, object> certificateData = new()
        {
            { "User", userId },
            { "Course", courseId },
            { "IssuedOn", GetRecordDateTime(enrollment, "CompletedOn") ?? DateTime.UtcNow }
        };
        // Instructor is added only when a lead instructor is found. With Guid.Empty the key is
        // left out of the inserted data rather than stored as an empty id.
        Guid instructorId = await GetLeadInstructorId(courseId);
        if (instructorId != Guid.Empty)
        {
            certificateData["Instructor"] = instructorId;
        }

        TalteRexComponentActionRequest insertAction = new()
        {
            Action = Actions.Get().Provider().Database().InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = "OBROVIK_APP_COURSES_CERTIFICATES",
                Data = certificateData
            }
        };
        APIResult insertResult = await _componentContext.Actions.RunAction(insertAction)!;
        if (!insertResult.Success)
        {
            // The diagnostic lists every field sent with its runtime type, so a value the provider
            // rejected can be seen in the logs and in the returned error.
            string diagnostic = DescribeInsert("OBROVIK_APP_COURSES_CERTIFICATES", certificateData, insertResult);
            _logger.LogError("COURSES: Certificate insert failed. {Diagnostic}", diagnostic);
            return (null, ErrorCodes.Get().CoursesApp().CERTIFICATE_ISSUE_FAILED.GetAPIResult(diagnostic));
        }

        // The enrollment is flagged only after a successful insert. This runs before the returned
        // id is checked, so the flag can be set even when the id turns out to be unusable.
        TalteRexComponentActionRequest markIssuedAction = new()
        {
            Action = Actions.Get().Provider().Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel
            {
                Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                Id = enrollmentId,
                Data = new() { { "CertificateIssued", true } }
            }
        };
        APIResult markIssuedResult = await _componentContext.Actions.RunAction(markIssuedAction)!;
        if (!markIssuedResult.Success)
        {
            // A failed flag update is logged but not returned. The certificate stays inserted and
            // the method carries on as if issuing succeeded.
            _logger.LogWarning("COURSES: Certificate issued but CertificateIssued could not be set on enrollment {EnrollmentId}: {Message}", enrollmentId, markIssuedResult.Message);
        }

        // The insert's Data is expected to hold the new id. Null Data gives a null string,
        // TryParse fails, and issuing is reported as failed.
        if (!Guid.TryParse(insertResult.Data?.ToString(), out Guid certificateId))
        {
            string diagnostic = "insert reported success but returned no usable id. " + DescribeInsert("OBROVIK_APP_COURSES_CERTIFICATES", certificateData, insertResult);
            _logger.LogError("COURSES: {Diagnostic}", diagnostic);
            return (null, ErrorCodes.Get().CoursesApp().CERTIFICATE_ISSUE_FAILED.GetAPIResult(diagnostic));
        }

        // The record is read back so the caller receives the stored certificate as the provider
        // returns it, not the local certificateData dictionary.
        Dictionary<string, object>? issuedCertificate = await GetCertificateRecordById(certificateId);
        if (issuedCertificate == null)
        {
            // Counting the user's certificates shows, in the diagnostic, whether the insert landed
            // at all when the read by id comes back empty.
            int certificatesFoundForThisUser = (await GetCertificateRecords(new()
            {
                new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.EqualTo, Value = userId }
            })).Count;
            string diagnostic = $"certificate {certificateId} was inserted but reading it back returned nothing. " +
                $"collection=OBROVIK_APP_COURSES_CERTIFICATES; certificatesFoundForThisUser={certificatesFoundForThisUser}; " +
                $"user={userId}; course={courseId}; enrollment={enrollmentId}";
            _logger.LogError("COURSES: {Diagnostic}", diagnostic);
            return (null, ErrorCodes.Get().CoursesApp().CERTIFICATE_ISSUE_FAILED.GetAPIResult(diagnostic));
        }

        _logger.LogInformation("COURSES: Certificate {CertificateId} issued to user {UserId} for course {CourseId} with instructor {InstructorId}",
            certificateId, userId, courseId, instructorId == Guid.Empty ? "none" : instructorId.ToString());
        return (issuedCertificate, null);
    }

    private static string DescribeInsert(string collection, Dictionary<string, object> data, APIResult result)
    {
        // Each entry renders as key=value <TypeName>, for example User=<guid> <Guid>. A null value
        // renders as null <null>, and the tripled braces below put literal braces around the list.
        string sent = string.Join(", ", data.Select(x => $"{x.Key}={x.Value ?? "null"} <{x.Value?.GetType().Name ?? "null"}>"));
        return $"collection={collection}; sent={{{sent}}}; " +
            $"provider.ErrorCode={result.ErrorCode ?? "none"}; " +
            $"provider.Message={result.Message ?? "none"}; " +
            $"provider.AdditionalErrorInformation={(string.IsNullOrWhiteSpace(result.AdditionalErrorInformation) ? "none" : result.AdditionalErrorInformation)}; " +
            $"provider.Data={result.Data ?? "null"}";
    }

    private async Task<Guid> GetEnrollmentId(Guid userId, Guid courseId)
    {
        // Returns the Id of the first enrollment matching both user and course. It yields
        // Guid.Empty when the data is not a record list, the list is empty, or the Id does not
        // parse.
        TalteRexComponentActionRequest action = new()
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                Parameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.EqualTo, Value = userId },
                    new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.EqualTo, Value = courseId }
                }
            }
        };
        APIResult? result = await _componentContext.Actions.RunAction(action);
        if (result.Data is List<Dictionary<string, object>> enrollments)
        {
            Dictionary<string, object>? enrollment = enrollments.FirstOrDefault();
            if (enrollment != null && Guid.TryParse(GetRecordString(enrollment, "Id"), out Guid enrollmentId))
            {
                return enrollmentId;
            }
        }

        return Guid.Empty;
    }

    private async Task<List<Dictionary<string, object>>> GetCertificateRecords(List<DatabaseQuerySearchItem> parameters)
    {
        // Provider failure and non-list data both return an empty list, so callers see no records
        // either way. When issuing, a failed lookup therefore counts as no existing certificate.
        TalteRexComponentActionRequest action = new()
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = "OBROVIK_APP_COURSES_CERTIFICATES",
                Parameters = parameters
            }
        };
        APIResult result = await _componentContext.Actions.RunAction(action)!;
        return result.Success ? result.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>() : new List<Dictionary<string, object>>();
    }

    private static string BuildCertificateFileName(CourseCertificateModel certificate)
    {
        // A non-blank slug is preferred. For example, slug intro-sql gives
        // certificate-intro-sql.pdf, and a blank slug falls back to the certificate id.
        string name = string.IsNullOrWhiteSpace(certificate.CourseSlug) ? certificate.Id.ToString() : certificate.CourseSlug;
        return $"certificate-{name}.pdf";
    }

    // The verification link is built from the requested base URL, or else
    // from the request's Origin header.
    private string GetCertificateVerificationUrl(string requested, Guid certificateId)
    {
        // With no HTTP context the origin is null. A missing header gives an empty string, which
        // the filter below rejects.
        string? origin = _contextAccessor?.HttpContext?.Request?.Headers["Origin"].ToString();
        string? baseUrl = new[] { requested, origin }.FirstOrDefault(url =>
            !string.IsNullOrWhiteSpace(url) &&
            Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps));
        return string.IsNullOrWhiteSpace(baseUrl)
            ? string.Empty
            : $"{baseUrl!.TrimEnd('/')}/certificate/{certificateId}";
    }

    private async Task<byte[]?> GetMediaBytes(Guid id)
    {
        // An empty id returns null without calling the media provider.
        if (id == Guid.Empty)
        {
            return null;
        }

        try
        {
            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Media().Download,
                Data = new Dictionary<string, object> { { "Id", id } }
            })!;
            // Raw bytes are tried first and a URL second. An empty byte array falls through to the
            // URL path rather than being returned.
            if (!result.Success)
            {
                return null;
            }

            byte[]? bytes = ReadMediaBytes(result.Data);
            if (bytes is { Length: > 0 })
            {
                return bytes;
            }

            // A provider that serves media by URL yields a link instead of
            // raw bytes, so the file is fetched over the wire.
            string? url = ReadMediaUrl(result.Data);
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            using HttpClient client = new();
            byte[] fetched = await client.GetByteArrayAsync(url);
            return fetched.Length > 0 ? fetched : null;
        }
        catch (Exception ex)
        {
            // Every failure path of this method yields null, so callers only ever get non-empty
            // bytes or null.
            _logger.LogWarning("COURSES: Media {MediaId} could not be read: {Message}", id, ex.Message);
            return null;
        }
    }

    // The media provider returns its result either as a dictionary or as an
    // object whose members are read through reflection.
    private static byte[]? ReadMediaBytes(object? data)
    {
        if (data == null)
        {
            return null;
        }

        // A dictionary is read by key. Any other object is read through a public property named
        // BytesResult, and a missing key or property gives null.
        object? value = data is IDictionary<string, object> dictionary
            ? (dictionary.TryGetValue("BytesResult", out object? raw) ? raw : null)
            : data.GetType().GetProperty("BytesResult")?.GetValue(data);

        // A byte array is used as is. A non-blank string is treated as base64, and anything else
        // yields null.
        return value switch
        {
            byte[] bytes => bytes,
            string encoded when !string.IsNullOrWhiteSpace(encoded) => TryDecodeBase64(encoded),
            _ => null
        };
    }

    private static string? ReadMediaUrl(object? data)
    {
        if (data == null)
        {
            return null;
        }

        object? value = data is IDictionary<string, object> dictionary
            ? (dictionary.TryGetValue("UrlResult", out object? raw) ? raw : null)
            : data.GetType().GetProperty("UrlResult")?.GetValue(data);

        // A UrlResult that is not a string yields null rather than being converted.
        return value as string;
    }

    private static byte[]? TryDecodeBase64(string value)
    {
        try
        {
            // Only FormatException is caught, so malformed base64 becomes null while any other
            // exception propagates to the caller.
            return Convert.FromBase64String(value);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private async Task<Dictionary<string, object>?> GetCertificateRecordById(Guid id)
    {
        TalteRexComponentActionRequest action = new()
        {
            Action = Actions.Get().Provider().Database().GetRecordById,
            Data = new GetRecordByIdModel { Collection = "OBROVIK_APP_COURSES_CERTIFICATES", Id = id }
        };
        APIResult? result = await _componentContext.Actions.RunAction(action);
        // A null result, a failed result or data that is not a dictionary all give null.
        return result is { Success: true } ? result.Data as Dictionary<string, object> : null;
    }

    private async Task<List<CourseCertificateModel>> MapCertificates(List<Dictionary<string, object>> records)
    {
        List<CourseCertificateModel> certificates = new();
        foreach (Dictionary<string, object> record in records)
        {
            // Records that cannot be mapped are dropped, so the output can be shorter than the
            // input, but it keeps the input order.
            CourseCertificateModel? certificate = await MapCertificate(record);
            if (certificate != null)
            {
                certificates.Add(certificate);
            }
        }

        return certificates;
    }

    private async Task<CourseCertificateModel?> MapCertificate(Dictionary<string, object> record)
    {
        // Id and Course are required for a record to map. User and Instructor are optional.
        if (!Guid.TryParse(GetRecordString(record, "Id"), out Guid id) ||
            !Guid.TryParse(GetRecordString(record, "Course"), out Guid courseId))
        {
            return null;
        }

        // An unreadable User leaves userId as Guid.Empty, which skips the name lookup below and
        // leaves RecipientName empty.
        Guid.TryParse(GetRecordString(record, "User"), out Guid userId);
        // Instructor stays null when unreadable and is passed on as Guid.Empty for the details
        // lookup.
        Guid? instructorId = Guid.TryParse(GetRecordString(record, "Instructor"), out Guid parsedInstructor) ? parsedInstructor : null;

        // When the course is not found, the course-derived fields below fall back to empty strings
        // and zeros instead of failing the mapping.
        Dictionary<string, object>? course = await GetCourseRecordById(courseId);
        (string instructorName, Guid? signatureId) = await GetInstructorDetails(instructorId ?? Guid.Empty);

        string recipientName = string.Empty;
        if (userId != Guid.Empty)
        {
            APIResult userResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel { Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS", Id = userId }
            })!;
            if (userResult.Success && userResult.Data is Dictionary<string, object> user)
            {
                recipientName = GetRecordString(user, "Fullname");
            }
        }

        // A blank revocation reason is normalized to null, so only a real reason reaches the
        // model.
        string revokedReason = GetRecordString(record, "RevokedReason");
        return new CourseCertificateModel
        {
            Id = id,
            User = userId,
            Course = courseId,
            Instructor = instructorId,
            RecipientName = recipientName,
            CourseTitle = course != null ? GetRecordString(course, "Title") : string.Empty,
            CourseSlug = course != null ? GetRecordString(course, "Slug") : string.Empty,
            InstructorName = instructorName,
            InstructorSignatureId = signatureId,
            IssuedOn = GetRecordDateTime(record, "IssuedOn"),
            RevokedOn = GetRecordDateTime(record, "RevokedOn"),
            RevokedReason = string.IsNullOrWhiteSpace(revokedReason) ? null : revokedReason,
            Credits = course != null ? GetRecordInt(course, "Credits") : 0,
            DurationValue = course != null ? GetRecordInt(course, "DurationValue") : 0,
            DurationUnit = course != null ? GetRecordString(course, "DurationUnit") : string.Empty
        };
    }

    private async Task<int> GetCompletedLessonCount(Guid userId, Guid courseId)
    {
        TalteRexComponentActionRequest action = new()
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS",
                Parameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.EqualTo, Value = userId },
                    new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.EqualTo, Value = courseId },
                    new DatabaseQuerySearchItem { Name = "IsCompleted", Condition = AttributeCondition.EqualTo, Value = true }
                }
            }
        };
        APIResult result = await _componentContext.Actions.RunAction(action)!;
        // A failed query counts as zero completed lessons, which makes the completion check in
        // issuing refuse the certificate.
        if (!result.Success)
        {
            return 0;
        }

        List<Dictionary<string, object>> records = result.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
        // Lessons are counted distinctly, so repeated progress records for one lesson count once.
        // For example, completed records for lessons A, A and B give 2, and records with an empty
        // Lesson are ignored.
        return records.Select(x => GetRecordString(x, "Lesson")).Where(x => !string.IsNullOrEmpty(x)).Distinct().Count();
    }
}
