/*
 * Exposes the courses app's instructor actions. Each takes an untyped request object, deserializes
 * it into its model and checks the required ids. It then builds one or more generic database
 * action requests, which _componentContext.Actions.RunAction executes. Instructor profiles live in
 * OBROVIK_APP_COURSES_INSTRUCTORS, while course assignments and the lead flag live in
 * OBROVIK_APP_COURSES_COURSE_INSTRUCTORS, linked through the Course and Instructor fields. Creation
 * and assignment look up existing rows before inserting so they can refuse duplicates, and
 * ChangeLeadInstructor depends on its two updates running in order. Every method turns any
 * exception into a GENERIC error result instead of throwing.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp
    {
        #region Instructor Actions

        /// <summary>
        /// Returns the result of the database GetRecordById action unchanged, so the caller sees
        /// whatever data and success or failure code the provider produces.
        /// </summary>
        public async Task<APIResult?> GetInstructorById(object obj)
        {
            try
            {
                GetInstructorByIdModel? requestData = ActionHelper.DeserializeSingleValue<GetInstructorByIdModel>(obj);
                // A Guid.Empty id is rejected the same way as a missing body, before any database
                // call is made.
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    // nameof is resolved at compile time to the text "Id", so this line does not
                    // dereference requestData and still works when the body deserialized to null.
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult(nameof(requestData.Id));
                }

                TalteRexComponentActionRequest actionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_INSTRUCTORS",
                        Id = requestData.Id
                    }
                };

                return await _componentContext.Actions.RunAction(actionRequest, null);
            }
            catch (Exception ex)
            {
                // Any exception, from deserializing or from the action pipeline, becomes a GENERIC
                // error that carries the exception message, so callers always receive a result
                // object.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch instructor: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates at most one instructor profile per user. It checks the user id, confirms the
        /// user exists, refuses a second profile for the same UserId and then inserts the record,
        /// attributing it to the calling user.
        /// </summary>
        public async Task<APIResult?> CreateInstructor(object obj)
        {
            try
            {
                CreateInstructorModel? requestData = ActionHelper.DeserializeSingleValue<CreateInstructorModel>(obj);
                if (requestData == null || requestData.UserId == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult(nameof(requestData.UserId));
                }

                // The calling user is read before the checks so it can be sent as the insert's
                // UserId; it records who ran the action, not the user the profile belongs to.
                Guid executedBy = await GetCurrentUserId();

                // Validate user exists
                APIResult user = await GetUserById(requestData.UserId);
                // A failed user lookup stops creation with USER_NOT_FOUND and passes on the
                // lookup's own message, so no profile is written for an unknown user.
                if (!user.Success)
                {
                    return ErrorCodes.Get().CoursesApp().USER_NOT_FOUND.GetAPIResult(user.Message);
                }

                // Check if instructor already exists for this user
                TalteRexComponentActionRequest getRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_INSTRUCTORS",
                        Parameters =
                        [
                            new DatabaseQuerySearchItem()
                            {
                                Name = "UserId",
                                Condition = AttributeCondition.Equal,
                                Value = requestData.UserId
                            }
                        ]
                    }
                };

                // The lookup filters the instructors collection on UserId equality, so it finds
                // any profile already tied to this user.
                APIResult existingCheck = await _componentContext.Actions.RunAction(getRequest, null);
                // The duplicate guard fires only when the lookup succeeds and its Data is a
                // non-empty enumerable; a failed lookup or Data of another shape lets the insert
                // go ahead.
                if (existingCheck.Success && existingCheck.Data is IEnumerable<object> resultEnumerable && resultEnumerable.Any())
                {
                    return ErrorCodes.Get().CoursesApp().INSTRUCTOR_ALREADY_EXISTS.GetAPIResult(existingCheck.Message);
                }

                // Insert instructor
                JsonSerializerOptions socialLinksJsonSerializerOptions = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };
                // Social links are stored as one JSON string rather than a nested object: a null
                // dictionary becomes the text {}, and a dictionary with key site and value a
                // becomes {"site":"a"}.
                string socialLinksJson = JsonSerializer.Serialize(requestData.SocialLinks ?? new Dictionary<string, string>(), socialLinksJsonSerializerOptions);

                // Optional text fields default to empty strings and IsActive defaults to true, so
                // a request carrying only a UserId still yields a record with every column filled.
                Dictionary<string, object>? data = new Dictionary<string, object>
                {
                    ["UserId"] = requestData.UserId,
                    ["Bio"] = requestData?.Bio ?? "",
                    ["Credentials"] = requestData?.Credentials ?? "",
                    ["ExpertiseArea"] = requestData?.ExpertiseArea ?? "",
                    ["IsActive"] = requestData?.IsActive ?? true,
                    ["SocialLinks"] = socialLinksJson,
                };
                // Signature and profile picture ids are added only when they are set and not
                // Guid.Empty; otherwise the record has no such key at all.
                if ((requestData?.SignatureId ?? Guid.Empty) != Guid.Empty)
                {
                    data["SignatureId"] = requestData!.SignatureId!;
                }
                if ((requestData?.ProfilePictureId ?? Guid.Empty) != Guid.Empty)
                {
                    data["ProfilePictureId"] = requestData!.ProfilePictureId!;
                }

                // The insert carries executedBy as its UserId, separate from the UserId field
                // inside the record data.
                TalteRexComponentActionRequest insertRequest = new()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_COURSES_INSTRUCTORS",
                        Data = data,
                        UserId = executedBy
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(insertRequest, null);
                if (result.Success)
                {
                    // On success, the inserted record data is returned under INSTRUCTOR_CREATED; a
                    // failed insert result is returned as is.
                    return SuccessCodes.Get().CoursesApp().INSTRUCTOR_CREATED.GetAPIResult(result.Data);
                }

                return result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to create instructor: {ex.Message}");
            }
        }
        /// <summary>
        /// Performs a partial update: only fields present in the request are written, and all
        /// others keep their stored values.
        /// </summary>
        public async Task<APIResult?> UpdateInstructor(object obj)
        {
            try
            {
                UpdateInstructorModel? requestData = ActionHelper.DeserializeSingleValue<UpdateInstructorModel>(obj);
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult(nameof(requestData.Id));
                }

                Dictionary<string, object> data = new();
                // Bio and Credentials are skipped when empty or whitespace, so this method cannot
                // blank them. ExpertiseArea is checked only for null, so an empty string does
                // overwrite it.
                if (!string.IsNullOrWhiteSpace(requestData.Bio)) data["Bio"] = requestData.Bio;
                if (!string.IsNullOrWhiteSpace(requestData.Credentials)) data["Credentials"] = requestData.Credentials;
                if (requestData.ExpertiseArea != null) data["ExpertiseArea"] = requestData.ExpertiseArea;
                // IsActive is nullable: null leaves the stored flag alone, while false deactivates
                // the instructor.
                if (requestData.IsActive.HasValue) data["IsActive"] = requestData.IsActive;
                // Unlike creation, null SocialLinks leaves the stored JSON untouched; an empty
                // dictionary replaces it with {}.
                if (requestData?.SocialLinks != null)
                {
                    JsonSerializerOptions socialLinksJsonSerializerOptions = new JsonSerializerOptions
                    {
                        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                    };
                    string socialLinksJson = JsonSerializer.Serialize(requestData!.SocialLinks ?? new Dictionary<string, string>(), socialLinksJsonSerializerOptions);
                    data["SocialLinks"] = socialLinksJson;
                }
                // Null or Guid.Empty ids are ignored here as well, so these references can be set
                // or changed through this method but not removed.
                if ((requestData?.SignatureId ?? Guid.Empty) != Guid.Empty)
                {
                    data["SignatureId"] = requestData!.SignatureId!;
                }
                if ((requestData?.ProfilePictureId ?? Guid.Empty) != Guid.Empty)
                {
                    data["ProfilePictureId"] = requestData!.ProfilePictureId!;
                }

                TalteRexComponentActionRequest actionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_INSTRUCTORS",
                        Id = requestData?.Id ?? Guid.Empty,
                        Data = data
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(actionRequest, null);
                if (result.Success)
                {
                    return SuccessCodes.Get().CoursesApp().INSTRUCTOR_UPDATED.GetAPIResult(result.Data);
                }

                return result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to update instructor: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes several instructor profiles with one DeleteRecordsByIds call. Only the
        /// instructors collection is targeted; rows in the course-instructor collection are not
        /// touched here.
        /// </summary>
        public async Task<APIResult?> DeleteInstructors(object obj)
        {
            try
            {
                DeleteInstructorsModel? requestData = ActionHelper.DeserializeSingleValue<DeleteInstructorsModel>(obj);
                // A null body and a null list both become an empty list, which the next check
                // rejects.
                List<Guid> ids = requestData?.Ids ?? new List<Guid>();
                if (!ids.Any())
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult(nameof(requestData.Ids));
                }

                TalteRexComponentActionRequest actionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_INSTRUCTORS",
                        Ids = ids
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(actionRequest, null);
                if (result.Success)
                {
                    // Success returns only the INSTRUCTORS_DELETED code, with no record data.
                    return SuccessCodes.Get().CoursesApp().INSTRUCTORS_DELETED.GetAPIResult();
                }

                return result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to delete instructors: {ex.Message}");
            }
        }

        /// <summary>
        /// Lists course-instructor link rows filtered by course, by instructor or by both, and
        /// returns the GetRecords result unchanged.
        /// </summary>
        public async Task<APIResult?> GetCourseInstructors(object obj)
        {
            try
            {
                GetCourseInstructorsModel? requestData = ActionHelper.DeserializeSingleValue<GetCourseInstructorsModel>(obj);

                if (requestData == null || ((requestData.Course ?? Guid.Empty) == Guid.Empty && (requestData.Instructor ?? Guid.Empty) == Guid.Empty))
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course or Instructor");
                }

                List<DatabaseQuerySearchItem> parameters = new List<DatabaseQuerySearchItem>();
                // Each filter is added only when it holds a non-empty value. For example, Course X
                // with Instructor Guid.Empty yields a single Course filter, which selects every
                // link row for course X.
                if (requestData.Course.HasValue && requestData.Course != Guid.Empty) parameters.Add(new DatabaseQuerySearchItem() { Name = "Course", Condition = AttributeCondition.Equal, Value = requestData.Course });
                if (requestData.Instructor.HasValue && requestData.Instructor != Guid.Empty) parameters.Add(new DatabaseQuerySearchItem() { Name = "Instructor", Condition = AttributeCondition.Equal, Value = requestData.Instructor });

                TalteRexComponentActionRequest actionRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                        Parameters = parameters
                    }
                };

                return await _componentContext.Actions.RunAction(actionRequest, null);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch course instructors: {ex.Message}");
            }
        }

        /// <summary>
        /// Makes one instructor the lead of a course with two updates on the link collection. The
        /// first update clears IsLeadInstructor on every row of the course, and the second sets it
        /// on the row that matches both the course and the instructor.
        /// </summary>
        public async Task<APIResult?> ChangeLeadInstructor(object obj)
        {
            try
            {
                ChangeLeadInstructorModel? requestData = ActionHelper.DeserializeSingleValue<ChangeLeadInstructorModel>(obj);

                if (requestData == null || requestData.Course == Guid.Empty || requestData.Instructor == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course / Instructor");
                }

                // The instructor must already be linked to the course before any lead is cleared
                TalteRexComponentActionRequest linkRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                        Parameters =
                        [
                            new DatabaseQuerySearchItem() { Name = "Course", Condition = AttributeCondition.Equal, Value = requestData.Course },
                            new DatabaseQuerySearchItem() { Name = "Instructor", Condition = AttributeCondition.Equal, Value = requestData.Instructor }
                        ]
                    }
                };
                APIResult linkCheck = await _componentContext.Actions.RunAction(linkRequest, null);
                if (!(linkCheck.Success && linkCheck.Data is IEnumerable<object> linkRows && linkRows.Any()))
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course / Instructor");
                }

                // First, set all instructors for this course to non-lead
                TalteRexComponentActionRequest updateAllRequest = new()
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                    Data = new UpdateRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                        Parameters =
                        [
                            new DatabaseQuerySearchItem()
                            {
                                Name = "Course", Condition = AttributeCondition.Equal, Value = requestData.Course
                            },
                        ],
                        Data = new Dictionary<string, object>
                        {
                            { "IsLeadInstructor", false }
                        }
                    }
                };
                // The clearing update must run before the setting update; in the reverse order the
                // new lead would be cleared again. A failed clear is returned before any lead is set.
                APIResult clearResult = await _componentContext.Actions.RunAction(updateAllRequest, null);
                if (!clearResult.Success)
                {
                    return clearResult;
                }

                // Then set the selected instructor as lead
                TalteRexComponentActionRequest setLeadRequest = new()
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                    Data = new UpdateRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                        Parameters =
                        [
                            new DatabaseQuerySearchItem()
                            {
                                // Matching on both Course and Instructor limits the true flag to
                                // that single assignment row. If the instructor has no link row
                                // for the course, this update matches nothing.
                                Name = "Course", Condition = AttributeCondition.Equal, Value = requestData.Course
                            },
                            new DatabaseQuerySearchItem()
                            {
                                Name = "Instructor", Condition = AttributeCondition.Equal, Value = requestData.Instructor
                            }
                        ],
                        Data = new Dictionary<string, object>
                        {
                            { "IsLeadInstructor", true }
                        }
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(setLeadRequest, null);
                if (result.Success)
                {
                    // Success returns only the COURSE_LEAD_INSTRUCTOR_UPDATED code, with no record
                    // data.
                    return SuccessCodes.Get().CoursesApp().COURSE_LEAD_INSTRUCTOR_UPDATED.GetAPIResult();
                }

                return result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to change lead instructor: {ex.Message}");
            }
        }

        /// <summary>
        /// Links an instructor to a course by inserting a row into the course-instructor
        /// collection, after refusing a course and instructor pair that is already linked.
        /// </summary>
        public async Task<APIResult?> AssignInstructorToCourse(object obj)
        {
            try
            {
                AssignInstructorToCourseModel? requestData = ActionHelper.DeserializeSingleValue<AssignInstructorToCourseModel>(obj);

                if (requestData == null || requestData.Course == Guid.Empty || requestData.Instructor == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course / Instructor");
                }

                // As in CreateInstructor, the calling user is recorded as the author of the
                // insert.
                Guid executedBy = await GetCurrentUserId();

                // Check if already assigned
                TalteRexComponentActionRequest getRequest = new()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                        Parameters =
                        [
                            new DatabaseQuerySearchItem()
                            {
                                // The lookup filters on both Course and Instructor, so it finds
                                // only the same pair; the same instructor on another course is not
                                // counted as a duplicate.
                                Name = "Course",
                                Condition = AttributeCondition.Equal,
                                Value = requestData.Course
                            },
                            new DatabaseQuerySearchItem()
                            {
                                Name = "Instructor",
                                Condition = AttributeCondition.Equal,
                                Value = requestData.Instructor
                            }
                        ]
                    }
                };

                APIResult existingCheck = await _componentContext.Actions.RunAction(getRequest, null);
                // The guard works as in CreateInstructor: only a successful, non-empty lookup
                // blocks the insert, and a fixed message explains the refusal.
                if (existingCheck.Success && existingCheck.Data is IEnumerable<object> resultEnumerable && resultEnumerable.Any())
                {
                    return ErrorCodes.Get().CoursesApp().INSTRUCTOR_ALREADY_EXISTS.GetAPIResult("This instructor is already assigned to the course.");
                }

                // IsLeadInstructor defaults to false and is stored as given, without changing
                // other rows of the course. ChangeLeadInstructor is the method that clears the
                // other leads.
                Dictionary<string, object> data = new Dictionary<string, object>
                {
                    { "Course", requestData.Course },
                    { "Instructor", requestData.Instructor },
                    { "IsLeadInstructor", requestData?.IsLeadInstructor ?? false }
                };

                TalteRexComponentActionRequest insertRequest = new()
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                        Data = data,
                        UserId = executedBy
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(insertRequest, null);
                if (result.Success)
                {
                    // On success, the inserted link row data is returned under
                    // COURSE_INSTRUCTOR_ASSIGNED; a failed insert result is returned as is.
                    return SuccessCodes.Get().CoursesApp().COURSE_INSTRUCTOR_ASSIGNED.GetAPIResult(result.Data);
                }

                return result;
            }
            catch (Exception ex)
            {
                // As in the other actions, any exception becomes a GENERIC error with its message
                // instead of propagating to the caller.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to assign instructor: {ex.Message}");
            }
        }

        #endregion
    }
}
