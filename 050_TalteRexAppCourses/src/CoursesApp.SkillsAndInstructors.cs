using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using Microsoft.AspNetCore.Http;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using System.Text.Json.Serialization;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp : TalteRexAppBase, ICoursesApp
    {
        // =========================== SKILLS ===========================

        public async Task<APIResult> CreateCourseSkill(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<CreateCourseSkillModel>(obj);
                if (requestData == null || string.IsNullOrWhiteSpace(requestData.Name))
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Name");
                }

                var data = new Dictionary<string, object>
                {
                    { "Name", requestData.Name },
                    { "Category", requestData.Category }
                };

                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_COURSES_SKILLS",
                        Data = data
                    }
                };

                return await _componentContext.Actions.RunAction(request, null);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create skill: " + ex.Message);
            }
        }

        public async Task<APIResult> UpdateCourseSkill(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<UpdateCourseSkillModel>(obj);
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
                }

                var data = new Dictionary<string, object>();
                if (!string.IsNullOrWhiteSpace(requestData.Name))
                    data["Name"] = requestData.Name;
                if (requestData.Category != null)
                    data["Category"] = requestData.Category;

                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_SKILLS",
                        Id = requestData.Id,
                        Data = data
                    }
                };

                return await _componentContext.Actions.RunAction(request, null);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update skill: " + ex.Message);
            }
        }

        public async Task<APIResult> DeleteCourseSkills(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<DeleteCourseSkillsModel>(obj);
                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_SKILLS",
                        Ids = requestData?.Ids ?? new List<Guid>()
                    }
                };

                return await _componentContext.Actions.RunAction(request, null);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete skills: " + ex.Message);
            }
        }

        private async Task<Guid> GetCurrentUserId()
        {
            try
            {
                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Authentication().GetUserId,
                    Data = new GetUserIdModel
                    {
                        User = _contextAccessor?.HttpContext?.User ?? new ClaimsPrincipal()
                    }
                };
                var result = await _componentContext.Actions.RunAction(request, null);
                if (result.Success && result.Data != null)
                {
                    return (Guid)result.Data;
                }
                return Guid.Empty;
            }
            catch
            {
                return Guid.Empty;
            }
        }

        public async Task<APIResult> GetUsersLists()
        {
            try
            {
                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS"
                    }
                };
                return await _componentContext.Actions.RunAction(request, null);
            }
            catch (Exception ex)
            {
                return new APIResult { Success = false, Message = "Failed to fetch users: " + ex.Message };
            }
        }

        public async Task<APIResult> GetInstructors(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetInstructorsModel>(obj);
                SelectSettings selectSettings = new SelectSettings
                {
                    Page = requestData?.Page ?? -1,
                    PageSize = requestData?.PageSize ?? -1,
                    GroupBy = requestData?.GroupBy ?? "",
                    OrderBy = requestData?.OrderBy ?? "",
                    OrderDescendingBy = requestData?.OrderDescendingBy
                };
                string filterText = requestData?.FilterText ?? "";
                return await GetFilteredRecords("OBROVIK_APP_COURSES_INSTRUCTORS", selectSettings, filterText, requestData?.Parameters);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch instructors: " + ex.Message);
            }
        }

