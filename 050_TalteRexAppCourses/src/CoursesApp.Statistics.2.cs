/*
 * Builds a signed-in user's course statistics from loosely typed database records, where each
 * record is a dictionary of field name to value. GetUserCourseStatistics loads the user's
 * enrollments and certificate index once, keeps only completed, non-revoked and not-yet-counted
 * courses, maps each course record to a completed-course model, and adds its credits and study
 * minutes to a per-year bucket and to the overall totals. The small parsing helpers turn missing
 * or unreadable fields into 0, null or empty values, so one bad record does not abort the whole
 * result. The other helpers count lessons, resolve a course's lead instructor and that
 * instructor's name, filter or page a collection, and count records. Each query here is sent as a
 * request through the component context's RunAction, and most failures yield a neutral value
 * rather than an exception.
 */
using Newtonsoft.Json;

using System.Text.Json;
using System.Dynamic;

using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Storage;
using TalteRex.Abstractions.Providers.Authentication;

using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;

using System.ComponentModel.Design;
using TalteRex.App.Courses.Service;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;
using System.Security.Cryptography;
using UglyToad.PdfPig;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp : TalteRexAppBase, ICoursesApp
    {
        /// <summary>
        /// Counts lessons in two steps: it fetches the course's sections, then sends one lesson
        /// query per section and adds up the list sizes. For example, three sections holding 4, 0
        /// and 5 lessons give 9. A failed section query gives 0, but a failed lesson query only
        /// skips that section, so the result can be a partial count rather than an error.
        /// </summary>
        private async Task<int> GetCourseLessonCount(Guid courseId)
        {
            var componentActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_SECTIONS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new() { Name = "Course", Condition = AttributeCondition.EqualTo, Value = courseId }
                    }
                }
            };

            APIResult requestResult = await _componentContext.Actions.RunAction(componentActionRequest);
            if (!requestResult.Success)
            {
                return 0;
            }

            // If Data is not a list of dictionaries, the course is treated as having no sections
            // and the method returns 0.
            List<Dictionary<string, object>> sections = requestResult.Data as List<Dictionary<string, object>> ?? new();
            int lessonCount = 0;

            foreach (var section in sections)
            {
                // Sections without a parsable Id cannot be queried for lessons, so they add
                // nothing to the count.
                if (!Guid.TryParse(GetRecordString(section, "Id"), out var sectionId)) continue;

                var sectionLessonRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSONS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new() { Name = "Section", Condition = AttributeCondition.EqualTo, Value = sectionId }
                        }
                    }
                };

                APIResult sectionLessonResult = await _componentContext.Actions.RunAction(sectionLessonRequest);
                if (!sectionLessonResult.Success) continue;

                if (sectionLessonResult.Data is List<Dictionary<string, object>> lessons)
                {
                    lessonCount += lessons.Count;
                }
            }

            return lessonCount;
        }

        /// <summary>
        /// Chooses the first mapping flagged IsLeadInstructor, and otherwise falls back to the
        /// first mapping of any kind. For example, maps [A not lead, B lead] give B, and [A, C]
        /// with neither flagged give A. It returns Guid.Empty on a failed query, when there are no
        /// mappings, or when the chosen Instructor value is not a Guid.
        /// </summary>
        private async Task<Guid> GetLeadInstructorId(Guid courseId)
        {
            var componentActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new() { Name = "Course", Condition = AttributeCondition.EqualTo, Value = courseId }
                    }
                }
            };

            APIResult requestResult = await _componentContext.Actions.RunAction(componentActionRequest);
            if (!requestResult.Success)
            {
                return Guid.Empty;
            }

            List<Dictionary<string, object>> instructorMaps = requestResult.Data as List<Dictionary<string, object>> ?? new();
            Dictionary<string, object>? selectedMap = instructorMaps.FirstOrDefault(x => GetRecordBool(x, "IsLeadInstructor"))
                ?? instructorMaps.FirstOrDefault();

            return selectedMap != null && Guid.TryParse(GetRecordString(selectedMap, "Instructor"), out Guid instructorId)
                ? instructorId
                : Guid.Empty;
        }

        /// <summary>
        /// Needs two lookups: the instructor record supplies the signature id and points to a user
        /// record, which supplies the display name. Guid.Empty returns early with no query. Results
        /// can be partial: if the user lookup fails or UserId is unparsable, the name is empty but
        /// the signature id already read is still returned.
        /// </summary>
        private async Task<(string Name, Guid? SignatureId)> GetInstructorDetails(Guid instructorId)
        {
            if (instructorId == Guid.Empty)
            {
                return (string.Empty, null);
            }

            var instructorRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_INSTRUCTORS",
                    Id = instructorId
                }
            };

            APIResult instructorResult = await _componentContext.Actions.RunAction(instructorRequest);
            if (!instructorResult.Success || instructorResult.Data is not Dictionary<string, object> instructorRecord)
            {
                return (string.Empty, null);
            }

            Guid signatureId;
            // An absent or unparsable SignatureId becomes null, not Guid.Empty, so callers can
            // tell when there is no signature.
            Guid? signatureIdValue = Guid.TryParse(GetRecordString(instructorRecord, "SignatureId"), out signatureId)
                ? signatureId
                : null;

            Guid userId;
            if (!Guid.TryParse(GetRecordString(instructorRecord, "UserId"), out userId))
            {
                return (string.Empty, signatureIdValue);
            }

            var userRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                    Id = userId
                }
            };

            APIResult userResult = await _componentContext.Actions.RunAction(userRequest);
            if (!userResult.Success || userResult.Data is not Dictionary<string, object> userRecord)
            {
                return (string.Empty, signatureIdValue);
            }

            return (GetRecordString(userRecord, "Fullname"), signatureIdValue);
        }

        /// <summary>
        /// Parses the value's ToString form, so a boxed int and a numeric string both work. A
        /// missing key, a null value or text that is not an integer, such as "12.5" or a number
        /// beyond int range, gives 0.
        /// </summary>
        private static int GetRecordInt(Dictionary<string, object> record, string key)
        {
            if (!record.TryGetValue(key, out object? value) || value == null)
            {
                return 0;
            }

            return int.TryParse(value.ToString(), out int parsed) ? parsed : 0;
        }

        /// <summary>
        /// A stored DateTime is normalised with AsUtc. Any other value is parsed as text with
        /// invariant culture: text without an offset is taken as UTC, and text with an offset is
        /// converted to UTC. A missing, null or unparsable value gives null.
        /// </summary>
        private static DateTime? GetRecordDateTime(Dictionary<string, object> record, string key)
        {
            if (!record.TryGetValue(key, out object? value) || value == null)
            {
                return null;
            }

            if (value is DateTime dateTime)
            {
                return AsUtc(dateTime);
            }

            if (DateTime.TryParse(
                value.ToString(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out DateTime parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>
        /// A Local value is converted to UTC. An Unspecified value is only relabelled as UTC and
        /// keeps its clock time, so it is assumed to have been stored as UTC.
        /// </summary>
        private static DateTime AsUtc(DateTime value)
        {
            return value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
            };
        }

        /// <summary>
        /// Returns USER_NOT_FOUND when no current user id is available. An exception anywhere in
        /// the load becomes a generic error that carries the exception message, not a thrown
        /// exception.
        /// </summary>
        public async Task<APIResult> GetUserCourseStatistics()
        {
            try
            {
                Guid userId = await GetCurrentUserId();
                if (userId == Guid.Empty)
                {
                    return ErrorCodes.Get()
                        .CoursesApp()
                        .USER_NOT_FOUND
                        .GetAPIResult();
                }

                List<Dictionary<string, object>> enrollments = await GetUserEnrollmentRecords(userId);
                // The certificate index is built before the loop, so the revocation check and the
                // certificate lookup for each enrollment are in-memory lookups rather than extra
                // queries.
                var (revokedCourseIds, certificateIdsByCourse) = await GetUserCertificateIndex(userId);
                var years = new Dictionary<int, UserCourseStatisticsYearModel>();
                var totals = new UserCourseStatisticsTotalsModel();
                var courses = new List<UserCompletedCourseModel>();
                var counted = new HashSet<Guid>();

                foreach (Dictionary<string, object> enrollment in enrollments)
                {
                    // counted.Add is the last test on purpose: incomplete or revoked enrollments
                    // are rejected before they can mark the course as counted. A later completed
                    // enrollment for the same course can still be counted, and a duplicate
                    // completed enrollment is skipped because Add returns false.
                    if (!GetRecordBool(enrollment, "IsCompleted") ||
                        !Guid.TryParse(GetRecordString(enrollment, "Course"), out Guid courseId) ||
                        revokedCourseIds.Contains(courseId) ||
                        !counted.Add(courseId))
                    {
                        continue;
                    }

                    Dictionary<string, object>? course = await GetCourseRecordById(courseId);
                    // If the course record cannot be loaded, the enrollment is skipped, but the
                    // course stays in counted, so later enrollments for it are skipped too.
                    if (course == null) continue;

                    Guid? certificateId = certificateIdsByCourse.TryGetValue(courseId, out Guid activeCertificateId)
                        ? activeCertificateId
                        : null;
                    UserCompletedCourseModel completedCourse = MapCompletedCourse(courseId, course, enrollment, certificateId);
                    courses.Add(completedCourse);

                    // Year buckets are created lazily, so only years that have at least one
                    // completed course appear in the result.
                    if (!years.TryGetValue(completedCourse.Year, out UserCourseStatisticsYearModel? year))
                    {
                        year = new UserCourseStatisticsYearModel { Year = completedCourse.Year };
                        years[completedCourse.Year] = year;
                    }

                    year.CoursesCompleted += 1;
                    year.Credits += completedCourse.Credits;
                    year.StudyMinutes += completedCourse.StudyMinutes;

                    totals.CoursesCompleted += 1;
                    totals.Credits += completedCourse.Credits;
                    totals.StudyMinutes += completedCourse.StudyMinutes;
                }

                // Years are listed in ascending order and courses newest first. A course with no
                // CompletedOn sorts as DateTime.MinValue, which puts it last.
                return SuccessCodes.Get().CoursesApp().DATA_LOADED
                    .GetAPIResult(new UserCourseStatisticsModel
                    {
                        User = userId,
                        Totals = totals,
                        Years = years.Values.OrderBy(x => x.Year).ToList(),
                        Courses = courses.OrderByDescending(x => x.CompletedOn ?? DateTime.MinValue).ToList()
                    });
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get()
                    .Generic()
                    .GENERIC
                    .GetAPIResult($"Failed to fetch user statistics: {ex.Message}");
            }
        }

        /// <summary>
        /// Combines course fields with the enrollment's completion date. An empty or unparsable
        /// ThumbnailId becomes null. When no date can be found, Year falls back to the current UTC
        /// year, so such a course is counted in this year's bucket.
        /// </summary>
        private static UserCompletedCourseModel MapCompletedCourse(
            Guid courseId,
            Dictionary<string, object> course,
            Dictionary<string, object> enrollment,
            Guid? certificateId)
        {
            DateTime? completedOn = GetCompletionDate(enrollment);

            return new UserCompletedCourseModel
            {
                Course = courseId,
                Title = GetRecordString(course, "Title"),
                Slug = GetRecordString(course, "Slug"),
                Subtitle = GetRecordString(course, "Subtitle"),
                CourseCode = GetRecordString(course, "CourseCode"),
                Provider = GetRecordString(course, "Provider"),
                DifficultyLevel = GetRecordString(course, "DifficultyLevel"),
                Language = GetRecordString(course, "Language"),
                ThumbnailId = Guid.TryParse(GetRecordString(course, "ThumbnailId"), out Guid thumbnailId) && thumbnailId != Guid.Empty
                    ? thumbnailId
                    : null,
                ThumbnailUrl = GetRecordString(course, "ThumbnailURL"),
                ThumbnailAlt = GetRecordString(course, "ThumbnailAlt"),
                Credits = GetRecordInt(course, "Credits"),
                StudyMinutes = GetCourseStudyMinutes(course),
                DurationValue = GetRecordInt(course, "DurationValue"),
                DurationUnit = GetRecordString(course, "DurationUnit"),
                TotalLessons = GetRecordInt(course, "TotalLessons"),
                CompletedOn = completedOn,
                Year = (completedOn ?? DateTime.UtcNow).Year,
                Certificate = certificateId
            };
        }

        /// <summary>
        /// A failed query or unexpected data gives an empty list, so the statistics come back as
        /// zero totals rather than an error.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> GetUserEnrollmentRecords(Guid userId)
        {
            var enrollmentRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new() { Name = "User", Condition = AttributeCondition.EqualTo, Value = userId }
                    }
                }
            };

            APIResult enrollmentResult = await _componentContext.Actions.RunAction(enrollmentRequest);
            return enrollmentResult.Success
                ? enrollmentResult.Data as List<Dictionary<string, object>> ?? new()
                : new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Splits the user's certificates by course. Courses with any revoked certificate go into
        /// the revoked set, and other certificates go into the course-to-certificate map, where
        /// TryAdd keeps only the first one per course. A course can end up in both; the statistics
        /// loop checks the revoked set first and skips such a course. Certificates without a
        /// parsable Course or Id are ignored.
        /// </summary>
        private async Task<(HashSet<Guid> RevokedCourseIds, Dictionary<Guid, Guid> CertificateIdsByCourse)> GetUserCertificateIndex(Guid userId)
        {
            List<Dictionary<string, object>> certificates = await GetCertificateRecords(new List<DatabaseQuerySearchItem>
            {
                new() { Name = "User", Condition = AttributeCondition.EqualTo, Value = userId }
            });

            var revokedCourseIds = new HashSet<Guid>();
            var certificateIdsByCourse = new Dictionary<Guid, Guid>();
            foreach (Dictionary<string, object> certificate in certificates)
            {
                if (Guid.TryParse(GetRecordString(certificate, "Course"), out Guid courseId) &&
                    Guid.TryParse(GetRecordString(certificate, "Id"), out Guid certificateId))
                {
                    if (GetRecordDateTime(certificate, "RevokedOn").HasValue)
                    {
                        revokedCourseIds.Add(courseId);
                    }
                    else
                    {
                        certificateIdsByCourse.TryAdd(courseId, certificateId);
                    }
                }
            }

            return (revokedCourseIds, certificateIdsByCourse);
        }

        /// <summary>
        /// Falls back from CompletedOn to LastAccessedOn to EnrolledOn, so an enrollment flagged
        /// complete without a completion time still gets a date.
        /// </summary>
        private static DateTime? GetCompletionDate(Dictionary<string, object> enrollment)
        {
            return GetRecordDateTime(enrollment, "CompletedOn")
                ?? GetRecordDateTime(enrollment, "LastAccessedOn")
                ?? GetRecordDateTime(enrollment, "EnrolledOn");
        }

        /// <summary>
        /// Prefers a positive TotalDurationMinutes. Otherwise it converts DurationValue by unit,
        /// case-insensitively: for example, 0 total minutes, a value of 3 and the unit "Hours" give
        /// 180. Any other unit, such as days, or a value that is not positive gives 0.
        /// </summary>
        private static int GetCourseStudyMinutes(Dictionary<string, object> course)
        {
            int totalDurationMinutes = GetRecordInt(course, "TotalDurationMinutes");
            if (totalDurationMinutes > 0)
            {
                return totalDurationMinutes;
            }

            int durationValue = GetRecordInt(course, "DurationValue");
            if (durationValue <= 0)
            {
                return 0;
            }

            return GetRecordString(course, "DurationUnit").ToLowerInvariant() switch
            {
                "minutes" => durationValue,
                "hours" => durationValue * 60,
                _ => 0
            };
        }

        /// <summary>
        /// Takes one of three paths in priority order. If search parameters are given, paged
        /// records are returned and filterText is ignored. Otherwise, if filterText is set, the
        /// whole collection is loaded and filtered in memory. Otherwise, unfiltered paged records
        /// are returned. Exceptions are turned into a generic error.
        /// </summary>
        private async Task<APIResult> GetFilteredRecords(
            string collection,
            SelectSettings selectSettings,
            string filterText,
            List<DatabaseQuerySearchItem>? parameters = null)
        {
            try
            {
                if (parameters != null && parameters.Any()) 
                {
                    return await GetPagedRecords(collection, selectSettings, parameters);
                }

                if (!string.IsNullOrWhiteSpace(filterText)) 
                {
                    var componentActionRequest = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecords,
                        Data = new GetRecordsModel
                        {
                            Collection = collection
                        }
                    };

                    APIResult result = await _componentContext.Actions.RunAction(componentActionRequest);
                    // The query's Success flag is not checked here; a failed query or non-list
                    // data leaves records null and leads to NO_DATA_FOUND.
                    List<Dictionary<string, object>>? records = result.Data as List<Dictionary<string, object>>;

                    List<Dictionary<string, object>> filteredRecords = [];
                    if (records?.Count > 0)
                    {
                        // A record matches when any of its non-null values contains filterText,
                        // ignoring case. For example, "net" matches a Title of "Intro to .NET".
                        filteredRecords = records
                            .Where(item => 
                                item.Values.Any(value => 
                                    value != null && value.ToString().IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0))
                            .ToList();
                    }

                    // An empty match returns a NO_DATA_FOUND error rather than an empty success.
                    if (filteredRecords.Count > 0)
                    {
                        APIResult formattedResult = SuccessCodes.Get().CoursesApp().DATA_LOADED.GetAPIResult(filteredRecords);
                        TalteRexComponentActionRequest applySettingsActionRequest = new()
                        {
                            Action = Actions.Get().Provider().Database().ApplySettings,
                            Data = new ApplySettingsModel
                            {
                                SelectSettings = selectSettings,
                                Result = formattedResult
                            }
                        };

                        // The select settings are applied only after in-memory filtering, so any
                        // paging or ordering they carry works on the filtered set, not on the
                        // whole collection.
                        return await _componentContext.Actions.RunAction(applySettingsActionRequest);
                    }

                    return ErrorCodes.Get()
                        .CoursesApp()
                        .NO_DATA_FOUND
                        .GetAPIResult();
                }

                return await GetPagedRecords(collection, selectSettings, null);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get()
                    .Generic()
                    .GENERIC
                    .GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Reads the count from the string form of the result data. A failed request or a
        /// non-integer result gives 0, which callers cannot tell apart from a real count of zero.
        /// Null parameters are sent as an empty list.
        /// </summary>
        private async Task<int> GetRecordCount(string collection, List<DatabaseQuerySearchItem> parameters)
        {
            var componentActionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetCountByConditions,
                Data = new GetCountByConditionsModel
                {
                    Collection = collection,
                    SelectSettings = new SelectSettings(),
                    Parameters = parameters ?? new List<DatabaseQuerySearchItem>()
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(componentActionRequest);
            if (!result.Success)
            {
                return 0;
            }

            return int.TryParse(result.Data?.ToString(), out int count) ? count : 0;
        }
    }
}
