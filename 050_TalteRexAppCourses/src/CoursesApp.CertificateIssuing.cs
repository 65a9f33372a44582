/*
 * Issues a certificate for an enrollment only after a chain of checks, then turns stored
 * certificate records into display models and reads stored media. IssueCertificateForEnrollment
 * loads the enrollment and returns any certificate already stored for the same user and course.
 * Otherwise it checks that the course offers certificates and that every lesson is done, inserts
 * the record, flags the enrollment and reads the new record back. Each failed check comes back as
 * a null record paired with an APIResult rather than as an exception. MapCertificates and
 * MapCertificate join each stored record with its course, instructor and user. GetMediaBytes
 * fetches an image either as inline bytes or by downloading from a returned URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp : TalteRexAppBase, ICoursesApp
    {
        /// <summary>
        /// Issues the completion certificate for a completed enrollment: the controlled insert into the
        /// certificates collection and the link on the enrollment.
        ///
        /// A certificate simply records that a person completed a course. The requirement is
        /// completing every lesson of the course.
        /// </summary>
        private async Task<(Dictionary<string, object> certificate, APIResult error)> IssueCertificateForEnrollment(Guid enrollmentId)
        {
            _logger.LogInformation("COURSES: Issuing certificate for enrollment {EnrollmentId}", enrollmentId);

            // The enrollment is fetched by id first because User and Course are read from it
            // rather than passed in by the caller.
            var enrollmentResult = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Id = enrollmentId
                }
            });

            // A failed call and a result whose Data is not a dictionary are handled alike: both
            // end as NO_DATA_FOUND, with the provider's error code and message added to the text.
            if (!enrollmentResult.Success || enrollmentResult.Data is not Dictionary<string, object> enrollment)
            {
                _logger.LogWarning("COURSES: Certificate not issued: enrollment {EnrollmentId} was not found", enrollmentId);
                return (null, CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult(
                    $"enrollment {enrollmentId} was not found in {"OBROVIK_APP_COURSES_USER_ENROLLMENTS"}: " +
                    $"{enrollmentResult.ErrorCode} {enrollmentResult.Message}"));
            }

            // Both ids must parse as Guids. A missing or malformed value in either field stops
            // issuance here, before any certificate query runs.
            if (!Guid.TryParse(GetRecordString(enrollment, "Course"), out var courseId) ||
                !Guid.TryParse(GetRecordString(enrollment, "User"), out var userId))
            {
                _logger.LogWarning("COURSES: Certificate not issued: enrollment {EnrollmentId} has no readable user or course", enrollmentId);
                return (null, CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).NO_DATA_FOUND.GetAPIResult(
                    $"enrollment {enrollmentId} has no readable user or course. User={GetRecordString(enrollment, "User")}, Course={GetRecordString(enrollment, "Course")}"));
            }

            // One certificate per user and course. Check before inserting.
            var existing = await this.GetCertificateRecords(new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.Equal, Value = userId },
                new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.Equal, Value = courseId }
            });
            // When several records match, the first one the provider returns is handed back
            // unchanged, and the course and lesson checks below do not run for it.
            if (existing.Any())
            {
                _logger.LogInformation("COURSES: Certificate {CertificateId} already exists for user {UserId} on course {CourseId}, returning it",
                    GetRecordString(existing.First(), "Id"), userId, courseId);
                return (existing.First(), null);
            }

            var course = await this.GetCourseRecordById(courseId);
            if (course is null)
            {
                _logger.LogWarning("COURSES: Certificate not issued: course {CourseId} was not found", courseId);
                return (null, CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).COURSE_NOT_FOUND.GetAPIResult(
                    $"course {courseId}, referenced by enrollment {enrollmentId}, was not found"));
            }
            // Only a course whose HasCertificate flag reads as true through GetRecordBool can
            // issue a certificate; any other course gets CERTIFICATE_NOT_AVAILABLE_FOR_COURSE.
            if (!GetRecordBool(course, "HasCertificate"))
            {
                _logger.LogInformation("COURSES: Certificate not issued: course {CourseId} does not have HasCertificate set", courseId);
                return (null, CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).CERTIFICATE_NOT_AVAILABLE_FOR_COURSE.GetAPIResult(
                    $"course {courseId} does not have HasCertificate set. Turn it on in the course settings."));
            }

            var totalLessons = await this.GetCourseLessonCount(courseId);
            var completedLessons = await this.GetCompletedLessonCount(userId, courseId);
            // A course with zero lessons is rejected outright, because 0 of 0 would otherwise pass
            // the comparison. For example, 7 of 8 fails and 8 of 8 passes. A count above the total
            // also passes, since only less-than is tested.
            if (totalLessons == 0 || completedLessons < totalLessons)
            {
                var diagnostic = totalLessons == 0
                    ? $"course {courseId} has no lessons, so it can never be completed"
                    : $"user {userId} has completed {completedLessons} of {totalLessons} lessons of course {courseId}";
                _logger.LogInformation("COURSES: Certificate not issued: {Diagnostic}", diagnostic);
                return (null, CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).COURSE_NOT_COMPLETED.GetAPIResult(diagnostic));
            }

            // IssuedOn takes the enrollment's CompletedOn when it has one, so the certificate
            // carries the completion time. Only when that value is null does it fall back to the
            // current UTC time.
            var certificateData = new Dictionary<string, object>
            {
                { "User", userId },
                { "Course", courseId },
                { "IssuedOn", GetRecordDateTime(enrollment, "CompletedOn") ?? DateTime.UtcNow }
            };

            // Guid.Empty means no lead instructor, so the Instructor key is left out of the record
            // instead of being stored as an empty id. MapCertificate later reads that absence as a
            // null Instructor.
            var instructorId = await this.GetLeadInstructorId(courseId);
            if (instructorId != Guid.Empty)
            {
                certificateData["Instructor"] = instructorId;
            }

            var insertResult = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_APP_COURSES_CERTIFICATES",
                    Data = certificateData
                }
            });

            // A failed insert returns before the enrollment update, so CertificateIssued on the
            // enrollment stays as it was.
            if (!insertResult.Success)
            {
                var diagnostic = DescribeInsert("OBROVIK_APP_COURSES_CERTIFICATES", certificateData, insertResult);
                _logger.LogError("COURSES: Certificate insert failed. {Diagnostic}", diagnostic);
                return (null, CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).CERTIFICATE_ISSUE_FAILED.GetAPIResult(diagnostic));
            }

            // The enrollment flag is set only after the insert succeeds. A failure here is just
            // logged, because the certificate already exists. The duplicate check above keys on
            // user and course, not on this flag, so a later call still finds the record.
            var updateResult = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Id = enrollmentId,
                    Data = new Dictionary<string, object>
                    {
                        { "CertificateIssued", true }
                    }
                }
            });
            if (!updateResult.Success)
            {
                _logger.LogWarning("COURSES: Certificate issued but CertificateIssued could not be set on enrollment {EnrollmentId}: {Message}",
                    enrollmentId, updateResult.Message);
            }

            // The insert's Data must render through ToString as a Guid. Anything else is reported
            // as CERTIFICATE_ISSUE_FAILED, even though a record may already have been written.
            if (!Guid.TryParse(insertResult.Data?.ToString(), out var certificateId))
            {
                var diagnostic = $"insert reported success but returned no usable id. { DescribeInsert("OBROVIK_APP_COURSES_CERTIFICATES", certificateData, insertResult) }";
                _logger.LogError("COURSES: {Diagnostic}", diagnostic);
                return (null, CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).CERTIFICATE_ISSUE_FAILED.GetAPIResult(diagnostic));
            }

            // Reading the record back gives the caller the stored form as the provider returns it,
            // instead of the dictionary that was sent.
            var issuedRecord = await this.GetCertificateRecordById(certificateId);
            if (issuedRecord is null)
            {
                // This query only feeds the diagnostic text, adding how many certificates the user
                // currently has.
                var issuedForUser = await this.GetCertificateRecords(new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.Equal, Value = userId }
                });
                var diagnostic = $"certificate {certificateId} was inserted but reading it back returned nothing. " +
                                 $"collection={"OBROVIK_APP_COURSES_CERTIFICATES"}; certificatesFoundForThisUser={issuedForUser.Count}; " +
                                 $"user={userId}; course={courseId}; enrollment={enrollmentId}";
                _logger.LogError("COURSES: {Diagnostic}", diagnostic);
                return (null, CoursesAppErrorCodeExtension.CoursesApp(ErrorCodes.Get()).CERTIFICATE_ISSUE_FAILED.GetAPIResult(diagnostic));
            }

            _logger.LogInformation("COURSES: Certificate {CertificateId} issued to user {UserId} for course {CourseId} with instructor {InstructorId}",
                certificateId, userId, courseId, instructorId == Guid.Empty ? "none" : instructorId.ToString());
            return (issuedRecord, null);
        }

        /// <summary>
        /// One line that explains an insert failure without exposing any connection details:
        /// which collection, exactly which fields were sent and what types, and what the
        /// provider answered.
        /// </summary>
        private static string DescribeInsert(string collection, Dictionary<string, object> data, APIResult result)
        {
            // Each field is written as Key=Value <TypeName>, for example Course=<id> <Guid> or
            // IssuedOn=<time> <DateTime>, so the sent types can be compared with what the provider
            // expects. A null value appears as null <null>.
            var sent = string.Join(", ", data.Select(x => $"{x.Key}={(x.Value is null ? "null" : x.Value)} <{x.Value?.GetType().Name ?? "null"}>"));
            // The tripled braces emit literal braces around the field list. Provider fields that
            // are null or blank print as none, and a null Data prints as null.
            return $"collection={collection}; sent={{{sent}}}; " +
                   $"provider.ErrorCode={result.ErrorCode ?? "none"}; " +
                   $"provider.Message={result.Message ?? "none"}; " +
                   $"provider.AdditionalErrorInformation={(string.IsNullOrWhiteSpace(result.AdditionalErrorInformation) ? "none" : result.AdditionalErrorInformation)}; " +
                   $"provider.Data={result.Data ?? "null"}";
        }

        /// <summary>
        /// Returns the id of the first enrollment found for the user and course. It returns
        /// Guid.Empty when nothing usable comes back.
        /// </summary>
        private async Task<Guid> GetEnrollmentId(Guid userId, Guid courseId)
        {
            var result = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.Equal, Value = userId },
                        new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.Equal, Value = courseId }
                    }
                }
            });

            // The as cast gives null for any Data that is not a list of dictionaries, and
            // FirstOrDefault gives null for an empty list. Both cases, and an Id that does not
            // parse, end as Guid.Empty.
            var record = (result.Data as List<Dictionary<string, object>>)?.FirstOrDefault();
            return record is not null && Guid.TryParse(GetRecordString(record, "Id"), out var id) ? id : Guid.Empty;
        }

        private async Task<List<Dictionary<string, object>>> GetCertificateRecords(List<DatabaseQuerySearchItem> parameters)
        {
            var result = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_CERTIFICATES",
                    Parameters = parameters
                }
            });

            // Always returns a list and never null. A failed call, or Data of another type, gives
            // an empty list, so callers can use Any, First and Count directly.
            return result.Success ? result.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>() : new List<Dictionary<string, object>>();
        }

        private static string BuildCertificateFileName(CourseCertificateModel certificate)
        {
            // Falls back to the certificate id when the course has no slug, so the name is never
            // just certificate-.pdf. For example, the slug intro-to-sql gives
            // certificate-intro-to-sql.pdf.
            var slug = string.IsNullOrWhiteSpace(certificate.CourseSlug)
                ? certificate.Id.ToString()
                : certificate.CourseSlug;
            return $"certificate-{slug}.pdf";
        }

        private string GetCertificateVerificationUrl(string requested, Guid certificateId)
        {
            // Reads the Origin header of the current HTTP request. With no accessor, HttpContext
            // or request, the null-conditional chain yields null.
            var fromRequest = this._contextAccessor?.HttpContext?.Request?.Headers["Origin"].ToString();
            // The caller's requested base is tried before the Origin header. Each candidate must
            // be an absolute URI with an http or https scheme; a relative value or one with
            // another scheme is skipped in favour of the next.
            var baseUrl = new[] { requested, fromRequest }
                .FirstOrDefault(url => !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps));

            // When neither candidate qualifies the result is an empty string, not null. A trailing
            // slash on the base is trimmed, so the path joins with a single separator.
            return string.IsNullOrWhiteSpace(baseUrl) ? string.Empty : $"{baseUrl.TrimEnd('/')}/certificate/{certificateId}";
        }

        private async Task<byte[]> GetMediaBytes(Guid id)
        {
            // Guid.Empty means no media is referenced, so no provider call is made.
            if (id == Guid.Empty)
            {
                return null;
            }

            // Every failure path ends as null. Exceptions from the provider call or the HTTP
            // download are logged as warnings instead of being thrown.
            try
            {
                var result = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Media().Download,
                    Data = new Dictionary<string, object> { { "Id", id } }
                });

                if (!result.Success)
                {
                    return null;
                }

                // Inline bytes take priority. An empty array counts as missing and falls through
                // to the URL.
                var bytesResult = ReadMediaBytes(result.Data);
                if (bytesResult != null && bytesResult.Length > 0)
                {
                    return bytesResult;
                }

                var urlResult = ReadMediaUrl(result.Data);
                if (string.IsNullOrWhiteSpace(urlResult))
                {
                    return null;
                }

                // When only a URL comes back, the image is downloaded with an HttpClient that is
                // disposed after the call. An empty body is returned as null, like any other
                // absence.
                using var client = new HttpClient();
                var remoteBytes = await client.GetByteArrayAsync(urlResult);
                return remoteBytes.Length > 0 ? remoteBytes : null;
            }
            catch (Exception exception)
            {
                _logger.LogWarning("COURSES: Media {MediaId} could not be read: {Message}", id, exception.Message);
                return null;
            }
        }

        private static byte[] ReadMediaBytes(object data)
        {
            if (data is null)
            {
                return null;
            }

            // Data may be a dictionary or a typed object, so BytesResult is read either by key or
            // by reflection on a public property of that name. If it is absent in either form, the
            // value is null.
            object result = data is IDictionary<string, object> dictionary
                ? dictionary.TryGetValue("BytesResult", out var value) ? value : null
                : data.GetType().GetProperty("BytesResult")?.GetValue(data);

            // A byte array is returned as it is and a non-blank string is decoded as Base64. Any
            // other type yields null.
            return result switch
            {
                byte[] bytes => bytes,
                string text when !string.IsNullOrWhiteSpace(text) => TryDecodeBase64(text),
                _ => null
            };
        }

        private static string ReadMediaUrl(object data)
        {
            if (data is null)
            {
                return null;
            }

            object result = data is IDictionary<string, object> dictionary
                ? dictionary.TryGetValue("UrlResult", out var value) ? value : null
                : data.GetType().GetProperty("UrlResult")?.GetValue(data);

            // A UrlResult that is not a string, such as a Uri object, is returned as null.
            return result as string;
        }

        private static byte[] TryDecodeBase64(string value)
        {
            try
            {
                // Invalid Base64 yields null instead of an exception, which lets GetMediaBytes
                // fall through to the URL.
                return Convert.FromBase64String(value);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private async Task<Dictionary<string, object>> GetCertificateRecordById(Guid id)
        {
            var result = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_CERTIFICATES",
                    Id = id
                }
            });

            // Null covers both a failed lookup and Data that is not a dictionary.
            // IssueCertificateForEnrollment treats that null as a failed read-back.
            return result.Success ? result.Data as Dictionary<string, object> : null;
        }

        private async Task<List<CourseCertificateModel>> MapCertificates(List<Dictionary<string, object>> records)
        {
            var certificates = new List<CourseCertificateModel>();
            // Records run one at a time in input order, each with its own course, instructor and
            // user lookups. Records that MapCertificate cannot map are dropped, so the result can
            // be shorter than the input.
            foreach (var record in records)
            {
                var certificate = await MapCertificate(record);
                if (certificate is not null)
                {
                    certificates.Add(certificate);
                }
            }
            return certificates;
        }

        private async Task<CourseCertificateModel> MapCertificate(Dictionary<string, object> record)
        {
            // Id and Course are required, and a record missing either maps to null. User and
            // Instructor are optional.
            if (!Guid.TryParse(GetRecordString(record, "Id"), out var id) ||
                !Guid.TryParse(GetRecordString(record, "Course"), out var courseId))
            {
                return null;
            }

            // The parse result is ignored on purpose. An unreadable User leaves userId as
            // Guid.Empty, which skips the user lookup and leaves RecipientName empty.
            Guid.TryParse(GetRecordString(record, "User"), out var userId);
            // Instructor stays null when absent or unreadable, while GetInstructorDetails receives
            // Guid.Empty in that case.
            Guid? instructorId = Guid.TryParse(GetRecordString(record, "Instructor"), out var parsedInstructor)
                ? parsedInstructor
                : null;

            // A missing course does not drop the certificate. Its course fields become empty
            // strings or zero further down.
            var course = await this.GetCourseRecordById(courseId);
            var (instructorName, instructorSignatureId) = await this.GetInstructorDetails(instructorId ?? Guid.Empty);
            var recipientName = string.Empty;
            if (userId != Guid.Empty)
            {
                var userResult = await this.GetUserById(userId);
                if (userResult.Success && userResult.Data is Dictionary<string, object> userRecord)
                {
                    recipientName = GetRecordString(userRecord, "Fullname");
                }
            }

            // A blank RevokedReason is stored as null, so consumers only need to test for null.
            var revokedReason = GetRecordString(record, "RevokedReason");
            return new CourseCertificateModel
            {
                Id = id,
                User = userId,
                Course = courseId,
                Instructor = instructorId,
                RecipientName = recipientName,
                CourseTitle = course is not null ? GetRecordString(course, "Title") : string.Empty,
                CourseSlug = course is not null ? GetRecordString(course, "Slug") : string.Empty,
                InstructorName = instructorName,
                InstructorSignatureId = instructorSignatureId,
                IssuedOn = GetRecordDateTime(record, "IssuedOn"),
                RevokedOn = GetRecordDateTime(record, "RevokedOn"),
                RevokedReason = string.IsNullOrWhiteSpace(revokedReason) ? null : revokedReason,
                Credits = course is not null ? GetRecordInt(course, "Credits") : 0,
                DurationValue = course is not null ? GetRecordInt(course, "DurationValue") : 0,
                DurationUnit = course is not null ? GetRecordString(course, "DurationUnit") : string.Empty
            };
        }

        /// <summary>
        /// Distinct lessons this user has completed in the course. Counting progress rows would
        /// be wrong, as a lesson can have more than one.
        /// </summary>
        private async Task<int> GetCompletedLessonCount(Guid userId, Guid courseId)
        {
            // Progress rows are filtered on the provider side to completed rows for this user and
            // course; the distinct count happens in memory below.
            var result = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.Equal, Value = userId },
                        new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.Equal, Value = courseId },
                        new DatabaseQuerySearchItem { Name = "IsCompleted", Condition = AttributeCondition.Equal, Value = true }
                    }
                }
            });

            // A failed query counts as zero completed lessons, which blocks issuance for any
            // course that has lessons.
            if (!result.Success)
            {
                return 0;
            }

            // Rows without a Lesson value are ignored and repeated lessons collapse. For example,
            // rows for lessons A, A and B plus one blank row count as 2.
            return (result.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>())
                .Select(x => GetRecordString(x, "Lesson"))
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .Count();
        }
    }
}
