/*
 * Manages course section records and looks up lessons by sending database provider actions through
 * _componentContext.Actions. Each public method turns its loosely typed payload into a request
 * model with ActionHelper.DeserializeSingleValue and checks the required identifiers. It then
 * returns either an error APIResult or the database action's result, which is sometimes rewrapped
 * in a success code. Sections live in OBROVIK_PLUGIN_COURSES_SECTIONS and point to a course
 * through their Course field, and lessons point to a section through Section, so
 * GetLessonsByCourseId walks from course to sections to lessons. Any exception is caught and
 * returned as a generic error that carries its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using System.Security.Claims;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalteRex.Plugin.Courses.Models;
using TalteRex.Plugin.Courses.Enums;

namespace TalteRex.Plugin.Courses
{
    public partial class CoursesPlugin : TalteRexPluginBase
    {
        // Sections management methods
        public async Task<APIResult> GetSectionsByCourseId(object obj) 
        {
            try
            {
                // A null model and an empty Guid are both rejected before any database call is
                // made.
                var requestData = ActionHelper.DeserializeSingleValue<GetSectionsByCourseIdModel>(obj);

                if (requestData == null || requestData.Course == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Course");
                }

                // Get sections for the specific course
                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_SECTIONS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                // Matches sections whose Course field equals the requested id. The
                                // course itself is not checked here, so an unknown course id goes
                                // straight into the query.
                                Name = "Course",
                                Condition = AttributeCondition.Equal,
                                Value = requestData.Course
                            }
                        }
                    }
                };

                // The database action's APIResult is returned unchanged, so callers see the
                // provider's own success flag and data shape.
                return await _componentContext.Actions.RunAction(actionRequest);
            }
            catch (Exception e)
            {
                // Exceptions thrown anywhere in the method, including during deserialization,
                // become a GENERIC error whose text ends with the exception message.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch section: " + e.Message);
            }
        }

        public async Task<APIResult> CreateSection(object obj) 
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<CreateSectionModel>(obj);

                // Course and Title are both required. A Title made only of whitespace fails the
                // check below just like a null one.
                if (requestData == null || requestData.Course == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Course");
                }

                if (string.IsNullOrWhiteSpace(requestData.Title))
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Title");
                }

                // Get current user ID
                var userId = await GetCurrentUserId();
                // An empty id from GetCurrentUserId counts as no user, because the insert below
                // records userId as the owner of the new section.
                if (userId == Guid.Empty)
                {
                    return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("");
                }

                // Verify course exists
                var courseRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                        Id = requestData.Course
                    }
                };

                var courseResult = await _componentContext.Actions.RunAction(courseRequest);
                // A course counts as existing only when the lookup succeeds and its Data is a
                // Dictionary<string, object>. Any other shape, such as null, is reported as
                // COURSE_NOT_FOUND.
                if (!courseResult.Success || courseResult.Data is not Dictionary<string, object>)
                {
                    return ErrorCodes.Get().CoursesPlugin().COURSE_NOT_FOUND.GetAPIResult("");
                }

                // Validate and normalize ContentStatus
                string normalizedContentStatus;
                try
                {
                    // ContentStatus is mandatory when creating a section. A null value throws an
                    // ArgumentException inline, so it reaches the same catch as a value that
                    // NormalizeEnum rejects, and both return DATA_NOT_VALID with the exception
                    // text.
                    normalizedContentStatus = CourseEnums.NormalizeEnum<CourseEnums.ContentStatus>(requestData.ContentStatus ?? throw new ArgumentException("Content Status is required"));
                }
                catch (ArgumentException ex)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult(ex.Message);
                }

                // Optional fields get defaults here: Description becomes "", TotalDurationMinutes
                // and TotalLessons become 0, IsPreview becomes false and IsRequired becomes true.
                // Only the normalized ContentStatus string is stored, not the raw input.
                var sectionData = new Dictionary<string, object>
                {
                    { "Course", requestData.Course },
                    { "Title", requestData.Title },
                    { "Description", requestData?.Description ?? "" },
                    { "ContentStatus", normalizedContentStatus },
                    { "TotalDurationMinutes", requestData?.TotalDurationMinutes ?? 0 },
                    { "TotalLessons", requestData?.TotalLessons ?? 0 },
                    { "IsPreview", requestData?.IsPreview ?? false },
                    { "IsRequired", requestData?.IsRequired ?? true }
                };

                // Only add SortOrder if it's explicitly provided and >= 0
                if (requestData.SortOrder >= 0)
                {
                    // For example, a SortOrder of 3 is stored as 3, while -1 leaves the SortOrder
                    // key out of the inserted record entirely.
                    sectionData.Add("SortOrder", requestData.SortOrder);
                }

                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_SECTIONS",
                        Data = sectionData,
                        UserId = userId
                    }
                };

                var result = await _componentContext.Actions.RunAction(actionRequest);
                // On success the inserted data is rewrapped under SECTION_CREATED. A failed insert
                // is passed back exactly as the provider returned it.
                return result.Success ? SuccessCodes.Get().CoursesPlugin().SECTION_CREATED.GetAPIResult(result.Data) : result;
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create section: " + e.Message);
            }
        }

        public async Task<APIResult> UpdateSection(object obj) 
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<UpdateSectionModel>(obj);

                // Only Id is required. Every other field is optional and is written only when it
                // is present.
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
                }

                // Build update data
                var sectionData = new Dictionary<string, object>();
                
                // This is a partial update: a null or whitespace Title, Description or
                // ContentStatus leaves the stored value untouched instead of clearing it.
                if (!string.IsNullOrWhiteSpace(requestData.Title))
                {
                    sectionData["Title"] = requestData.Title;
                }
                // Moving a section to another course first checks that the target course exists,
                // using the same dictionary-shape test as CreateSection. If the check fails, the
                // lookup's own message is passed into COURSE_NOT_FOUND.
                if (requestData.Course != null && requestData.Course != Guid.Empty)
                {
                    // Verify course exists before linking
                    var courseRequest = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecordById,
                        Data = new GetRecordByIdModel
                        {
                            Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                            Id = requestData.Course!.Value
                        }
                    };

                    var courseResult = await _componentContext.Actions.RunAction(courseRequest);
                    if (!courseResult.Success || courseResult.Data is not Dictionary<string, object>)
                    {
                        return ErrorCodes.Get().CoursesPlugin().COURSE_NOT_FOUND.GetAPIResult(courseResult.Message);
                    }

                    sectionData["Course"] = requestData.Course;
                }
                if (!string.IsNullOrWhiteSpace(requestData.Description))
                {
                    sectionData["Description"] = requestData.Description;
                }
                // Nullable numeric and boolean fields are written whenever they have a value, so
                // an explicit 0 or false does overwrite the stored value.
                if (requestData.SortOrder.HasValue)
                {
                    sectionData["SortOrder"] = requestData.SortOrder;
                }
                if (!string.IsNullOrWhiteSpace(requestData.ContentStatus))
                {
                    // Validate and normalize ContentStatus
                    try
                    {
                        // An unrecognized ContentStatus aborts the whole update with
                        // DATA_NOT_VALID before anything is written.
                        sectionData["ContentStatus"] = CourseEnums.NormalizeEnum<CourseEnums.ContentStatus>(requestData.ContentStatus ?? throw new ArgumentException("Content Status is required"));
                    }
                    catch (ArgumentException ex)
                    {
                        return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult(ex.Message);
                    }
                }
                if (requestData.TotalDurationMinutes.HasValue)
                {
                    sectionData["TotalDurationMinutes"] = requestData.TotalDurationMinutes;
                }
                if (requestData.TotalLessons.HasValue)
                {
                    sectionData["TotalLessons"] = requestData.TotalLessons;
                }
                if (requestData.IsPreview.HasValue)
                {
                    sectionData["IsPreview"] = requestData.IsPreview;
                }
                if (requestData.IsRequired.HasValue)
                {
                    sectionData["IsRequired"] = requestData.IsRequired;
                }

                // If no optional field was supplied, sectionData is empty and is still sent as the
                // update payload.
                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_SECTIONS",
                        Id = requestData.Id,
                        Data = sectionData
                    }
                };

                var result = await _componentContext.Actions.RunAction(actionRequest);
                // A successful update is rewrapped under SECTION_UPDATED with the provider's
                // returned data.
                return result.Success ? SuccessCodes.Get().CoursesPlugin().SECTION_UPDATED.GetAPIResult(result.Data) : result;
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update section: " + e.Message);
            }
        }

        public async Task<APIResult> DeleteSections(object obj) 
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<DeleteSectionsModel>(obj);
                // A null model and a null Ids list both become an empty list, so both fail the Ids
                // check below.
                var ids = requestData?.Ids ?? new List<Guid>();

                if (!ids.Any())
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Ids");
                }

                // All the given ids are removed in a single DeleteRecordsByIds call. Lessons that
                // point at these sections are not looked up or touched here.
                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_SECTIONS",
                        Ids = ids
                    }
                };

                var result = await _componentContext.Actions.RunAction(actionRequest);
                // A successful delete returns SECTIONS_DELETED with no data attached.
                return result.Success ? SuccessCodes.Get().CoursesPlugin().SECTIONS_DELETED.GetAPIResult() : result;
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete sections: " + e.Message);
            }
        }

        // Lessons management methods
        public async Task<APIResult> GetLessonsByCourseId(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetLessonsByCourseIdModel>(obj);

                // Course is required here just as in GetSectionsByCourseId.
                if (requestData == null || requestData.Course == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Course");
                }

                // First, get all sections for this course
                var sectionsRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_SECTIONS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Course",
                                Condition = AttributeCondition.Equal,
                                Value = requestData.Course
                            }
                        }
                    }
                };

                var sectionsResult = await _componentContext.Actions.RunAction(sectionsRequest);
                // A failed section query, or one with null data, is returned to the caller as is.
                if (!sectionsResult.Success || sectionsResult.Data == null)
                {
                    return sectionsResult;
                }

                // The section data is cast to IEnumerable<dynamic>. A payload of any other type
                // throws, and the catch reports it as a failure to fetch lessons.
                var sections = ((IEnumerable<dynamic>)sectionsResult.Data).ToList();
                if (sections == null || !sections.Any())
                {
                    // A course with no sections returns success with an empty list rather than an
                    // error.
                    return new APIResult { Success = true, Data = new List<dynamic>() };
                }

                // Extract section IDs
                var sectionIds = sections.Select(s => Guid.Parse(s["Id"].ToString())).ToList();

                // Then, get all lessons for these sections
                var allLessons = new List<dynamic>();
                // Runs one GetRecords query per section, awaited one after another. For example, a
                // course with 3 sections costs 4 database calls in total, including the section
                // query.
                foreach (var sectionId in sectionIds)
                {
                    var lessonRequest = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecords,
                        Data = new GetRecordsModel
                        {
                            Collection = "OBROVIK_PLUGIN_COURSES_LESSONS",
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

                    var lessonResult = await _componentContext.Actions.RunAction(lessonRequest);
                    // If the lesson query for one section fails, that section is skipped without
                    // an error, so the result can hold lessons from only some sections.
                    if (lessonResult.Success && lessonResult.Data != null)
                    {
                        var lessons = ((IEnumerable<dynamic>)lessonResult.Data).ToList();
                        // Lessons are appended in the order the section query returned the
                        // sections.
                        allLessons.AddRange(lessons);
                    }
                }


                // The combined list is wrapped directly in a successful APIResult rather than
                // going through a success code.
                return new APIResult { Success = true, Data = allLessons };
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch lessons: " + e.Message);
            }
        }

        public async Task<APIResult> GetLessons(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetLessonsModel>(obj);

                // Missing paging values fall back to -1, and missing GroupBy and OrderBy fall back
                // to empty strings. A null model is allowed and gets these defaults.
                var selectSettings = new SelectSettings()
                {
                    Page = requestData?.Page ?? -1,
                    PageSize = requestData?.PageSize ?? -1,
                    GroupBy = requestData?.GroupBy ?? "",
                    OrderBy = requestData?.OrderBy ?? "",
                    OrderDescendingBy = requestData?.OrderDescendingBy
                };

                var filterText = requestData?.FilterText ?? "";

                // Filtering, paging and sorting are all handled by GetFilteredRecords on the
                // lessons collection. The Parameters passed on may be null.
                return await GetFilteredRecords("OBROVIK_PLUGIN_COURSES_LESSONS", selectSettings, filterText, requestData?.Parameters);
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch lessons: " + e.Message);
            }
        }

        public async Task<APIResult> GetLessonById(object obj) 
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetLessonByIdModel>(obj);

                // Id is required, and an empty Guid is rejected before the lookup.
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
                }

                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecordById,
                    Data = new GetRecordByIdModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_LESSONS",
                        Id = requestData.Id
                    }
                };

                // The provider's result is returned unchanged, including its not-found outcome.
                return await _componentContext.Actions.RunAction(actionRequest);
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch lesson: " + e.Message);
            }
        }
    }
}
