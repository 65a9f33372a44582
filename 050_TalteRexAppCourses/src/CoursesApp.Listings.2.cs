/*
 * Lists course completion certificates and courses for the courses app, returning each as an
 * APIResult with pagination meta. Both lists come from a GetRecords database action run through
 * the component context. Certificates are filtered by course and learner, then passed to
 * MapCertificates. Courses combine caller conditions with an optional course type. A category or
 * tag filter makes the code load every match unpaged, filter and page it in memory, and compute
 * the pagination itself. Otherwise the database pages the list and GetFilteredRecords adds totals
 * from a separate count. Any exception becomes a generic error carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;

namespace TalteRex.App.Courses;

public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    /// <summary>
    /// Returns the certificate page as mapped records together with the meta of the database
    /// result. A null or undeserializable request sends no conditions and pages of -1, the value
    /// this file uses when no paging is set.
    /// </summary>
    public async Task<APIResult> GetCertificates(object? obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetCertificatesModel>(obj);
            var parameters = new List<DatabaseQuerySearchItem>();

            // An empty Guid counts the same as no value, so a query never filters on Guid.Empty.
            if (requestData?.Course is not null && requestData.Course != Guid.Empty)
                parameters.Add(new DatabaseQuerySearchItem { Name = "Course", Condition = AttributeCondition.Equal, Value = requestData.Course });

            if (requestData?.User is not null && requestData.User != Guid.Empty)
                parameters.Add(new DatabaseQuerySearchItem { Name = "User", Condition = AttributeCondition.Equal, Value = requestData.User });

            TalteRexComponentActionRequest getRequests = new()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_CERTIFICATES",
                    Parameters = parameters,
                    SelectSettings = new SelectSettings
                    {
                        Page = requestData?.Page ?? -1,
                        PageSize = requestData?.PageSize ?? -1,
                        OrderBy = requestData?.OrderBy ?? "",
                        OrderDescendingBy = requestData?.OrderDescendingBy
                    }
                }
            };

            var getRequestResult = await _componentContext.Actions.RunAction(getRequests);
            // A failed database action goes back to the caller unchanged, keeping the provider's
            // error code.
            if (!getRequestResult.Success) return getRequestResult;

            // Data that is not a list of dictionaries becomes an empty list, so MapCertificates
            // always receives a list.
            var rawRecords = getRequestResult.Data as List<Dictionary<string, object?>> ?? [];
            var successCode = SuccessCodes.Get().CoursesApp().DATA_LOADED;
            var mapped = await MapCertificates(rawRecords);
            return successCode.GetAPIResult(mapped, getRequestResult.Meta);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch certificates: {e.Message}");
        }
    }

    /// <summary>
    /// Returns a page of courses and its pagination meta through GetOrCacheCoursesListAsync, using
    /// the same request defaults as GetCertificates.
    /// </summary>
    public async Task<APIResult> GetCourses(object? obj)
    {
        try
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetCoursesModel>(obj);

            var selectSettings = new SelectSettings
            {
                PageSize = requestData?.PageSize ?? -1,
                Page = requestData?.Page ?? -1,
                GroupBy = requestData?.GroupBy ?? "",
                OrderBy = requestData?.OrderBy ?? "",
                OrderDescendingBy = requestData?.OrderDescendingBy ?? ""
            };
            // The caller's conditions are copied so that adding CourseType does not change the
            // request's own list.
            var filterParameters = requestData?.Parameters is not null
                ? new List<DatabaseQuerySearchItem>(requestData.Parameters)
                : new List<DatabaseQuerySearchItem>();

            if (requestData?.CourseType is not null && requestData.CourseType != Guid.Empty)
            {
                filterParameters.Add(new DatabaseQuerySearchItem
                {
                    Name = "CourseType",
                    Condition = AttributeCondition.Equal,
                    Value = requestData.CourseType
                });
            }

            var filterText = requestData?.FilterText ?? "";
            bool hasCategoryFilter = requestData?.Category is not null && requestData.Category != Guid.Empty;
            bool hasTagFilter = requestData?.Tag is not null && requestData.Tag != Guid.Empty;

            IEnumerable<object?> courseRecords;
            object? meta;

            // Category and tag are read from each record through DorravelRecordRelations.Codec
            // after loading, so these filters run in memory and not as database conditions.
            if (hasCategoryFilter || hasTagFilter)
            {
                // Paging is turned off so the filter sees every matching row, while grouping and
                // ordering are kept so the pages come out in the requested order.
                var relationFilteredOptions = new SelectSettings
                {
                    PageSize = -1,
                    Page = -1,
                    GroupBy = selectSettings.GroupBy,
                    OrderBy = selectSettings.OrderBy,
                    OrderDescendingBy = selectSettings.OrderDescendingBy
                };

                var allFilteredResult = await GetFilteredRecords(
                    "OBROVIK_APP_COURSES_COURSES",
                    relationFilteredOptions,
                    filterText,
                    filterParameters.Count > 0 ? filterParameters : null);
                if (!allFilteredResult.Success) return allFilteredResult;

                if (allFilteredResult.Data is not IEnumerable<object?> allRecords)
                    return allFilteredResult;

                // A course stays when it matches the category or the tag, so setting both gives
                // their union, not their intersection. Rows that are not dictionaries are dropped.
                var allFiltered = allRecords
                    .OfType<Dictionary<string, object?>>()
                    .Where(course =>
                        (hasCategoryFilter
                        && DorravelRecordRelations.Codec.GetRelatedRecordIds(
                            course.GetValueOrDefault(DorravelRecordRelations.Category)).Contains(requestData!.Category!.Value))
                        || (hasTagFilter
                        && DorravelRecordRelations.Codec.GetRelatedRecordIds(
                            course.GetValueOrDefault(DorravelRecordRelations.Tag)).Contains(requestData!.Tag!.Value)))
                    .ToList();

                int relationTotal = allFiltered.Count;
                int relationPageSize = selectSettings.PageSize;
                int relationPage = selectSettings.Page;

                // A page or page size of zero or less is passed to TakePage as null.
                courseRecords = TakePage(allFiltered,
                    relationPage > 0 ? relationPage : null,
                    relationPageSize > 0 ? relationPageSize : null);
                // With 23 matches and page size 10, PageCount is ceil(2.3) = 3. With no page size,
                // PageSize becomes 23, PageCount becomes 1 and Page defaults to 1.
                meta = new
                {
                    Pagination = new Pagination
                    {
                        Page = relationPage > 0 ? relationPage : 1,
                        PageSize = relationPageSize > 0 ? relationPageSize : relationTotal,
                        Total = relationTotal,
                        PageCount = relationPageSize > 0
                            ? (int)Math.Ceiling(relationTotal / (double)relationPageSize)
                            : 1
                    }
                };
            }
            else
            {
                // In this branch the database applies paging, and the pagination meta comes from
                // GetFilteredRecords.
                var coursesResult = await GetFilteredRecords("OBROVIK_APP_COURSES_COURSES", selectSettings, filterText,
                    filterParameters.Count > 0 ? filterParameters : null);
                if (!coursesResult.Success) return coursesResult;

                if (coursesResult.Data is not IEnumerable<object?> records)
                    return coursesResult;

                courseRecords = records;
                meta = coursesResult.Meta;
            }

            // The factory wraps records and meta that are already loaded, and the returned records
            // and meta are the ones sent back.
            var cachedResult = await GetOrCacheCoursesListAsync(new CoursesAppActions().GetCourses, requestData,
                () => Task.FromResult(new CachedCoursesListResult { Records = courseRecords, Meta = meta }));

            var result = SuccessCodes.Get().CoursesApp().COURSES_LOADED.GetAPIResult(cachedResult.Records);
            result.Meta = cachedResult.Meta;
            return result;
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch courses: {e.Message}");
        }
    }

    /// <summary>
    /// Runs GetRecords for one collection, then counts the same collection with the same conditions
    /// through GetRecordCount, and attaches pagination built from that count.
    /// </summary>
    private async Task<APIResult> GetFilteredRecords(string collection,
        SelectSettings selectSettings,
        string filterText = "",
        List<DatabaseQuerySearchItem>? parameters = null)
    {
        // Search text matches titles that contain it, without regard to case, in the query and
        // the count alike.
        if (!string.IsNullOrWhiteSpace(filterText))
            parameters = [.. parameters ?? [], new DatabaseQuerySearchItem { Name = "Title", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = $"%{filterText.Trim()}%" }];

        TalteRexComponentActionRequest request = new()
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = collection,
                Parameters = parameters,
                SelectSettings = selectSettings
            }
        };

        var result = await _componentContext.Actions.RunAction(request);

        // A failed fetch is returned as is, keeping the provider's error code.
        if (!result.Success) return result;

        var records = result.Data as List<Dictionary<string, object?>>;
        var total = await GetRecordCount(collection, parameters);

        // Without a positive page size, the size is the number of rows returned. For example, 8
        // rows and a total of 8 give PageSize 8 and PageCount 1. When no rows come back, PageCount
        // is 1.
        var pageSize = selectSettings.PageSize > 0 ? selectSettings.PageSize : (records?.Count ?? 0);
        var page = selectSettings.Page > 0 ? selectSettings.Page : 1;
        var meta = new
        {
            Pagination = new Pagination
            {
                Page = page,
                PageSize = pageSize,
                Total = total,
                PageCount = pageSize > 0 ? (int)Math.Ceiling(total / (double)pageSize) : 1
            }
        };

        // This replaces any meta the database action returned, so callers only ever see this
        // Pagination.
        result.Meta = meta;
        return result;
    }
}