#if false // repeat: CoursesApp.InstructorAndCourse.cs builds it (it reads the user through the authentication provider)
        public async Task<APIResult> GetInstructorById(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetInstructorByIdModel>(obj);
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
                }

                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_INSTRUCTORS",
                        Id = requestData.Id
                    }
                };
                return await _componentContext.Actions.RunAction(request, null);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch instructor: " + ex.Message);
            }
        }

        public async Task<APIResult> CreateInstructor(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<CreateInstructorModel>(obj);
                if (requestData == null || requestData.UserId == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("UserId");
                }

                Guid userId = await GetCurrentUserId();

                TalteRexComponentActionRequest checkUserRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                        Id = requestData.UserId
                    }
                };
                var userResult = await _componentContext.Actions.RunAction(checkUserRequest, null);
                if (!userResult.Success || userResult.Data is not Dictionary<string, object>)
                {
                    return ErrorCodes.Get().CoursesApp().USER_NOT_FOUND.GetAPIResult(userResult.Message);
                }

                TalteRexComponentActionRequest checkRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_INSTRUCTORS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem { Name = "UserId", Condition = AttributeCondition.Equal, Value = requestData.UserId }
                        }
                    }
                };
                var checkResult = await _componentContext.Actions.RunAction(checkRequest, null);
                if (checkResult.Success)
                {
                    if (checkResult.Data is IEnumerable<object> existing && existing.Any())
                    {
                        return ErrorCodes.Get().CoursesApp().INSTRUCTOR_ALREADY_EXISTS.GetAPIResult(checkResult.Message);
                    }
                }

                var jsonOptions = new System.Text.Json.JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
                string socialLinksJson = JsonSerializer.Serialize(requestData.SocialLinks ?? new Dictionary<string, string>(), jsonOptions);

                var data = new Dictionary<string, object>
                {
                    { "UserId", requestData.UserId },
                    { "Bio", requestData?.Bio ?? "" },
                    { "Credentials", requestData?.Credentials ?? "" },
                    { "ExpertiseArea", requestData?.ExpertiseArea ?? "" },
                    { "IsActive", requestData?.IsActive ?? true },
                    { "SocialLinks", socialLinksJson }
                };
                if ((requestData?.SignatureId ?? Guid.Empty) is var _sigId && _sigId != Guid.Empty)
                {
                    data["SignatureId"] = _sigId;
                }
                if ((requestData?.ProfilePictureId ?? Guid.Empty) is var _picId && _picId != Guid.Empty)
                {
                    data["ProfilePictureId"] = _picId;
                }

                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_APP_COURSES_INSTRUCTORS",
                        Data = data,
                        UserId = userId
                    }
                };

                var result = await _componentContext.Actions.RunAction(request, null);
                return result.Success
                    ? SuccessCodes.Get().CoursesApp().INSTRUCTOR_CREATED.GetAPIResult(result.Data)
                    : result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create instructor: " + ex.Message);
            }
        }

        public async Task<APIResult> UpdateInstructor(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<UpdateInstructorModel>(obj);
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
                }

                var data = new Dictionary<string, object>();
                if (!string.IsNullOrWhiteSpace(requestData.Bio))
                    data["Bio"] = requestData.Bio;
                if (!string.IsNullOrWhiteSpace(requestData.Credentials))
                    data["Credentials"] = requestData.Credentials;
                if (requestData.ExpertiseArea != null)
                    data["ExpertiseArea"] = requestData.ExpertiseArea;
                if (requestData.IsActive != null)
                    data["IsActive"] = requestData.IsActive;
                if (requestData?.SocialLinks is var _slist && _slist != null)
                {
                    var jOpts = new System.Text.Json.JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
                    string socialLinksJson = JsonSerializer.Serialize(_slist ?? new Dictionary<string, string>(), jOpts);
                    data["SocialLinks"] = socialLinksJson;
                }
                if ((requestData?.SignatureId ?? Guid.Empty) is var _upSigId && _upSigId != Guid.Empty)
                {
                    data["SignatureId"] = _upSigId;
                }
                if ((requestData?.ProfilePictureId ?? Guid.Empty) is var _upPicId && _upPicId != Guid.Empty)
                {
                    data["ProfilePictureId"] = _upPicId;
                }

                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_APP_COURSES_INSTRUCTORS",
                        Id = requestData?.Id ?? Guid.Empty,
                        Data = data
                    }
                };

                var result = await _componentContext.Actions.RunAction(request, null);
                return result.Success
                    ? SuccessCodes.Get().CoursesApp().INSTRUCTOR_UPDATED.GetAPIResult(result.Data)
                    : result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update instructor: " + ex.Message);
            }
        }

        public async Task<APIResult> DeleteInstructors(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<DeleteInstructorsModel>(obj);

                List<Guid> ids = requestData?.Ids ?? new List<Guid>();
                if (!ids.Any())
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Ids");
                }

                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_INSTRUCTORS",
                        Ids = ids
                    }
                };

                var result = await _componentContext.Actions.RunAction(request, null);
                return result.Success
                    ? SuccessCodes.Get().CoursesApp().INSTRUCTORS_DELETED.GetAPIResult(null)
                    : result;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete instructors: " + ex.Message);
            }
        }

        public async Task<APIResult> GetCourseInstructors(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetCourseInstructorsModel>(obj);
                if (requestData == null || ((requestData.Course ?? Guid.Empty) == Guid.Empty && (requestData.Instructor ?? Guid.Empty) == Guid.Empty))
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Course or Instructor");
                }

                List<DatabaseQuerySearchItem> parameters = new List<DatabaseQuerySearchItem>();
                if (requestData.Course.HasValue && requestData.Course != Guid.Empty)
                    parameters.Add(new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.Equal, Value = requestData.Course });
                if (requestData.Instructor.HasValue && requestData.Instructor != Guid.Empty)
                    parameters.Add(new DatabaseQuerySearchItem { Name = "Instructor", Condition = AttributeCondition.Equal, Value = requestData.Instructor });

                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS",
                        Parameters = parameters
                    }
                };
                return await _componentContext.Actions.RunAction(request, null);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch course instructors: " + ex.Message);
            }
        }
#endif
    }
}
