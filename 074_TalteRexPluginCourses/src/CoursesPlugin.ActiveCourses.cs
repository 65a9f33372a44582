using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using System.Net.Http;
using TalteRex.Plugin.Courses.Models;
using System.Net.Http.Headers;
using Newtonsoft.Json;


namespace TalteRex.Plugin.Courses
{
    #region Main Class
    public partial class CoursesPlugin : TalteRexPluginBase
    {

        #region Get

        public async Task<APIResult> GetActiveCourses()
        {
            try
            {
                Guid CurrentUser = await GetCurrentUserId();
                if (CurrentUser == Guid.Empty)
                    return ErrorCodes.Get().CoursesPlugin().USER_NOT_FOUND.GetAPIResult();
                List<DatabaseQuerySearchItem> Parameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "User",
                        Condition = AttributeCondition.Equal,
                        Value = CurrentUser
                    },
                    new DatabaseQuerySearchItem
                    {
                        Name = "IsCompleted",
                        Condition = AttributeCondition.Equal,
                        Value = false
                    }
                };

                TalteRexComponentActionRequest ActionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_USER_LESSON_PROGRESS",
                        Parameters = Parameters
                    }
                };

                APIResult? Response = await _componentContext.Actions.RunAction(ActionRequest);
                APIResult ProgressResponse = Response;
                List<Dictionary<string, object>> ActiveCourses = ProgressResponse.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
                if ((ActiveCourses?.Count ?? 0) == 0)
                    return ErrorCodes.Get().CoursesPlugin().NO_DATA_FOUND.GetAPIResult();
                List<string> ActiveCourseIds = ActiveCourses.Select(x => x["Course"]?.ToString()).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList() ?? new List<string>();
                List<string> ActiveSectionIds = ActiveCourses.Select(x => x["Section"]?.ToString()).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList() ?? new List<string>();
                List<string> ActiveLessonIds = ActiveCourses.Select(x => x["Lesson"]?.ToString()).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList() ?? new List<string>();
                if (ActiveCourseIds?.Count == 0 && ActiveSectionIds?.Count == 0 && ActiveLessonIds?.Count == 0)
                    return ErrorCodes.Get().CoursesPlugin().NO_DATA_FOUND.GetAPIResult();
                List<Dictionary<string, object>> courses = await GetRecordsByIds("OBROVIK_PLUGIN_COURSES_COURSES", ActiveCourseIds);
                List<Dictionary<string, object>> sections = await GetRecordsByIds("OBROVIK_PLUGIN_COURSES_SECTIONS", ActiveSectionIds);
                List<Dictionary<string, object>> lessons = await GetRecordsByIds("OBROVIK_PLUGIN_COURSES_LESSONS", ActiveLessonIds);
                Dictionary<string, Dictionary<string, object>> courseDict = courses?.ToDictionary(x => (x["Id"]?.ToString() ?? ""), x => x) ?? new Dictionary<string, Dictionary<string, object>>();
                Dictionary<string, Dictionary<string, object>> sectionDict = sections?.ToDictionary(x => x["Id"]?.ToString() ?? "", x => x) ?? new Dictionary<string, Dictionary<string, object>>();
                Dictionary<string, Dictionary<string, object>> lessonDict = lessons?.ToDictionary(x => x["Id"]?.ToString() ?? "", x => x) ?? new Dictionary<string, Dictionary<string, object>>();
                // Each progress row with the course, section and lesson records it points at.
                Dictionary<string, object> MapCourseFields(Dictionary<string, object> progress) => new(progress)
                {
                    ["Course"] = courseDict.GetValueOrDefault(progress.GetValueOrDefault("Course")?.ToString() ?? "") ?? progress.GetValueOrDefault("Course"),
                    ["Section"] = sectionDict.GetValueOrDefault(progress.GetValueOrDefault("Section")?.ToString() ?? "") ?? progress.GetValueOrDefault("Section"),
                    ["Lesson"] = lessonDict.GetValueOrDefault(progress.GetValueOrDefault("Lesson")?.ToString() ?? "") ?? progress.GetValueOrDefault("Lesson"),
                };
                IEnumerable<Dictionary<string, object>> MappedCourses = ActiveCourses?.Select(MapCourseFields) ?? new List<Dictionary<string, object>>();
                return SuccessCodes.Get().CoursesPlugin().DATA_LOADED.GetAPIResult(MappedCourses);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch active courses: " + ex.Message);
            }
        }

        public async Task<APIResult> GetCourse(object obj)
        {
            try
            {
                GetCourseByIdModel? model = ActionHelper.DeserializeSingleValue<GetCourseByIdModel>(obj);
                if (model == null || model.Id == Guid.Empty)
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");

                TalteRexComponentActionRequest ActionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                        SelectSettings = new SelectSettings
                        {
                            Page = 1,
                            PageSize = 1
                        },
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Id",
                                Condition = AttributeCondition.Equal,
                                Value = model.Id
                            }
                        }
                    }
                };

                APIResult? Response = await _componentContext.Actions.RunAction(ActionRequest);
                APIResult CourseResponse = Response;
                if (!CourseResponse.Success || !(CourseResponse.Data is IEnumerable<object> courseList))
                    return CourseResponse;
                List<object> courses = courseList.ToList();
                if (!courses.Any())
                    return ErrorCodes.Get().CoursesPlugin().COURSE_NOT_FOUND.GetAPIResult();
                var COurseList = await ProcessCourses(courses, true, true, true);
                var mappedItems = await MapToPublishedCourses(COurseList, "complete");
                return SuccessCodes.Get().CoursesPlugin().COURSES_LOADED.GetAPIResult(mappedItems.FirstOrDefault());
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch course: " + ex.Message);
            }
        }

        #endregion

        #region Create/Update/Delete

        #region LESSON

