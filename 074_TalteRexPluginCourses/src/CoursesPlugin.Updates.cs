/*
 * Applies partial updates to lesson and user-enrollment records. Each method deserializes its
 * model, checks the required Id, copies only the supplied fields into a dictionary, and sends a
 * single UpdateRecordById action. Records a change refers to (a lesson's section, an enrollment's
 * course or user) are looked up first. The update stops with a not-found error when that lookup
 * fails or returns no dictionary. Enum-like strings are normalized through
 * CourseEnums.NormalizeEnum, and any exception becomes a GENERIC error carrying its message.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Courses.Enums;
using TalteRex.Plugin.Courses.Models;
using Newtonsoft.Json;

namespace TalteRex.Plugin.Courses
{
    public partial class CoursesPlugin : TalteRexPluginBase
    {



        /********************************************************
        * Lessons Actions
        ********************************************************/
        public async Task<APIResult> UpdateLesson(object? obj)
        {
            try
            {
                UpdateLessonModel? requestData = ActionHelper.DeserializeSingleValue<UpdateLessonModel>(obj);

                // Only Id is required. Every other lesson field is written only when it is
                // supplied.
                if (requestData is null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
                }

                Dictionary<string, object> data = new Dictionary<string, object>();

                if (!string.IsNullOrWhiteSpace(requestData.Title))
                {
                    data["Title"] = requestData.Title;
                }

                // Moving a lesson to another section first checks that the section exists in the
                // sections collection. A failed lookup, or data that is not a dictionary, returns
                // SECTION_NOT_FOUND.
                if (requestData.Section != null && requestData.Section != Guid.Empty)
                {
                    APIResult sectionExistResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel
                        {
                            Collection = "OBROVIK_PLUGIN_COURSES_SECTIONS",
                            Id = requestData.Section ?? Guid.Empty
                        }
                    }, null);
                    if (!sectionExistResult.Success || sectionExistResult.Data is not Dictionary<string, object>)
                    {
                        return ErrorCodes.Get().CoursesPlugin().SECTION_NOT_FOUND.GetAPIResult();
                    }
                    data["Section"] = requestData.Section ?? Guid.Empty;
                }


                if (!string.IsNullOrWhiteSpace(requestData.Description))
                {
                    data["Description"] = requestData.Description;
                }

                if (!string.IsNullOrWhiteSpace(requestData.LessonType))
                {
                    try
                    {
                        // An unrecognized LessonType aborts the whole update with DATA_NOT_VALID
                        // before any field is written.
                        data["LessonType"] = CourseEnums.NormalizeEnum<CourseEnums.LessonType>(requestData.LessonType ?? throw new ArgumentException("Lesson Type is required"));
                    }
                    catch (ArgumentException ex)
                    {
                        return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult(ex.Message);
                    }
                }

                if (!string.IsNullOrWhiteSpace(requestData.ContentUrl))
                {
                    // The request property ContentUrl is stored under the key "ContentURL", so
                    // this key spelling must match the stored records.
                    data["ContentURL"] = requestData.ContentUrl;
                }

                if (!string.IsNullOrWhiteSpace(requestData.ContentText))
                {
                    data["ContentText"] = requestData.ContentText;
                }

                // DurationMinutes and SortOrder are written whenever they are non-null, so an
                // explicit 0 does overwrite the stored value.
                if (requestData?.DurationMinutes != null)
                {
                    data["DurationMinutes"] = requestData.DurationMinutes;
                }

                if (requestData?.SortOrder != null)
                {
                    data["SortOrder"] = requestData.SortOrder;
                }

                if (!string.IsNullOrWhiteSpace(requestData?.ContentStatus))
                {
                    try
                    {
                        // ContentStatus is normalized the same way as in the section methods, and
                        // an invalid value returns DATA_NOT_VALID.
                        data["ContentStatus"] = CourseEnums.NormalizeEnum<CourseEnums.ContentStatus>(requestData.ContentStatus ?? throw new ArgumentException("Content Status is required"));
                    }
                    catch (ArgumentException ex)
                    {
                        return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult(ex.Message);
                    }
                }
                if (requestData?.IsFree != null)
                {
                    data["IsFree"] = requestData.IsFree;
                }

                if (requestData?.IsRequired != null)
                {
                    data["IsRequired"] = requestData.IsRequired;
                }

                // If nothing optional was supplied, the update is still sent with an empty data
                // dictionary.
                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_LESSONS",
                        Id = requestData?.Id ?? Guid.Empty,
                        Data = data
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request, null);

                // A successful update is rewrapped under LESSON_UPDATED with the returned data.
                return result.Success ? SuccessCodes.Get().CoursesPlugin().LESSON_UPDATED.GetAPIResult(result.Data) : result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update lesson: " + ex.Message);
            }
        }

        public async Task<APIResult> UpdateUserEnrollment(object? obj)
        {
            try
            {
                UpdateUserEnrollmentModel? requestData = ActionHelper.DeserializeSingleValue<UpdateUserEnrollmentModel>(obj);

                // The enrollment record's Id is required, and all other fields are optional.
                if (requestData is null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
                }

                Dictionary<string, object> data = new Dictionary<string, object>();

                // A new Course must exist in the courses collection before it is added to the
                // update.
                if (requestData?.Course != null && requestData.Course != Guid.Empty)
                {
                    APIResult courseExistResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel
                        {
                            Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                            Id = requestData?.Course ?? Guid.Empty
                        }
                    }, null);
                    if (!courseExistResult.Success || courseExistResult.Data is not Dictionary<string, object>)
                    {
                        return ErrorCodes.Get().CoursesPlugin().COURSE_NOT_FOUND.GetAPIResult();
                    }
                    data.Add("Course", requestData?.Course ?? Guid.Empty);
                }

                // A new User is checked against the authentication provider's users collection,
                // and a failed check returns USER_NOT_FOUND.
                if (requestData?.User != null && requestData.User != Guid.Empty)
                {
                    APIResult userExistResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel
                        {
                            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                            Id = requestData?.User ?? Guid.Empty
                        }
                    }, null);
                    if (!userExistResult.Success || userExistResult.Data is not Dictionary<string, object>)
                    {
                        return ErrorCodes.Get().CoursesPlugin().USER_NOT_FOUND.GetAPIResult();
                    }

                    data.Add("User", requestData.User);
                }

                // When either User or Course is supplied, enrollments are searched on both fields,
                // and a field that was not supplied is searched as Guid.Empty. For example,
                // supplying only User U searches for User = U and Course = Guid.Empty.
                if ((requestData?.User != null && requestData.User != Guid.Empty) || (requestData?.Course != null && requestData.Course != Guid.Empty))
                {
                    APIResult userCourseResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecords,
                        Data = new GetRecordsModel
                        {
                            Collection = "OBROVIK_PLUGIN_COURSES_USER_ENROLLMENTS",
                            Parameters = new List<DatabaseQuerySearchItem>
                            {
                                new DatabaseQuerySearchItem{Name="User", Condition=AttributeCondition.Equal, Value= requestData.User??Guid.Empty},
                                new DatabaseQuerySearchItem{Name="Course", Condition=AttributeCondition.Equal, Value= requestData.Course??Guid.Empty}
                            }
                        }
                    }, null);
                    // If the search fails or its data is not an IEnumerable<object>, the duplicate
                    // check passes and the update goes ahead. Any match returns
                    // USER_ALREADY_ENROLLED.
                    if (userCourseResult.Success && userCourseResult.Data is IEnumerable<object> existingEnrollments)
                    {
                        bool exists = existingEnrollments.Any();
                        if (exists)
                        {
                            return ErrorCodes.Get().CoursesPlugin().USER_ALREADY_ENROLLED.GetAPIResult();
                        }
                    }
                }

                // The date fields use Add, because none of these keys has been set earlier in the
                // method.
                if (requestData?.LastAccessedOn != null)
                {
                    data.Add("LastAccessedOn", requestData.LastAccessedOn);
                }
                if (requestData?.ExpiresOn != null)
                {
                    data.Add("ExpiresOn", requestData.ExpiresOn);
                }
                if (requestData?.CompletedOn != null)
                {
                    data.Add("CompletedOn", requestData.CompletedOn);
                }
                if (requestData?.EnrolledOn != null)
                {
                    data.Add("EnrolledOn", requestData.EnrolledOn);
                }
                // ProgressPercentage, IsCompleted and CertificateIssued are written whenever they
                // are non-null, so 0 or false overwrite the stored value.
                if (requestData?.ProgressPercentage != null)
                {
                    data["ProgressPercentage"] = requestData.ProgressPercentage;
                }
                if (requestData?.IsCompleted != null)
                {
                    data["IsCompleted"] = requestData.IsCompleted;
                }
                if (requestData?.CertificateIssued != null)
                {
                    data["CertificateIssued"] = requestData.CertificateIssued;
                }
                // A CertificateURL made only of whitespace is ignored rather than clearing the
                // stored URL.
                if (!string.IsNullOrWhiteSpace(requestData?.CertificateURL))
                {
                    data["CertificateURL"] = requestData.CertificateURL;
                }

                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_USER_ENROLLMENTS",
                        Id = requestData.Id,
                        Data = data
                    }
                };

                APIResult result = await _componentContext.Actions.RunAction(request, null);

                // A successful update is rewrapped under USER_ENROLLMENT_UPDATED. A failed one is
                // returned exactly as the provider gave it.
                return result.Success ? SuccessCodes.Get().CoursesPlugin().USER_ENROLLMENT_UPDATED.GetAPIResult(result.Data) : result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update enrollment: " + ex.Message);
            }
        }
    }
}
