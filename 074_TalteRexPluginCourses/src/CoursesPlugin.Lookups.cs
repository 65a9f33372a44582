/*
 * Handles create, update, delete and read requests for the lookup collections behind courses
 * (course types, categories and tags), plus bulk deletion of courses. Each public method
 * deserializes its untyped argument into a request model and checks the fields it needs. It then
 * builds a TalteRexComponentActionRequest for one database action on a fixed collection, runs it
 * through _componentContext.Actions and maps the outcome to a CoursesPlugin success or error code.
 * Inserts first resolve the current user through GetCurrentUserId and stop with USER_NOT_FOUND
 * when it yields Guid.Empty. List reads hand paging, grouping, ordering and filtering to
 * GetFilteredRecords, and any exception is caught and returned as a GENERIC error carrying its
 * message.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Plugin.Courses.Models;
using System.Text.RegularExpressions;

namespace TalteRex.Plugin.Courses;

public partial class CoursesPlugin : TalteRexPluginBase
{
    #region Course Types
    /// <summary>
    /// Inserts a course type record. Checks run in a fixed order: a missing model or blank Name
    /// returns DATA_NOT_VALID naming Name, then an unresolved user returns USER_NOT_FOUND, so
    /// nothing is written unless both pass.
    /// </summary>
    public async Task<APIResult> CreateCourseType(object obj)
    {
        try
        {
            CreateCourseTypeModel? requestData = obj.DeserializeSingleValue<CreateCourseTypeModel>();
            if (requestData == null || string.IsNullOrWhiteSpace(requestData.Name))
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Name");
            }

            Guid userId = await GetCurrentUserId();
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("");
            }

            // Description falls back to an empty string, so every inserted type carries both keys;
            // a blank Name never reaches here. The user id goes on the insert model, not into this
            // dictionary.
            Dictionary<string, object?> data = new() {
                { "Name", requestData.Name },
                { "Description", requestData?.Description ?? "" }
            };

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_TYPES",
                    Data = data,
                    UserId = userId
                }
            };

            // On success the record data from the insert action is wrapped in COURSE_TYPE_CREATED;
            // on failure only the action's message is passed into COURSE_TYPE_CREATION_FAILED.
            APIResult result = await _componentContext.Actions.RunAction(actionRequest, null);
            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().COURSE_TYPE_CREATED.GetAPIResult(result.Data)
                : ErrorCodes.Get().CoursesPlugin().COURSE_TYPE_CREATION_FAILED.GetAPIResult(result.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create course type: " + e.Message);
        }
    }

    /// <summary>
    /// Partially updates a course type by Id. Only a missing model or an empty Guid is rejected;
    /// the Name and Description checks below decide which columns are sent.
    /// </summary>
    public async Task<APIResult> UpdateCourseType(object obj)
    {
        try
        {
            UpdateCourseTypeModel? requestData = obj.DeserializeSingleValue<UpdateCourseTypeModel>();
            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
            }

            // A field goes into the update only when it is non-blank, so a blank or whitespace
            // value leaves the stored column as it is and cannot clear it. With both fields blank
            // the dictionary is empty and is still sent to UpdateRecordById.
            Dictionary<string, object?> data = new();
            if (!string.IsNullOrWhiteSpace(requestData.Name))
            {
                data["Name"] = requestData.Name;
            }
            if (!string.IsNullOrWhiteSpace(requestData.Description))
            {
                data["Description"] = requestData.Description;
            }

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_TYPES",
                    Id = requestData.Id,
                    Data = data
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest, null);
            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().COURSE_TYPE_UPDATED.GetAPIResult(result.Data)
                : ErrorCodes.Get().CoursesPlugin().COURSE_TYPE_UPDATE_FAILED.GetAPIResult(result.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update course type: " + e.Message);
        }
    }

    /// <summary>
    /// Deletes course types by a list of ids. A missing model or null Ids becomes an empty list,
    /// which is passed on to DeleteRecordsByIds; success returns COURSE_TYPES_DELETED without data.
    /// </summary>
    public async Task<APIResult> DeleteCourseTypes(object obj)
    {
        try
        {
            DeleteCourseTypesModel? requestData = obj.DeserializeSingleValue<DeleteCourseTypesModel>();
            List<Guid> ids = requestData?.Ids ?? [];

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_TYPES",
                    Ids = ids
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest, null);
            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().COURSE_TYPES_DELETED.GetAPIResult()
                : ErrorCodes.Get().CoursesPlugin().COURSE_TYPE_DELETION_FAILED.GetAPIResult(result.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete course types: " + e.Message);
        }
    }
    #endregion

    #region Course Categories
    /// <summary>
    /// Lists course categories through GetFilteredRecords. Absent Page and PageSize become -1 and
    /// absent GroupBy and OrderBy become empty strings, while OrderDescendingBy is passed through
    /// even when null; a null request model gives all these defaults and an empty filter text.
    /// </summary>
    public async Task<APIResult> GetCourseCategories(object obj)
    {
        try
        {
            GetCourseCategoriesModel? requestData = obj.DeserializeSingleValue<GetCourseCategoriesModel>();

            SelectSettings selectSettings = new()
            {
                Page = requestData?.Page ?? -1,
                PageSize = requestData?.PageSize ?? -1,
                GroupBy = requestData?.GroupBy ?? "",
                OrderBy = requestData?.OrderBy ?? "",
                OrderDescendingBy = requestData?.OrderDescendingBy
            };

            string filterText = requestData?.FilterText ?? "";
            // The raw Parameters list, possibly null, goes with the collection name, settings and
            // filter text to GetFilteredRecords, whose result is returned unchanged.
            return await GetFilteredRecords("OBROVIK_PLUGIN_COURSES_CATEGORIES", selectSettings, filterText, requestData?.Parameters);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch course categories: " + e.Message);
        }
    }

    /// <summary>
    /// Fetches one category by Id. Unlike the write methods, this returns the database action's
    /// APIResult as is, so callers see its own success flag, data and message rather than a
    /// CoursesPlugin code.
    /// </summary>
    public async Task<APIResult> GetCourseCategoryById(object obj)
    {
        try
        {
            GetCourseCategoryByIdModel? requestData = obj.DeserializeSingleValue<GetCourseCategoryByIdModel>();
            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
            }

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_CATEGORIES",
                    Id = requestData.Id
                }
            };

            return await _componentContext.Actions.RunAction(actionRequest, null);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch category: " + e.Message);
        }
    }

    /// <summary>
    /// Partially updates a category. Text fields are included only when non-blank and nullable
    /// fields only when they have a value, so one request can change any subset of columns.
    /// </summary>
    public async Task<APIResult> UpdateCourseCategory(object obj)
    {
        try
        {
            UpdateCourseCategoryModel? requestData = obj.DeserializeSingleValue<UpdateCourseCategoryModel>();
            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
            }

            Dictionary<string, object?> categoryData = new();
            if (!string.IsNullOrWhiteSpace(requestData.Name))
            {
                categoryData["Name"] = requestData.Name;
            }
            if (!string.IsNullOrWhiteSpace(requestData.Description))
            {
                categoryData["Description"] = requestData.Description;
            }
            if (!string.IsNullOrWhiteSpace(requestData.Icon))
            {
                categoryData["Icon"] = requestData.Icon;
            }
            if (!string.IsNullOrWhiteSpace(requestData.Slug))
            {
                // The slug is lower-cased and trimmed, each run of characters outside a-z and 0-9
                // is replaced by one hyphen, and hyphens are trimmed from both ends: "  Intro to
                // C#  " becomes "intro to c#", then "intro-to-c-", then "intro-to-c".
                categoryData["Slug"] = Regex.Replace(requestData.Slug.ToLower().Trim(), "[^a-z0-9]+", "-").Trim('-');
                // A slug made only of other characters, such as "###", collapses to "-" and then
                // to an empty string, and the whole update is refused before any database call.
                if (categoryData["Slug"] is "") return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Slug");
            }
            // Nullable fields use HasValue rather than a blank check, so false for IsActive or 0
            // for SortOrder are written, while null leaves the column untouched.
            if (requestData.ParentId.HasValue)
            {
                categoryData["ParentId"] = requestData.ParentId;
            }
            if (requestData.SortOrder.HasValue)
            {
                categoryData["SortOrder"] = requestData.SortOrder;
            }
            if (requestData.IsActive.HasValue)
            {
                categoryData["IsActive"] = requestData.IsActive;
            }

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_CATEGORIES",
                    Id = requestData.Id,
                    Data = categoryData
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest, null);
            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().COURSE_CATEGORY_UPDATED.GetAPIResult(result.Data)
                : ErrorCodes.Get().CoursesPlugin().COURSE_CATEGORY_UPDATE_FAILED.GetAPIResult(result.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to update category: " + e.Message);
        }
    }
    #endregion

    /// <summary>
    /// Deletes courses by id. Unlike the type and category deletes, an empty or missing Ids list is
    /// refused with DATA_NOT_VALID naming Ids before DeleteRecordsByIds runs.
    /// </summary>
    public async Task<APIResult> DeleteCourses(object obj)
    {
        try
        {
            DeleteCoursesModel? requestData = obj.DeserializeSingleValue<DeleteCoursesModel>();
            List<Guid> ids = requestData?.Ids ?? [];
            if (!ids.Any())
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Ids");
            }

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                    Ids = ids
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest, null);
            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().COURSES_DELETED.GetAPIResult()
                : ErrorCodes.Get().CoursesPlugin().COURSE_DELETION_FAILED.GetAPIResult(result.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete courses: " + e.Message);
        }
    }

    /// <summary>
    /// Deletes categories by id. A missing model or null Ids becomes an empty list that is passed
    /// on to DeleteRecordsByIds, and success returns COURSE_CATEGORIES_DELETED without data.
    /// </summary>
    public async Task<APIResult> DeleteCourseCategories(object obj)
    {
        try
        {
            DeleteCourseCategoriesModel? requestData = obj.DeserializeSingleValue<DeleteCourseCategoriesModel>();
            List<Guid> ids = requestData?.Ids ?? [];

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_CATEGORIES",
                    Ids = ids
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest, null);
            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().COURSE_CATEGORIES_DELETED.GetAPIResult()
                : ErrorCodes.Get().CoursesPlugin().COURSE_CATEGORY_DELETION_FAILED.GetAPIResult(result.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to delete categories: " + e.Message);
        }
    }

    #region Course Tags
    /// <summary>
    /// Lists course tags with the same defaults as GetCourseCategories: -1 for absent Page and
    /// PageSize and empty strings for GroupBy and OrderBy. It then calls GetFilteredRecords on the
    /// tags collection with the filter text and raw Parameters.
    /// </summary>
    public async Task<APIResult> GetCourseTags(object obj)
    {
        try
        {
            GetCourseTagsModel? requestData = obj.DeserializeSingleValue<GetCourseTagsModel>();

            SelectSettings selectSettings = new()
            {
                Page = requestData?.Page ?? -1,
                PageSize = requestData?.PageSize ?? -1,
                GroupBy = requestData?.GroupBy ?? "",
                OrderBy = requestData?.OrderBy ?? "",
                OrderDescendingBy = requestData?.OrderDescendingBy
            };

            string filterText = requestData?.FilterText ?? "";
            return await GetFilteredRecords("OBROVIK_PLUGIN_COURSES_TAGS", selectSettings, filterText, requestData?.Parameters);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch course tags: " + e.Message);
        }
    }

    /// <summary>
    /// Fetches one tag by Id. A missing model or empty Guid is rejected with DATA_NOT_VALID;
    /// otherwise the GetRecordById result is returned unchanged.
    /// </summary>
    public async Task<APIResult> GetCourseTagById(object obj)
    {
        try
        {
            GetCourseTagByIdModel? requestData = obj.DeserializeSingleValue<GetCourseTagByIdModel>();
            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Id");
            }

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_TAGS",
                    Id = requestData.Id
                }
            };

            return await _componentContext.Actions.RunAction(actionRequest, null);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch tag: " + e.Message);
        }
    }

    /// <summary>
    /// Inserts a tag with a normalized slug. Checks run as Name, raw Slug, current user, then
    /// normalized Slug, so a slug that normalizes to nothing is only caught after the user lookup
    /// has already run.
    /// </summary>
    public async Task<APIResult> CreateCourseTag(object obj)
    {
        try
        {
            CreateCourseTagModel? requestData = obj.DeserializeSingleValue<CreateCourseTagModel>();
            if (requestData == null || string.IsNullOrWhiteSpace(requestData.Name))
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Name");
            }
            if (string.IsNullOrWhiteSpace(requestData.Slug))
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Slug");
            }

            Guid userId = await GetCurrentUserId();
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("");
            }

            // Same normalization as UpdateCourseCategory: "Web Dev!" becomes "web dev!", then
            // "web-dev-", then "web-dev". A value such as "---" ends up empty and is refused.
            string slug = Regex.Replace(requestData.Slug.ToLower().Trim(), "[^a-z0-9]+", "-").Trim('-');
            if (string.IsNullOrEmpty(slug))
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Slug");
            }

            // Only Name and the normalized Slug are stored; the user id travels on the insert
            // model.
            Dictionary<string, object?> tagData = new()
            {
                { "Name", requestData.Name },
                { "Slug", slug }
            };

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_TAGS",
                    Data = tagData,
                    UserId = userId
                }
            };

            // On success the insert action's data is wrapped in COURSE_TAG_CREATED; otherwise its
            // message goes into COURSE_TAG_CREATION_FAILED.
            APIResult result = await _componentContext.Actions.RunAction(actionRequest, null);
            return result.Success
                ? SuccessCodes.Get().CoursesPlugin().COURSE_TAG_CREATED.GetAPIResult(result.Data)
                : ErrorCodes.Get().CoursesPlugin().COURSE_TAG_CREATION_FAILED.GetAPIResult(result.Message);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to create tag: " + e.Message);
        }
    }
    #endregion
}