#if false // repeat: CoursesPlugin.Updates.cs builds UpdateLesson (the fields UpdateLessonModel carries)
        public async Task<APIResult> UpdateLesson(object obj)
        {
            try
            {
                Guid currentUser = await GetCurrentUserId();
                if (currentUser == Guid.Empty)
                    return ErrorCodes.Get().CoursesPlugin().USER_NOT_FOUND.GetAPIResult();

                // Deserialize input
                UpdateLessonModel? model = ActionHelper.DeserializeSingleValue<UpdateLessonModel>(obj);
                if (model == null)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Model");
                }

                Dictionary<string, object> LessonSchema = new Dictionary<string, object>();

                if (string.IsNullOrEmpty(model.Name))
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Lesson Name");
                }

                LessonSchema.Add("Name", model.Name);

                if (!string.IsNullOrEmpty(model.VideoDuration))
                {
                    if (int.TryParse(model.VideoDuration, out int videoDuration) == false)
                        return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Video Duration should be in integral values only");
                }

                LessonSchema.Add("VideoDuration", model.VideoDuration ?? "0");
                
                LessonSchema.Add("Content", model.Content ?? "");

                if(model.Status is not null)
                {
                    switch (model.Status.ToLower())
                    {
                        case "public":
                            LessonSchema.Add("Status", false);
                            break;
                        case "private":
                            LessonSchema.Add("Status", true);
                            break;
                        default:
                            return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Lesson Status");
                    }
                }

                // Prepare update data
                var updateData = new UpdateRecordModel
                {
                    AllowLog = false,
                    Collection = "OBROVIK_PLUGIN_COURSES_LESSONS",
                    Data = LessonSchema,
                    Id = model.LessonId
                };

                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecord,
                    Data = updateData
                };

                APIResult dbResult = await _componentContext.Actions.RunAction(request);

                
                // Return success or error
                return dbResult.Success
                    ? SuccessCodes.Get().CoursesPlugin().LESSON_UPDATED.GetAPIResult(model.LessonId)
                    : ErrorCodes.Get().CoursesPlugin().LESSON_NOT_UPDATED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().CoursesPlugin().LESSON_NOT_UPDATED.GetAPIResult(ex.Message);
            }
        }
#endif

        #endregion

        #endregion

    }
    #endregion
}
