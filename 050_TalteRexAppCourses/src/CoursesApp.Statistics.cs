/*
 * Answers course and learner queries by sending database requests through the component action
 * runner and reading the returned records as string-keyed dictionaries. Lesson counts and
 * instructor details are built by chaining queries, where each result supplies the key for the
 * next lookup. Course statistics combine a learner's enrollments with a per-course certificate
 * index, then fetch each completed course once and add it to per-year buckets and to overall
 * totals. Most lookups turn a failed action or a malformed field into 0, an empty value or null
 * rather than an error, so callers cannot tell a failure from missing data. Filtered listing
 * either delegates to paged queries or filters the whole collection in memory before handing
 * paging to the provider.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp : TalteRexAppBase, Interfaces.ICoursesApp
    {
        /// <summary>
        /// Counts lessons in two levels: one query loads the course's sections, then one lesson
        /// query runs per section and the counts are added up. For example, sections holding 4, 0
        /// and 2 lessons give 6.
        /// </summary>
        private async Task<int> GetCourseLessonCount(Guid courseId)
        {
            var sectionsRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_SECTIONS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "Course",
                            Condition = AttributeCondition.Equal,
                            Value = courseId
                        }
                    }
                }
            };

            var sectionsResult = await _componentContext.Actions.RunAction(sectionsRequest);
            // A failed section query makes the whole count 0.
            if (!sectionsResult.Success)
                return 0;

            var sections = sectionsResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
            var lessonCount = 0;

            foreach (var section in sections)
            {
                var sectionIdValue = GetRecordString(section, "Id");
                // A section whose Id does not parse as a Guid is skipped, so its lessons are not
                // counted.
                if (!Guid.TryParse(sectionIdValue, out var sectionId))
                    continue;

                var lessonsRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_LESSONS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Section",
                                Condition = AttributeCondition.Equal,
                                Value = sectionId
                            }
                        }
                    }
                };

                var lessonsResult = await _componentContext.Actions.RunAction(lessonsRequest);
                // A failed lesson query for one section adds nothing and the loop carries on, so
                // the total can be partial without any signal to the caller.
                if (lessonsResult.Success)
                {
                    var lessons = lessonsResult.Data as List<Dictionary<string, object>>;
                    if (lessons != null)
                        lessonCount += lessons.Count;
                }
            }

            return lessonCount;
        }

        /// <summary>
        /// Returns Guid.Empty when the query fails, the course has no instructor records, or the
        /// chosen record's Instructor field is not a Guid.
        /// </summary>
        private async Task<Guid> GetLeadInstructorId(Guid courseId)
        {
            var instructorsRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "Course",
                            Condition = AttributeCondition.Equal,
                            Value = courseId
                        }
                    }
                }
            };

            var instructorsResult = await _componentContext.Actions.RunAction(instructorsRequest);
            if (!instructorsResult.Success)
                return Guid.Empty;

            var instructors = instructorsResult.Data as List<Dictionary<string, object>>
                ?? new List<Dictionary<string, object>>();

            // Prefers a record flagged as lead instructor and otherwise takes the first record
            // returned, so a course with instructors but no flagged lead still gets one.
            var leadInstructor = instructors.FirstOrDefault(x => GetRecordBool(x, "IsLeadInstructor"))
                ?? instructors.FirstOrDefault();

            var instructorValue = leadInstructor == null ? string.Empty : GetRecordString(leadInstructor, "Instructor");
            return Guid.TryParse(instructorValue, out var instructorId) ? instructorId : Guid.Empty;
        }

        /// <summary>
        /// Looks up the instructor record and then its linked user to get the display name. Each
        /// failure returns an empty name, and the signature is kept whenever it has already been
        /// read.
        /// </summary>
        private async Task<(string instructorName, Guid? signatureId)> GetInstructorDetails(Guid instructorId)
        {
            // An empty id short-circuits here, so the Guid.Empty result of GetLeadInstructorId
            // never reaches the database lookup.
            if (instructorId == Guid.Empty)
                return (string.Empty, null);

            var instructorRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = "OBROVIK_APP_COURSES_INSTRUCTORS",
                    Id = instructorId
                }
            };

            var instructorResult = await _componentContext.Actions.RunAction(instructorRequest);
            if (!instructorResult.Success || instructorResult.Data is not Dictionary<string, object> instructor)
                return (string.Empty, null);

            // Read before the user lookup so a missing or unparsable user still returns the
            // signature id. A non-Guid value becomes null.
            var signatureId = Guid.TryParse(GetRecordString(instructor, "SignatureId"), out var parsedSignatureId)
                ? (Guid?)parsedSignatureId
                : null;
            var userId = GetRecordString(instructor, "UserId");
            if (!Guid.TryParse(userId, out var userGuid))
                return (string.Empty, signatureId);

            var userResult = await GetUserById(userGuid);
            if (!userResult.Success || userResult.Data is not Dictionary<string, object> user)
                return (string.Empty, signatureId);

            var fullName = GetRecordString(user, "Fullname");
            return (fullName, signatureId);
        }

        /// <summary>
        /// Parses the value's text form, so a stored 12 and a stored "12" both give 12. Missing,
        /// null or unparsable values, including fractional text such as "12.5", give 0.
        /// </summary>
        private static int GetRecordInt(Dictionary<string, object> record, string key)
        {
            if (!record.TryGetValue(key, out var value) || value == null)
                return 0;

            return int.TryParse(value.ToString(), out var parsed) ? parsed : 0;
        }

        /// <summary>
        /// Always returns a UTC DateTime or null; a missing, null or unparsable value gives null.
        /// </summary>
        private static DateTime? GetRecordDateTime(Dictionary<string, object> record, string key)
        {
            if (!record.TryGetValue(key, out var value) || value == null)
                return null;

            // Values already stored as DateTime are normalised by kind rather than re-parsed.
            if (value is DateTime dateTime)
                return AsUtc(dateTime);

            var text = value.ToString();
            // Text with no offset is taken as UTC. Text with an offset is converted, so
            // 12:00+02:00 becomes 10:00 with Kind set to Utc.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// Unspecified kind is relabelled as UTC without shifting the clock time, while Local
        /// values are converted.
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
        /// Builds the current user's completed-course statistics. Each course is counted at most
        /// once, courses with a revoked certificate are left out, and any exception becomes a
        /// generic error that carries the exception message.
        /// </summary>
        public async Task<APIResult> GetUserCourseStatistics()
        {
            try
            {
                var userId = await GetCurrentUserId();
                if (userId == Guid.Empty)
                    return ErrorCodes.Get().CoursesApp().USER_NOT_FOUND.GetAPIResult();

                var enrollments = await GetUserEnrollmentRecords(userId);
                // Revoked holds every course that has at least one revoked certificate.
                // Certificates maps each remaining course to one certificate id.
                var (revoked, certificates) = await GetUserCertificateIndex(userId);

                var years = new Dictionary<int, Models.UserCourseStatisticsYearModel>();
                var totals = new Models.UserCourseStatisticsTotalsModel();
                var courses = new List<Models.UserCompletedCourseModel>();
                // Tracks courses already added, so several completed enrollments for the same
                // course count once.
                var counted = new HashSet<Guid>();

                foreach (var enrollment in enrollments)
                {
                    // The conditions are checked in order and Add runs last, so an incomplete,
                    // unparsable or revoked enrollment never marks its course as counted. A course
                    // is excluded if any of its certificates is revoked, even when another
                    // certificate for it is still valid.
                    if (!GetRecordBool(enrollment, "IsCompleted")
                        || !Guid.TryParse(GetRecordString(enrollment, "Course"), out var courseId)
                        || revoked.Contains(courseId)
                        || !counted.Add(courseId))
                        continue;

                    var course = await GetCourseRecordById(courseId);
                    // The course id is already in counted at this point, so later enrollments for
                    // a course whose record cannot be loaded are also skipped.
                    if (course == null)
                        continue;

                    var completedCourse = MapCompletedCourse(courseId, course, enrollment,
                        certificates.TryGetValue(courseId, out var cid) ? cid : (Guid?)null);
                    courses.Add(completedCourse);

                    // Creates each year bucket on first use, keyed by the course's derived Year.
                    if (!years.TryGetValue(completedCourse.Year, out var yearModel))
                    {
                        yearModel = new Models.UserCourseStatisticsYearModel { Year = completedCourse.Year };
                        years[completedCourse.Year] = yearModel;
                    }

                    yearModel.CoursesCompleted++;
                    yearModel.Credits += completedCourse.Credits;
                    yearModel.StudyMinutes += completedCourse.StudyMinutes;

                    // Totals receive the same increments as the year buckets, so they always equal
                    // the sum over all years.
                    totals.CoursesCompleted++;
                    totals.Credits += completedCourse.Credits;
                    totals.StudyMinutes += completedCourse.StudyMinutes;
                }

                var result = new Models.UserCourseStatisticsModel
                {
                    User = userId,
                    Totals = totals,
                    Years = years.Values.OrderBy(x => x.Year).ToList(),
                    Courses = courses.OrderByDescending(x => x.CompletedOn ?? DateTime.MinValue).ToList()
                };

                return SuccessCodes.Get().CoursesApp().DATA_LOADED.GetAPIResult(result);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch user statistics: {ex.Message}");
            }
        }

        /// <summary>
        /// Flattens a course record and its enrollment into the output model. Credits and lesson
        /// counts fall back to 0 through GetRecordInt.
        /// </summary>
        private static Models.UserCompletedCourseModel MapCompletedCourse(Guid courseId, Dictionary<string, object> course, Dictionary<string, object> enrollment, Guid? certificateId)
        {
            var completedOn = GetCompletionDate(enrollment);
            var thumbnailIdValue = GetRecordString(course, "ThumbnailId");
            // An unparsable value or an empty Guid both give a null thumbnail id.
            var thumbnailId = Guid.TryParse(thumbnailIdValue, out var parsedThumbnailId) && parsedThumbnailId != Guid.Empty
                ? (Guid?)parsedThumbnailId
                : null;

            return new Models.UserCompletedCourseModel
            {
                Course = courseId,
                Title = GetRecordString(course, "Title"),
                Slug = GetRecordString(course, "Slug"),
                Subtitle = GetRecordString(course, "Subtitle"),
                CourseCode = GetRecordString(course, "CourseCode"),
                Provider = GetRecordString(course, "Provider"),
                DifficultyLevel = GetRecordString(course, "DifficultyLevel"),
                Language = GetRecordString(course, "Language"),
                ThumbnailId = thumbnailId,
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
        /// Returns an empty list both when the query fails and when the data is not a list of
        /// records, so callers cannot tell a failure from having no enrollments.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> GetUserEnrollmentRecords(Guid userId)
        {
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_USER_ENROLLMENTS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "User",
                            Condition = AttributeCondition.Equal,
                            Value = userId
                        }
                    }
                }
            };

            var result = await _componentContext.Actions.RunAction(request);
            return result.Success ? result.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>() : new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// One pass over the user's certificates splits them into revoked courses and an unrevoked
        /// certificate per course. Records whose Course or Id is not a Guid are ignored.
        /// </summary>
        private async Task<(HashSet<Guid> revoked, Dictionary<Guid, Guid> certificates)> GetUserCertificateIndex(Guid userId)
        {
            var certificates = await GetCertificateRecords(new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.Equal, Value = userId }
            });

            var revoked = new HashSet<Guid>();
            var latest = new Dictionary<Guid, Guid>();
            foreach (var certificate in certificates)
            {
                if (!Guid.TryParse(GetRecordString(certificate, "Course"), out var courseId)
                    || !Guid.TryParse(GetRecordString(certificate, "Id"), out var certificateId))
                    continue;

                // Any parsable RevokedOn value marks the course as revoked, whatever the date is.
                if (GetRecordDateTime(certificate, "RevokedOn").HasValue)
                    revoked.Add(courseId);
                else
                    latest.TryAdd(courseId, certificateId);
            }

            return (revoked, latest);
        }

        /// <summary>
        /// Falls back from CompletedOn to LastAccessedOn to EnrolledOn and returns null only when
        /// none of them parses.
        /// </summary>
        private static DateTime? GetCompletionDate(Dictionary<string, object> enrollment)
        {
            return GetRecordDateTime(enrollment, "CompletedOn")
                ?? GetRecordDateTime(enrollment, "LastAccessedOn")
                ?? GetRecordDateTime(enrollment, "EnrolledOn");
        }

        /// <summary>
        /// Prefers a positive TotalDurationMinutes. Otherwise it converts DurationValue by unit, so
        /// a value of 3 with unit "Hours" gives 180. Units other than minutes or hours, and
        /// non-positive values, give 0.
        /// </summary>
        private static int GetCourseStudyMinutes(Dictionary<string, object> course)
        {
            var totalDurationMinutes = GetRecordInt(course, "TotalDurationMinutes");
            if (totalDurationMinutes > 0)
                return totalDurationMinutes;

            var durationValue = GetRecordInt(course, "DurationValue");
            if (durationValue <= 0)
                return 0;

            // The unit is compared case-insensitively through ToLowerInvariant.
            return GetRecordString(course, "DurationUnit").ToLowerInvariant() switch
            {
                "minutes" => durationValue,
                "hours" => durationValue * 60,
                _ => 0
            };
        }

        /// <summary>
        /// Chooses one of three paths: a non-blank filterText filters the records that match the
        /// parameters in memory, otherwise non-empty parameters use a paged query, and otherwise
        /// the collection is paged unfiltered.
        /// </summary>
        private async Task<APIResult> GetFilteredRecords(string collection, SelectSettings selectSettings, string filterText, List<DatabaseQuerySearchItem>? parameters = null)
        {
            try
            {
                if (parameters != null && parameters.Any() && string.IsNullOrWhiteSpace(filterText))
                {
                    return await GetPagedRecords(
                        collection: collection,
                        selectSettings: selectSettings,
                        parameters: parameters);
                }

                if (!string.IsNullOrWhiteSpace(filterText))
                {
                    // Loads every record that matches the conditions, unpaged, because the text
                    // filter is applied here rather than in the database.
                    var allRecordsRequest = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecords,
                        Data = new GetRecordsModel
                        {
                            Collection = collection,
                            Parameters = parameters
                        }
                    };

                    var allRecordsResult = await _componentContext.Actions.RunAction(allRecordsRequest);
                    // A failed request leaves this null, which gives no matches and ends in
                    // NO_DATA_FOUND rather than a separate error.
                    var allRecords = allRecordsResult.Data as List<Dictionary<string, object>>;

                    var filteredRecords = new List<Dictionary<string, object>>();
                    if (allRecords?.Count > 0)
                    {
                        // A record matches when any field's text form contains filterText,
                        // ignoring case. For example, "bio" matches a Title of "Biology 101".
                        filteredRecords = allRecords.Where(item =>
                            item.Values.Any(value =>
                                value != null && value.ToString()!.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0))
                            .ToList();
                    }

                    if (filteredRecords.Count > 0)
                    {
                        var resultApply = SuccessCodes.Get().CoursesApp().DATA_LOADED.GetAPIResult(filteredRecords);
                        // Paging and the other select settings are applied by the provider to the
                        // already filtered list, so page numbers count matching records only.
                        var actionApplyRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().ApplySettings,
                            Data = new ApplySettingsModel
                            {
                                SelectSettings = selectSettings,
                                Result = resultApply
                            }
                        };
                        return await _componentContext.Actions.RunAction(actionApplyRequest);
                    }
                    else
                    {
                        // An empty match set returns an error result rather than an empty page.
                        return ErrorCodes.Get().CoursesApp().NO_DATA_FOUND.GetAPIResult();
                    }
                }

                return await GetPagedRecords(
                    collection: collection,
                    selectSettings: selectSettings,
                    parameters: null);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Null parameters are replaced with an empty list, which counts every record in the
        /// collection. A failed request or a result whose text is not an integer gives 0.
        /// </summary>
        private async Task<int> GetRecordCount(string collection, List<DatabaseQuerySearchItem> parameters)
        {
            var actionResult = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetCountByConditions,
                Data = new GetCountByConditionsModel
                {
                    Collection = collection,
                    SelectSettings = new SelectSettings(),
                    Parameters = parameters ?? new List<DatabaseQuerySearchItem>()
                }
            };

            var result = await _componentContext.Actions.RunAction(actionResult);

            if (!result.Success) return 0;

            return int.TryParse(result.Data?.ToString(), out var count) ? count : 0;
        }
    }
}
