/*
 * Serves the course and certificate listing actions by turning a loosely typed request into
 * database search filters and paging settings, then fetching records from a course or certificate
 * collection through the component action runner. Certificates are fetched and mapped in one pass,
 * and the store's paging meta is passed through. Courses go through GetFilteredRecords; a category
 * or tag filter is applied in memory afterwards, so paging for that case is done here. The mapped
 * course list and its meta are obtained through GetOrCacheCoursesListAsync. GetPagedRecords pairs
 * a fetch with a separate record count to build pagination meta.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp : TalteRexAppBase, ICoursesApp
    {
        /// <summary>
        /// Returns certificates, optionally narrowed by course and user, along with the paging meta
        /// from the database provider. Any exception becomes a generic error result that carries
        /// the exception message.
        /// </summary>
        public async Task<APIResult> GetCertificates(object obj)
        {
            try
            {
                // The request may deserialize to null; every later read uses null-conditional
                // access, so a null request gives an unfiltered query with default paging.
                GetCertificatesModel request = ActionHelper.DeserializeSingleValue<GetCertificatesModel>(obj);

                var parameters = new List<DatabaseQuerySearchItem>();

                // An empty Guid is treated as no filter, so only real ids add an equality
                // condition.
                if (request?.Course is not null && request.Course != Guid.Empty)
                {
                    parameters.Add(new DatabaseQuerySearchItem
                    {
                        Name = "Course",
                        Condition = AttributeCondition.Equal,
                        Value = request.Course
                    });
                }

                if (request?.User is not null && request.User != Guid.Empty)
                {
                    parameters.Add(new DatabaseQuerySearchItem
                    {
                        Name = "User",
                        Condition = AttributeCondition.Equal,
                        Value = request.User
                    });
                }

                var getCertificatesParameters = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_CERTIFICATES",
                        Parameters = parameters,
                        SelectSettings = new SelectSettings
                        {
                            Page = request?.Page ?? -1,
                            PageSize = request?.PageSize ?? -1,
                            OrderBy = request?.OrderBy ?? "",
                            OrderDescendingBy = request?.OrderDescendingBy
                        }
                    }
                };

                APIResult getCertificatesResult = await _componentContext.Actions.RunAction(getCertificatesParameters);

                // A failed fetch is returned unchanged, so the caller sees the provider's own
                // error code.
                if (!getCertificatesResult.Success)
                {
                    return getCertificatesResult;
                }

                // Data of any other shape is treated as no rows, so mapping always receives a
                // list.
                List<Dictionary<string, object>> certificates = getCertificatesResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();

                SuccessCode successCode = SuccessCodes.Get().CoursesApp().DATA_LOADED;
                List<CourseCertificateModel> courseCertificates = await MapCertificates(certificates);

                return successCode.GetAPIResult(courseCertificates, getCertificatesResult.Meta);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch certificates: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns mapped courses with pagination meta, filtered by the caller's parameters, course
        /// type, free text, and optionally category or tag.
        /// </summary>
        public async Task<APIResult> GetCourses(object obj)
        {
            try
            {
                GetCoursesModel requestData = ActionHelper.DeserializeSingleValue<GetCoursesModel>(obj);
                var selectSettings = new SelectSettings
                {
                    PageSize = requestData?.PageSize ?? -1,
                    Page = requestData?.Page ?? -1,
                    GroupBy = requestData?.GroupBy ?? "",
                    OrderBy = requestData?.OrderBy ?? "",
                    OrderDescendingBy = requestData?.OrderDescendingBy ?? ""
                };

                // The caller's parameter list is copied, so adding the course type condition never
                // changes the request object.
                List<DatabaseQuerySearchItem> parameters = requestData?.Parameters != null
                    ? new List<DatabaseQuerySearchItem>(requestData.Parameters)
                    : new List<DatabaseQuerySearchItem>();

                if (requestData?.CourseType is not null && requestData.CourseType != Guid.Empty)
                {
                    parameters.Add(new DatabaseQuerySearchItem
                    {
                        Name = "CourseType",
                        Condition = AttributeCondition.Equal,
                        Value = requestData.CourseType
                    });
                }

                string filterText = requestData?.FilterText ?? "";
                bool hasCategoryFilter = requestData?.Category is not null && requestData.Category != Guid.Empty;
                bool hasTagFilter = requestData?.Tag is not null && requestData.Tag != Guid.Empty;
                IEnumerable<object> courseRecords;
                object? meta;

                // Category and tag are matched in memory rather than by the query. All matching
                // rows are therefore fetched unpaged, and the requested page is cut out locally
                // afterwards.
                if (hasCategoryFilter || hasTagFilter)
                {
                    var filteredSelectSettings = new SelectSettings
                    {
                        PageSize = -1,
                        Page = -1,
                        GroupBy = selectSettings.GroupBy,
                        OrderBy = selectSettings.OrderBy,
                        OrderDescendingBy = selectSettings.OrderDescendingBy
                    };

                    APIResult filteredCoursesResult = await GetFilteredRecords(
                        "OBROVIK_APP_COURSES_COURSES",
                        filteredSelectSettings,
                        filterText,
                        parameters.Count > 0 ? parameters : null);

                    if (!filteredCoursesResult.Success || filteredCoursesResult.Data is not IEnumerable<object> filteredCourseData)
                    {
                        return filteredCoursesResult;
                    }

                    // A course of type "group" (case ignored) passes the category and tag checks
                    // whether or not it matches.
                    List<Dictionary<string, object>> filteredCourses = filteredCourseData
                        .OfType<Dictionary<string, object>>()
                        .Where(course => !hasCategoryFilter || CourseMatchesCategory(course, requestData!.Category!.Value) || String.Equals(CourseMapper.GetValue<string>(course, "type"), "group", StringComparison.OrdinalIgnoreCase))
                        .Where(course => !hasTagFilter || CourseMatchesTag(course, requestData!.Tag!.Value) || String.Equals(CourseMapper.GetValue<string>(course, "type"), "group", StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    int totalFilteredCourses = filteredCourses.Count;
                    int pageSize = selectSettings.PageSize;
                    int page = selectSettings.Page;

                    // A page or page size of zero or less is passed as null to TakePage.
                    courseRecords = TakePage(
                        filteredCourses,
                        page > 0 ? page : null,
                        pageSize > 0 ? pageSize : null);

                    // Meta is rebuilt from the filtered count. For example, 23 matches with page
                    // size 10 give PageCount 3. With no page size, PageSize equals the total and
                    // PageCount is 1, and a missing page is reported as 1.
                    meta = new
                    {
                        Page = new Pagination
                        {
                            Page = page > 0 ? page : 1,
                            PageSize = pageSize > 0 ? pageSize : totalFilteredCourses,
                            Total = totalFilteredCourses,
                            PageCount = pageSize > 0 ? (int)Math.Ceiling(totalFilteredCourses / (double)pageSize) : 1
                        }
                    };
                }
                else
                {
                    // Without category or tag filters, the paging from the request goes straight
                    // to the query, and the returned meta is used as is.
                    APIResult getCoursesResult = await GetFilteredRecords(
                        "OBROVIK_APP_COURSES_COURSES",
                        selectSettings,
                        filterText,
                        parameters.Count > 0 ? parameters : null);

                    // A failure, or data that is not an enumerable, is returned unchanged before
                    // any mapping is done.
                    if (!getCoursesResult.Success || getCoursesResult.Data is not IEnumerable<object> courseData)
                    {
                        return getCoursesResult;
                    }

                    courseRecords = courseData;
                    meta = getCoursesResult.Meta;
                }

                // Mapping is done inside the factory handed to the cache helper, together with the
                // records and meta worked out above. The response is built from whatever records
                // and meta that helper returns.
                CachedCoursesListResult coursesResult = await GetOrCacheCoursesListAsync(
                    new CoursesAppActions().GetCourses,
                    requestData,
                    async () => new CachedCoursesListResult
                    {
                        Records = (await MapCoursesAsync(courseRecords)).Cast<object>().ToList(),
                        Meta = meta
                    });

                APIResult response = SuccessCodes.Get().CoursesApp().COURSES_LOADED.GetAPIResult(coursesResult.Records);
                // Meta is set after the result is created because GetAPIResult here is given only
                // the records.
                response.Meta = coursesResult.Meta;
                return response;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch courses: {ex.Message}");
            }
        }

        /// <summary>
        /// Fetches one page of a collection and attaches pagination meta whose total comes from a
        /// separate count query using the same parameters.
        /// </summary>
        private async Task<APIResult> GetPagedRecords(
            string? collection,
            SelectSettings selectSettings,
            List<DatabaseQuerySearchItem>? parameters)
        {
            TalteRexComponentActionRequest getRecordsParameters = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    Parameters = parameters,
                    SelectSettings = selectSettings
                }
            };

            APIResult getRecordsResults = await _componentContext.Actions.RunAction(getRecordsParameters);
            List<Dictionary<string, object>>? data = getRecordsResults.Data as List<Dictionary<string, object>>;
            // The count runs before the success check, so it is queried even when the fetch
            // failed.
            int totalCount = await GetRecordCount(collection, parameters);

            // If the fetch failed but the count finds rows (such as a page past the end), it is
            // replaced by an empty successful DATA_LOADED result. If nothing is counted, the
            // original failure is returned.
            if (!getRecordsResults.Success)
            {
                if (totalCount <= 0)
                {
                    return getRecordsResults;
                }

                data = new List<Dictionary<string, object>>();
                getRecordsResults = SuccessCodes.Get().CoursesApp().DATA_LOADED.GetAPIResult(data);
            }

            // With no page size requested, the number of rows actually returned is reported as the
            // page size.
            int pageSize = selectSettings.PageSize <= 0
                ? (data?.Count ?? 0)
                : selectSettings.PageSize;
            int currentPage = selectSettings.Page > 0 ? selectSettings.Page : 1;

            getRecordsResults.Meta = new
            {
                Page = new Pagination
                {
                    Page = currentPage,
                    PageSize = pageSize,
                    Total = totalCount,
                    PageCount = pageSize > 0 ? (int)Math.Ceiling((double)totalCount / pageSize) : 1
                }
            };

            return getRecordsResults;
        }
    }
}
