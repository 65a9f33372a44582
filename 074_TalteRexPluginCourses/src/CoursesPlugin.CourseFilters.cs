/*
 * Answers course-listing requests by building GetRecords actions against the courses, categories
 * and tags collections and running them through the component action runner. The public methods
 * deserialize their request model and restrict courses to CourseStatus "published". They then pass
 * the raw records through ProcessCourses to add lookup names, and through MapToPublishedCourses to
 * shape the response by ResponseType, which defaults to "complete". Category and tag queries take
 * two round trips: slugs are first resolved to record Ids, then published courses are fetched and
 * narrowed in memory to those whose Categories or Tags field shares one of those Ids. Exceptions
 * become a GENERIC error result instead of propagating.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Courses.Models;
using System.Text.Json;

namespace TalteRex.Plugin.Courses;

public partial class CoursesPlugin : TalteRexPluginBase
{
    /// <summary>
    /// Picks one of three strategies in strict order. Explicit parameters win and are sent to the
    /// database with the paging settings. Otherwise a non-blank filterText triggers a full unpaged
    /// fetch followed by in-memory matching. Otherwise the collection is fetched with
    /// selectSettings only. A filterText is therefore ignored whenever parameters has at least one
    /// item.
    /// </summary>
    private async Task<APIResult> GetFilteredRecords(string collection, SelectSettings selectSettings, string filterText, List<DatabaseQuerySearchItem>? parameters = null)
    {
        try
        {
            if (parameters != null && parameters.Any())
            {
                TalteRexComponentActionRequest request = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = collection,
                        Parameters = parameters,
                        SelectSettings = selectSettings
                    }
                };
                return await _componentContext.Actions.RunAction(request);
            }

            // The fetch below carries no SelectSettings, so every record in the collection is
            // loaded. Paging and ordering are applied only afterwards, to the matched subset, by
            // the ApplySettings action.
            if (!string.IsNullOrWhiteSpace(filterText))
            {
                TalteRexComponentActionRequest getRecordsRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = collection
                    }
                };
                
                APIResult recordsResult = await _componentContext.Actions.RunAction(getRecordsRequest);
                // If Data is null or is not exactly a list of string-keyed dictionaries, records
                // stays null and the method ends with NO_DATA_FOUND rather than throwing.
                List<Dictionary<string, object>>? records = recordsResult.Data as List<Dictionary<string, object>>;
                List<Dictionary<string, object>> filteredRecords = new();
                
                if (records?.Count > 0)
                {
                    // A record matches when the string form of any non-null value contains
                    // filterText, ignoring case. For example, filterText "java" keeps a record
                    // whose Title is "JavaScript Basics" and also one whose Language is
                    // "Javanese". Every field is searched, including Ids and dates in their
                    // ToString form.
                    filteredRecords = records.Where(item => item.Values.Any(value => value != null && value.ToString()!.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                }
                
                // An empty match yields an error result, not an empty success, so callers see
                // NO_DATA_FOUND when nothing matched.
                if (filteredRecords.Count > 0)
                {
                    // The matches are wrapped in a success result first because ApplySettings
                    // takes a complete APIResult together with the paging and ordering to apply to
                    // it.
                    APIResult result = SuccessCodes.Get().CoursesPlugin().DATA_LOADED.GetAPIResult(filteredRecords);
                    
                    TalteRexComponentActionRequest applySettingsRequest = new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().ApplySettings,
                        Data = new ApplySettingsModel()
                        {
                            SelectSettings = selectSettings,
                            Result = result
                        }
                    };

                    return await _componentContext.Actions.RunAction(applySettingsRequest);
                }
                else
                {
                    return ErrorCodes.Get().CoursesPlugin().NO_DATA_FOUND.GetAPIResult();
                }
            }
            
            TalteRexComponentActionRequest defaultRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    SelectSettings = selectSettings
                }
            };
            
            return await _componentContext.Actions.RunAction(defaultRequest);
        }
        catch (Exception e)
        {
            // Only the exception message is returned; the stack trace is not included in the
            // result.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Returns the newest published courses on page 1, sorted by CreatedOn descending, at most
    /// Count of them. Count is 5 when the request or its Count is missing. Unlike the other
    /// listings, this one passes no Meta with the final data.
    /// </summary>
    public async Task<APIResult> GetLatestCourses(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetLatestCoursesModel>(obj);
            int count = requestData?.Count ?? 5;
            var request = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                    SelectSettings = new SelectSettings
                    {
                        Page = 1,
                        PageSize = count,
                        OrderDescendingBy = "CreatedOn"
                    },
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "CourseStatus",
                            Condition = AttributeCondition.Equal,
                            Value = "published"
                        }
                    }
                }
            };

            var result = await _componentContext.Actions.RunAction(request);
            // A failed query, or Data that is not an enumerable of objects, is returned unchanged
            // so the caller sees the provider's own result.
            if (!result.Success || result.Data is not IEnumerable<object> records)
                return result;

            // Skills are resolved too, because includeSkills keeps its default of true.
            var processed = await ProcessCourses(records, includeCategories: true, includeTags: true);
            
            List<object> finalData = await MapToPublishedCourses(processed, requestData?.ResponseType ?? "complete");

            return SuccessCodes.Get().CoursesPlugin().COURSES_LOADED.GetAPIResult(finalData);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch published courses: " + e.Message);
        }
    }

    /// <summary>
    /// Lists published courses whose Country equals the requested value. Paging, ordering and
    /// ResponseType come from the same request model.
    /// </summary>
    public async Task<APIResult> GetCoursesByCountry(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetCoursesByCountry>(obj);

            // -1 is passed when the request omits Page or PageSize; OrderBy and OrderDescendingBy
            // stay null if absent.
            var selectSettings = new SelectSettings
            {
                PageSize = requestData?.PageSize ?? -1,
                Page = requestData?.Page ?? -1,
                OrderBy = requestData?.OrderBy,
                OrderDescendingBy = requestData?.OrderDescendingBy
            };

            var request = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                    SelectSettings = selectSettings,
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            // Both conditions are sent in one query, so no in-memory narrowing
                            // follows. A missing Country is sent as an empty string rather than
                            // dropping the condition.
                            Name = "CourseStatus",
                            Condition = AttributeCondition.Equal,
                            Value = "published"
                        },
                        new DatabaseQuerySearchItem
                        {
                            Name = "Country",
                            Condition = AttributeCondition.Equal,
                            Value = requestData?.Country ?? string.Empty
                        }
                    }
                }
            };

            var result = await _componentContext.Actions.RunAction(request);
            if (!result.Success || result.Data is not IEnumerable<object> records)
                return result;

            var processed = await ProcessCourses(records, includeCategories: true, includeTags: true);

            List<object> finalData = await MapToPublishedCourses(processed, requestData?.ResponseType ?? "complete");

            // The Meta of the course query is passed through alongside the mapped list.
            return SuccessCodes.Get().CoursesPlugin().COURSES_LOADED.GetAPIResult(finalData, result.Meta);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch published courses: " + e.Message);
        }
    }

    /// <summary>
    /// Lists published courses that belong to the category whose Slug equals the requested value.
    /// </summary>
    public async Task<APIResult> GetCoursesByCategory(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetCoursesByCategoryModel>(obj);

            // A blank or missing Category is rejected before any database call. This also
            // guarantees requestData is non-null for the slug query below.
            if (string.IsNullOrWhiteSpace(requestData?.Category))
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Category");
            }

            // Get category IDs by slug
            var categoryRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_CATEGORIES",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "Slug",
                            Condition = AttributeCondition.Equal,
                            Value = requestData.Category
                        }
                    }
                }
            };

            var categoryResult = await _componentContext.Actions.RunAction(categoryRequest);
            // A failed lookup, a null payload, a payload of another type and an empty list all
            // give the same CATEGORY_NOT_FOUND result.
            if (!categoryResult.Success || categoryResult.Data == null)
            {
                return ErrorCodes.Get().CoursesPlugin().CATEGORY_NOT_FOUND.GetAPIResult();
            }

            var categories = categoryResult.Data as List<Dictionary<string, object?>>;
            if (categories == null || !categories.Any())
            {
                return ErrorCodes.Get().CoursesPlugin().CATEGORY_NOT_FOUND.GetAPIResult();
            }

            // Ids are kept as strings because they are intersected with the string entries that
            // SplitToList returns. Only values that parse as a Guid survive, so a category with a
            // missing or malformed Id is dropped. If several categories share the slug, all of
            // their Ids are used.
            var categoryIds = categories.Select(c => c.GetValueOrDefault("Id")?.ToString()).Where(id => Guid.TryParse(id, out _)).ToList();
            if (categoryIds == null || !categoryIds.Any())
            {
                return ErrorCodes.Get().CoursesPlugin().CATEGORY_NOT_FOUND.GetAPIResult();
            }

            var selectSettings = new SelectSettings
            {
                PageSize = requestData?.PageSize ?? -1,
                Page = requestData?.Page ?? -1,
                OrderBy = requestData?.OrderBy,
                OrderDescendingBy = requestData?.OrderDescendingBy
            };

            var request = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                    SelectSettings = selectSettings,
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "CourseStatus",
                            Condition = AttributeCondition.Equal,
                            Value = "published"
                        }
                    }
                }
            };

            // This query filters only on status. The category restriction is applied afterwards in
            // memory, so selectSettings paging is applied to all published courses before that
            // narrowing.
            var result = await _componentContext.Actions.RunAction(request);
            if (!result.Success || result.Data is not IEnumerable<object> records)
            {
                return result;
            }

            // Each record is cast directly to Dictionary<string, object>; a record of another type
            // throws, and the catch turns that into a GENERIC error. A course is kept when at
            // least one entry of its Categories field equals one of the resolved Ids.
            var processed = await ProcessCourses(records.Where(r => SplitToList(((Dictionary<string, object>)r).GetValueOrDefault("Categories")).Intersect(categoryIds).Any()), includeCategories: true, includeTags: true);
            
            string responseType = requestData?.ResponseType ?? "complete";
            List<object> finalData = await MapToPublishedCourses(processed, responseType);

            return SuccessCodes.Get().CoursesPlugin().COURSES_LOADED.GetAPIResult(finalData, result.Meta);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch published courses: " + e.Message);
        }
    }

    /// <summary>
    /// Follows the same two-step flow as GetCoursesByCategory, but takes a list of tag slugs and
    /// keeps a course that carries any one of them.
    /// </summary>
    public async Task<APIResult> GetCoursesByTags(object obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetCoursesByTagsModel>(obj);

            // A null or empty Tags list is rejected before any database call.
            if (requestData?.Tags == null || !requestData.Tags.Any())
            {
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("Tags");
            }

            // Get tags IDs by slug
            var tagsRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_TAGS",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            // Includes takes the whole slug list as its value. The list is
                            // round-tripped through System.Text.Json, so it is passed as a
                            // JsonElement array (for example ["python","ai"]) rather than as the
                            // CLR list.
                            Name = "Slug",
                            Condition = AttributeCondition.Includes,
                            Value = JsonSerializer.Deserialize<JsonElement>(JsonSerializer.Serialize(requestData.Tags))
                        }
                    }
                }
            };

            var tagsResult = await _componentContext.Actions.RunAction(tagsRequest);
            if (!tagsResult.Success || tagsResult.Data == null)
            {
                return ErrorCodes.Get().CoursesPlugin().TAGS_NOT_FOUND.GetAPIResult();
            }

            var tags = tagsResult.Data as List<Dictionary<string, object?>>;
            if (tags == null || !tags.Any())
            {
                return ErrorCodes.Get().CoursesPlugin().TAGS_NOT_FOUND.GetAPIResult();
            }

            // As with categories, only Ids that parse as a Guid are kept, as strings, for the
            // intersection below.
            var tagsIds = tags.Select(c => c.GetValueOrDefault("Id")?.ToString()).Where(id => Guid.TryParse(id, out _)).ToList();
            if (tagsIds == null || !tagsIds.Any())
            {
                return ErrorCodes.Get().CoursesPlugin().TAGS_NOT_FOUND.GetAPIResult();
            }

            var selectSettings = new SelectSettings
            {
                PageSize = requestData?.PageSize ?? -1,
                Page = requestData?.Page ?? -1,
                OrderBy = requestData?.OrderBy,
                OrderDescendingBy = requestData?.OrderDescendingBy
            };

            var request = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                    SelectSettings = selectSettings,
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "CourseStatus",
                            Condition = AttributeCondition.Equal,
                            Value = "published"
                        }
                    }
                }
            };

            var result = await _componentContext.Actions.RunAction(request);
            if (!result.Success || result.Data is not IEnumerable<object> records)
            {
                return result;
            }

            // A course tagged with any one of the resolved tag Ids is kept. A non-dictionary
            // record throws and ends in the GENERIC error.
            var processed = await ProcessCourses(records.Where(r => SplitToList(((Dictionary<string, object>)r).GetValueOrDefault("Tags")).Intersect(tagsIds).Any()), includeCategories: true, includeTags: true);

            string responseType = requestData?.ResponseType ?? "complete";
            List<object> finalData = await MapToPublishedCourses(processed, responseType);

            return SuccessCodes.Get().CoursesPlugin().COURSES_LOADED.GetAPIResult(finalData, result.Meta);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to fetch published courses: " + e.Message);
        }
    }
}
