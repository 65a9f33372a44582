/*
 * Serves the published part of the course catalogue through three handlers that share one pattern:
 * read the request, query the courses collection filtered to status "published", then pass
 * enrichment and mapping to GetOrCacheCoursesListAsync as a factory. The list handler keys the
 * cache by the whole request model, and the single-course handlers key it by the course id or the
 * normalised slug. Each handler catches every exception and returns a generic error carrying the
 * exception message, so callers always receive an APIResult. The private rating helper turns
 * approved reviews into a per-course average and count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;

namespace TalteRex.App.Courses
{
    public partial class CoursesApp:TalteRexAppBase, ICoursesApp
    {
        /// <summary>
        /// Lists every published course in the requested order. The database query runs before the
        /// cache call, so it is issued on every request; only processing and mapping happen inside
        /// the factory.
        /// </summary>
        public async Task<APIResult> GetPublishedCourses(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetPublishedCoursesModel>(obj);
                // Both paging values are passed as -1. Ordering comes straight from the request
                // and is null when the body is absent or omits it.
                var filter = new SelectSettings()
                {
                    PageSize = -1,
                    Page = -1,
                    OrderBy = requestData?.OrderBy,
                    OrderDescendingBy = requestData?.OrderDescendingBy
                };
                var action = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_COURSES_COURSES",
                        SelectSettings = filter,
                        Parameters = new List<DatabaseQuerySearchItem>
                            {
                                new DatabaseQuerySearchItem
                                {
                                    // The same status filter is repeated in all three handlers, so
                                    // changing the status value means changing each query.
                                    Name = "CourseStatus",
                                    Condition = AttributeCondition.Equal,
                                    Value = "published"
                                }
                            }
                    }
                };

                var records = await _componentContext.Actions.RunAction(action,null);
                // A failed query is passed back unchanged and keeps its own error code rather than
                // the generic one.
                if (!records.Success)
                {
                    return records;
                }
                // If Data is not a sequence of objects, the successful but unprocessed result is
                // returned as it is.
                if (records.Data is not IEnumerable<object> recordsData)
                    return records;
                // The cache key is this action plus the deserialized request, which may be null.
                // The factory closes over recordsData from this call's query.
                var result = await GetOrCacheCoursesListAsync(
                    new CoursesAppActions().GetPublishedCourses,
                    requestData,
                    async () =>
                    {
                        // The list view adds lessons and ratings but not reviews, unlike the two
                        // single-course handlers.
                        var processedCourses = await ProcessCourses(recordsData, addLessons: true, addRating: true);
                        var courses = await MapToPublishedCourses(processedCourses);
                        return new CachedCoursesListResult
                        {
                            Records = courses,
                            Meta = null
                        };
                    });
                return SuccessCodes.Get().CoursesApp().COURSES_LOADED.GetAPIResult(result.Records, result.Meta);
            }
            catch (Exception ex)
            {
                // Exceptions from processing or mapping also end here, and the exception message
                // is placed in the result text.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch published courses: {ex.Message}");
            }
        }

        /// <summary>
        /// Fetches one published course with its reviews, cached under the course id value.
        /// </summary>
        public async Task<APIResult> GetPublishedCourseById(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetCourseByIdModel>(obj);
                // Course is checked for null before .Value is read, so a missing id yields
                // DATA_NOT_VALID naming "Id" instead of an exception.
                if (requestData == null || requestData.Id == Guid.Empty)
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Id");
                }

                var result = await GetOrCacheCoursesListAsync(
                    new CoursesAppActions().GetPublishedCourseById,
                    requestData.Id,
                    async () =>
                    {
                        // As in the slug handler, NO_DATA_FOUND is a plain miss and any other failed
                        // query throws. A non-sequence Data becomes an empty list and reads as
                        // not found.
                        var courseResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().GetRecords,
                            Data = new GetRecordsModel
                            {
                                Collection = "OBROVIK_APP_COURSES_COURSES",
                                Parameters = new List<DatabaseQuerySearchItem>
                                {
                                    new DatabaseQuerySearchItem
                                    {
                                        Name = "Id",
                                        Condition = AttributeCondition.Equal,
                                        Value = requestData.Id
                                    },
                                    new DatabaseQuerySearchItem
                                    {
                                        Name = "CourseStatus",
                                        Condition = AttributeCondition.Equal,
                                        Value = "published"
                                    }
                                }
                            }
                        }, null);
                        if (!courseResult.Success)
                        {
                            if (courseResult.ErrorCode == ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
                            {
                                return new CachedCoursesListResult();
                            }
                            throw new InvalidOperationException(courseResult.Message);
                        }
                        var courseRecord = courseResult.Data as IEnumerable<object> ?? new List<object>();

                        // When no published row matches, the result is returned with Records
                        // unset, and the check after the cache call reports COURSE_NOT_FOUND.
                        if (!courseRecord.Any())
                        {
                            return new CachedCoursesListResult();
                        }

                        // Reviews are added here as well as lessons and ratings. Only the first
                        // processed course is mapped, and it is mapped to the detailed shape.
                        var processedCourses = await ProcessCourses(courseRecord, addLessons: true, addRating: true, addReviews: true);
                        var processedCourse = processedCourses.FirstOrDefault();
                        var course = (await MapToPublishedCourses(new List<Dictionary<string, object?>> { processedCourse! }, "complete")).FirstOrDefault();
                        return new CachedCoursesListResult
                        {
                            Records = course,
                            Meta = null
                        };
                    });

                if (result.Records == null)
                {
                    return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult();
                }

                return SuccessCodes.Get().CoursesApp().COURSE_LOADED.GetAPIResult(result.Records);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch course: {ex.Message}");
            }
        }

        /// <summary>
        /// Fetches one published course by its slug, the text of its web address.
        /// </summary>
        public async Task<APIResult> GetPublishedCourseBySlug(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetCourseBySlugModel>(obj);
                if (string.IsNullOrWhiteSpace(requestData?.Slug))
                {
                    return ErrorCodes.Get().CoursesApp().DATA_NOT_VALID.GetAPIResult("Slug");
                }

                // Trimming and lower-casing make "  Intro-CSharp " and "intro-csharp" share one
                // cache key and one query value. ToLower uses the current culture.
                var normalizedSlug = requestData.Slug.Trim().ToLower();
                var result = await GetOrCacheCoursesListAsync(
                    new CoursesAppActions().GetPublishedCourseBySlug,
                    normalizedSlug,
                    async () =>
                    {
                        var courseRecord = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().GetRecords,
                            Data = new GetRecordsModel
                            {
                                Collection = "OBROVIK_APP_COURSES_COURSES",
                                Parameters = new List<DatabaseQuerySearchItem>
                                {
                                    new DatabaseQuerySearchItem
                                    {
                                        Name = "Slug",
                                        Condition = AttributeCondition.Equal,
                                        Value = normalizedSlug
                                    },
                                    new DatabaseQuerySearchItem
                                    {
                                        Name = "CourseStatus",
                                        Condition = AttributeCondition.Equal,
                                        Value = "published"
                                    }
                                }
                            }
                        }, null);

                        // NO_DATA_FOUND is treated as a plain miss. Any other failure throws, and
                        // the outer catch turns it into a GENERIC error with the query's message.
                        if (!courseRecord.Success)
                        {
                            if (courseRecord.ErrorCode == ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
                            {
                                return new CachedCoursesListResult();
                            }
                            throw new InvalidOperationException(courseRecord.Message);
                        }

                        var courses = courseRecord.Data as IEnumerable<object> ?? new List<object>();
                        // Only the first matching row is kept, so duplicate slugs resolve to
                        // whichever row the query returns first.
                        var courseList = courses.Take(1).ToList() ?? new List<object>();
                        if (courseList.Count == 0)
                        {
                            return new CachedCoursesListResult();
                        }

                        var processedCourses = await ProcessCourses(courseList, addLessons: true, addRating: true, addReviews: true);
                        // This uses the list mapper in "complete" mode rather than the detailed
                        // mapper the id handler uses. The first mapped item becomes the single
                        // record, and Meta is left unset.
                        var mappedCourses = await MapToPublishedCourses(processedCourses, "complete");
                        return new CachedCoursesListResult
                        {
                            Records = mappedCourses.FirstOrDefault()
                        };
                    });

                if (result.Records == null)
                {
                    return ErrorCodes.Get().CoursesApp().COURSE_NOT_FOUND.GetAPIResult();
                }

                return SuccessCodes.Get().CoursesApp().COURSE_LOADED.GetAPIResult(result.Records);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Failed to fetch course by slug: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a map from course id text to average rating and review count, counting approved
        /// reviews only. It reads the whole reviews collection with no query filter.
        /// </summary>
        private async Task<Dictionary<string, (double Average, int Total)>> GetCourseRatings()
        {
            var actions = _componentContext.Actions;
            var data = await actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_COURSES_COURSE_REVIEWS"
                }
            }, null);

            // If Data is not a List of dictionaries, the map is empty. Reviews whose Course is
            // missing or blank are grouped under an empty key, and that group is then dropped.
            // Every remaining group has at least one review, so Average always has input. Example:
            // ratings 5, 4, 4 give 13/3 ≈ 4.333, stored as 4.3 with count 3. Ratings 4, 4, 5, 4
            // give 4.25, which the default to-even rule of Math.Round turns into 4.2.
            var reviews = (data.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>())
                .Where(review => GetRecordBool(review, "IsApproved"))
                .GroupBy(review => review.GetValueOrDefault("Course")?.ToString() ?? string.Empty)
                .Where(group => !string.IsNullOrWhiteSpace(group.Key))
                .ToDictionary(
                    group => group.Key,
                    group => (
                        Rating: Math.Round(group.Average(review => GetRecordInt(review, "Rating")), 1),
                        Count: group.Count()));

            return reviews;
        }
    }
}
