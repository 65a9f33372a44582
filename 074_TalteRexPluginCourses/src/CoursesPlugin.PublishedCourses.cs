/*
 * Serves published courses to readers in two shapes, a short outline or a complete record. Each
 * public method builds a GetRecords query on the courses collection that requires CourseStatus
 * equal to "published" and runs it through _componentContext.Actions. It passes the rows through
 * ProcessCourses and then MapToPublishedCourses, and on success wraps the mapped objects in
 * COURSES_LOADED with paging Meta. GetCoursesByCourseType first resolves a type name to its Id in
 * a separate query. GetPublishedCourses may filter the processed rows in memory and page them
 * afterwards through the ApplySettings action. For the complete shape, MapToPublishedCourses loads
 * whole related collections once per call and hands them to BuildCurriculum and BuildInstructors
 * for each course.
 */
using System;
using TalteRex.Abstractions.Core;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Courses.Models;

namespace TalteRex.Plugin.Courses
{
    /// <summary>
    /// Courses plugin for TalteRex
    /// </summary>
    public partial class CoursesPlugin : TalteRexPluginBase
    {
        /// <summary>
        /// Lists published courses of one course type given by name. A blank or missing CourseType
        /// is refused with DATA_NOT_VALID. The name is then looked up in the types collection and
        /// the first match's Id is parsed as a Guid. Published courses whose CourseType equals that
        /// Guid are read with the requested paging and order. ResponseType defaults to "complete",
        /// and exceptions become a GENERIC error.
        /// </summary>
        public async Task<APIResult> GetCoursesByCourseType (object obj){
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetCoursesByCourseTypeModel>(obj);
                
                if (string.IsNullOrWhiteSpace(requestData?.CourseType))
                    return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult("CourseType");
                    // Resolve the CourseType by name from OBROVIK_PLUGIN_COURSES_TYPES
                    var courseTypesRequest = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecords,
                        Data = new GetRecordsModel
                        {
                            Collection = "OBROVIK_PLUGIN_COURSES_TYPES",
                            Parameters = new List<DatabaseQuerySearchItem>{
                            new DatabaseQuerySearchItem {
                                Name = "Name",
                                Condition = AttributeCondition.Equal,
                                Value = requestData.CourseType ?? ""
                            }}
                        }
                    };

                    var courseTypesResult = await _componentContext.Actions.RunAction(courseTypesRequest);
    
                    // A failed lookup, null data, data that is not exactly a
                    // List<Dictionary<string, object>>, or an empty list all give
                    // COURSE_TYPE_NOT_FOUND with an empty detail.
                    if(!courseTypesResult.Success || courseTypesResult.Data == null)
                        return ErrorCodes.Get().CoursesPlugin().COURSE_TYPE_NOT_FOUND.GetAPIResult("");

                    var s = courseTypesResult.Data;
                    
                    if (s is not List<Dictionary<string, object>> courseTypes || !courseTypes.Any())
                        return ErrorCodes.Get().CoursesPlugin().COURSE_TYPE_NOT_FOUND.GetAPIResult("");
                    // When several types share the name, only the first record returned is used.
                    var courseType = courseTypes.FirstOrDefault();
                    // The Id is read through ToString, so a Guid or a Guid-formatted string both
                    // work; a missing or unparsable Id is treated as type not found.
                    if (courseType == null || !Guid.TryParse(courseType.GetValueOrDefault("Id")?.ToString(), out var courseTypeId))
                        return ErrorCodes.Get().CoursesPlugin().COURSE_TYPE_NOT_FOUND.GetAPIResult("");
                    
                    // Unlike the lookup list methods, OrderBy is left null when absent rather than
                    // set to an empty string, and no GroupBy is sent.
                    var selectSettings = new SelectSettings
                    {
                        PageSize = requestData?.PageSize ?? -1,
                        Page = requestData?.Page ?? -1,
                        OrderBy = requestData?.OrderBy,
                        OrderDescendingBy = requestData?.OrderDescendingBy
                    };
                    
                    // Both conditions must hold: CourseStatus equals "published" and CourseType
                    // equals the resolved Guid, so unpublished courses of the type are not
                    // returned.
                    var request = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().GetRecords,
                        Data = new GetRecordsModel
                        {
                            Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                            SelectSettings = selectSettings,

                            Parameters = new List<DatabaseQuerySearchItem>{
                                new DatabaseQuerySearchItem {
                                    Name = "CourseStatus",
                                    Condition = AttributeCondition.Equal,
                                    Value = "published"
                                },
                                new DatabaseQuerySearchItem {
                                    Name = "CourseType",
                                    Condition = AttributeCondition.Equal,
                                    Value = courseTypeId
                                },
                            }
                        }
                    };

                    var result = await _componentContext.Actions.RunAction(request);

                    // A failed query, or a successful one whose Data is not an enumerable of
                    // objects, returns the database result unchanged instead of a CoursesPlugin
                    // code.
                    if (!result.Success || result.Data is not IEnumerable<object> records)
                        return result!;

                    // MapToPublishedCourses reads keys such as CourseTypeName, CategoriesName and
                    // TagsName from the rows ProcessCourses returns, not from the raw database
                    // rows.
                    var processed = await ProcessCourses(records);
                
                    var finalData = await MapToPublishedCourses(
                        processed,
                        requestData?.ResponseType ?? "complete"
                    );

                    // The Meta of the course query, not of the type lookup, is returned, so the
                    // paging information matches the listed courses.
                    return SuccessCodes.Get().CoursesPlugin().COURSES_LOADED.GetAPIResult(
                        finalData,
                        result.Meta
                    );
                }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                    $"Failed to fetch published courses: {e.Message}");
            }
        }
        /// <summary>
        /// Lists published courses with optional search, category, type and tag filters, plus
        /// paging and ordering. The database query applies only the status condition and the order,
        /// and all four filters run on the processed rows. Whenever any filter is given, paging
        /// moves to ApplySettings, so page numbers count filtered courses.
        /// </summary>
        public async Task<APIResult> GetPublishedCourses(object obj)
        {
            try
            {
                var requestData = ActionHelper.DeserializeSingleValue<GetPublishedCoursesModel>(obj);
                // The search, category, type and tag filters run in memory, so with any of them
                // every published course is read and the page is cut after filtering.
                bool filtersInMemory = !string.IsNullOrWhiteSpace(requestData?.SearchText) || !string.IsNullOrWhiteSpace(requestData?.Category)
                    || !string.IsNullOrWhiteSpace(requestData?.Type) || !string.IsNullOrWhiteSpace(requestData?.Tag);

                // With in-memory filters, both values are forced to -1 in the database query and
                // the requested paging is applied later. Without them, the requested values, or -1
                // when absent, go straight to the database.
                var selectSettings = new SelectSettings
                {
                    PageSize = filtersInMemory ? -1 : requestData?.PageSize ?? -1,
                    Page = filtersInMemory ? -1 : requestData?.Page ?? -1,
                    OrderBy = requestData?.OrderBy,
                    OrderDescendingBy = requestData?.OrderDescendingBy
                };

                var request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                        SelectSettings = selectSettings,

                        Parameters = new List<DatabaseQuerySearchItem>{
                            new DatabaseQuerySearchItem {
                                Name = "CourseStatus",
                                Condition = AttributeCondition.Equal,
                                Value = "published"
                            }
                        }
                    }
                };

                var result = await _componentContext.Actions.RunAction(request);

                // Here too a failed query or non-enumerable Data returns the database result
                // unchanged, skipping filters and mapping.
                if (!result.Success || result.Data is not IEnumerable<object> records)
                    return result!;

                // The Where calls below are lazy and chained, so they only run when the sequence
                // is enumerated by ToList, and each adds a condition that must also hold.
                IEnumerable<Dictionary<string, object>> filtered = await ProcessCourses(records);

                
                if (!string.IsNullOrWhiteSpace(requestData?.SearchText))
                {
                    // SearchText matches any case-insensitive substring of Title; a course with no
                    // Title never matches.
                    filtered = filtered.Where(c =>
                            (c.GetValueOrDefault("Title")?.ToString()?.Contains(requestData.SearchText, StringComparison.OrdinalIgnoreCase) ?? false)
                    );
                }

                if (!string.IsNullOrWhiteSpace(requestData?.Category))
                {
                    // Category must equal one whole comma-separated entry of CategoriesName after
                    // trimming, ignoring case. With "Design, Web Development" the value "web
                    // development" matches but "Web" does not.
                    filtered = filtered.Where(c =>
                        (c.GetValueOrDefault("CategoriesName")?.ToString() ?? "")
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .Contains(requestData.Category, StringComparer.OrdinalIgnoreCase));
                }

                // Type and Tag follow the same whole-entry rule on CourseTypeName and TagsName.
                if (!string.IsNullOrWhiteSpace(requestData?.Type))
                {
                    filtered = filtered.Where(c =>
                        (c.GetValueOrDefault("CourseTypeName")?.ToString() ?? "")
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .Contains(requestData.Type, StringComparer.OrdinalIgnoreCase));
                }

                if (!string.IsNullOrWhiteSpace(requestData?.Tag))
                {
                    filtered = filtered.Where(c =>
                        (c.GetValueOrDefault("TagsName")?.ToString() ?? "")
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .Contains(requestData.Tag, StringComparer.OrdinalIgnoreCase));
                }

                // filtersInMemory was set from the same four checks as the filters above, so
                // paging here happens exactly when at least one filter was applied.
                if (filtersInMemory)
                {
                    // The filtered rows are materialized into a list, wrapped in a COURSES_LOADED
                    // result and paged by the ApplySettings action using only the requested Page
                    // and PageSize; ordering already came from the database query.
                    var paged = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().ApplySettings,
                        Data = new ApplySettingsModel
                        {
                            SelectSettings = new SelectSettings { PageSize = requestData?.PageSize ?? -1, Page = requestData?.Page ?? -1 },
                            Result = SuccessCodes.Get().CoursesPlugin().COURSES_LOADED.GetAPIResult(filtered.ToList())
                        }
                    });
                    // If the paged Data is not a List<Dictionary<string, object>>, the page is
                    // treated as empty, and the returned Meta replaces that of the unpaged
                    // database query.
                    filtered = paged.Data as List<Dictionary<string, object>> ?? [];
                    result.Meta = paged.Meta;
                }

                // ResponseType defaults to "complete" and is compared ignoring case in
                // MapToPublishedCourses; any other value gives the outline shape.
                var finalData = await MapToPublishedCourses(
                    filtered.ToList(),
                    requestData?.ResponseType ?? "complete"
                );

                return SuccessCodes.Get().CoursesPlugin().COURSES_LOADED.GetAPIResult(
                    finalData,
                    result.Meta
                );
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                    $"Failed to fetch published courses: {e.Message}");
            }
        }

        /// <summary>
        /// Returns one published course, found by Id or, when Id is empty, by Slug. A null model
        /// gives DATA_NOT_VALID, and an empty Id with a blank Slug gives COURSE_NOT_FOUND; neither
        /// reaches the database.
        /// </summary>
        public async Task<APIResult> GetPublishedCourseById(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetPublishedCourseByIdModel>(obj);

            if (requestData == null)
                return ErrorCodes.Get().CoursesPlugin().DATA_NOT_VALID.GetAPIResult();

            if (requestData.Id == Guid.Empty && string.IsNullOrWhiteSpace(requestData.Slug))
                return ErrorCodes.Get().CoursesPlugin().COURSE_NOT_FOUND.GetAPIResult();

            // The second condition is chosen by Id, so a non-empty Id is used even when a Slug is
            // also given. The Slug is compared exactly as sent, without the hyphen normalization
            // that UpdateCourseCategory and CreateCourseTag apply.
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_COURSES_COURSES",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem {
                            Name = "CourseStatus",
                            Condition = AttributeCondition.Equal,
                            Value = "published"
                        },
                        requestData.Id != Guid.Empty
                            ? new DatabaseQuerySearchItem {
                                Name = "Id",
                                Condition = AttributeCondition.Equal,
                                Value = requestData.Id
                              }
                            : new DatabaseQuerySearchItem {
                                Name = "Slug",
                                Condition = AttributeCondition.Equal,
                                Value = requestData.Slug!
                              }
                    }
                }
            };

            var result = await _componentContext.Actions.RunAction(request);

            // Query failure or non-enumerable data is reported as COURSE_NOT_FOUND rather than
            // passing the database result through, unlike the list methods.
            if (!result.Success || result.Data is not IEnumerable<object> records)
                return ErrorCodes.Get().CoursesPlugin().COURSE_NOT_FOUND.GetAPIResult();

            // The records are materialized once so the emptiness check and ProcessCourses see the
            // same rows.
            var list = records.ToList();
            if (!list.Any())
                return ErrorCodes.Get().CoursesPlugin().COURSE_NOT_FOUND.GetAPIResult();

            // If the query matches more than one course, only the first processed row is kept, and
            // it is always mapped in the complete shape.
            var processed = (await ProcessCourses(list)).First();

            var finalData = await MapToPublishedCourses(
                new List<Dictionary<string, object>> { processed },
                "complete"
            );

            // The single mapped object is returned as Data, not a one-element list.
            return SuccessCodes.Get().CoursesPlugin().COURSES_LOADED.GetAPIResult(
                finalData.First(),
                result.Meta
            );
        }
        /// <summary>
        /// Turns processed course rows into anonymous response objects, one per input row and in
        /// the same order. Only a ResponseType equal to "complete", ignoring case, selects the
        /// complete shape; any other value, such as "outline", gives the short one. Both shapes
        /// read fields with GetValueOrDefault, so a missing key yields null rather than an error.
        /// </summary>
        private async Task<List<object>> MapToPublishedCourses(
        List<Dictionary<string, object>> courses,
        string responseType)
        {
            var result = new List<object>();

            bool isComplete = responseType.Equals("complete", StringComparison.OrdinalIgnoreCase);

            var sections = new List<Dictionary<string, object>>();
            var lessons = new List<Dictionary<string, object>>();
            var instructors = new List<Dictionary<string, object>>();
            var courseInstructors = new List<Dictionary<string, object>>();
            var users = new List<Dictionary<string, object>>();
            // The complete shape loads the sections, lessons, instructors, users and
            // course-instructor collections in full, with no filter, once per call. Every course
            // in the batch then picks its own rows from these shared lists in BuildCurriculum and
            // BuildInstructors. The outline shape skips all five queries.
            if (isComplete)
            {
                // Determine Collections For Sections, Lessons, Instructors, Users
                
                var sectionsResult = await _componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest { Action = Actions.Get().Provider().Database().GetRecords, Data = new GetRecordsModel { Collection = "OBROVIK_PLUGIN_COURSES_SECTIONS" } }
                );

                var lessonsResult = await _componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest { Action = Actions.Get().Provider().Database().GetRecords, Data = new GetRecordsModel { Collection = "OBROVIK_PLUGIN_COURSES_LESSONS" } }
                );

                // A result that failed or whose Data is not a List<Dictionary<string, object>>
                // becomes an empty list instead of stopping the mapping; the same holds for the
                // three lists below.
                sections = sectionsResult.Data as List<Dictionary<string, object>> ?? new();
                lessons = lessonsResult.Data as List<Dictionary<string, object>> ?? new();
                // single requests
                var instructorsResult = await _componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest { Action = Actions.Get().Provider().Database().GetRecords, Data = new GetRecordsModel { Collection = "OBROVIK_PLUGIN_COURSES_INSTRUCTORS" } }
                );

                var usersResult = await _componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest { Action = Actions.Get().Provider().Database().GetRecords, Data = new GetRecordsModel { Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS" } }
                );

                var courseInstructorResult = await _componentContext.Actions.RunAction(
                    new TalteRexComponentActionRequest { Action = Actions.Get().Provider().Database().GetRecords, Data = new GetRecordsModel { Collection = "OBROVIK_PLUGIN_COURSES_COURSE_INSTRUCTORS" } }
                );

                instructors = instructorsResult.Data as List<Dictionary<string, object>> ?? new();
                users = usersResult.Data as List<Dictionary<string, object>> ?? new();
                courseInstructors = courseInstructorResult.Data as List<Dictionary<string, object>> ?? new();
            }

            foreach (var course in courses)
            {
                var id = course.GetValueOrDefault("Id");
                var courseCode = course.GetValueOrDefault("CourseCode");
                var type = course.GetValueOrDefault("CourseTypeName");
                var title = course.GetValueOrDefault("Title");
                var slug = course.GetValueOrDefault("Slug");
                var subtitle = course.GetValueOrDefault("Subtitle");
                var country = course.GetValueOrDefault("Country");
                // The outline shape keeps identity, thumbnail, cost, categories, tags, status and
                // dates. It leaves out description, curriculum, instructors, SEO and details.
                if (!isComplete)
                {

                    var outlined = new
                    {
                        Id = id,
                        Type = type,
                        Title = title,
                        Slug = slug,
                        Subtitle = subtitle,
                        Country = country,
                        LastUpdated = course.GetValueOrDefault("LastUpdatedOn"),
                        PublishedAt = course.GetValueOrDefault("PublishedAt"),
                        Media = new
                        {
                            Thumbnail = new
                            {
                                Url = course.GetValueOrDefault("ThumbnailURL"),
                                Alt = course.GetValueOrDefault("ThumbnailAlt")
                            }
                        },
                        Cost = new
                        {
                            Amount = course.GetValueOrDefault("Price"),
                            CurrencyCode = course.GetValueOrDefault("Currency"),
                            DiscountedAmount = course.GetValueOrDefault("DiscountPrice"),
                            IsFree = course.GetValueOrDefault("IsFree")
                        },
                        Tags = new
                        {
                            Categories = SplitToList(course.GetValueOrDefault("CategoriesName")),
                            Tags = SplitToList(course.GetValueOrDefault("TagsName"))
                        },
                        Status = course.GetValueOrDefault("CourseStatus")

                    };

                    result.Add(outlined);
                }
                else
                {
                    // The Id is parsed again as a Guid for the lookups. A missing Id falls back to
                    // Guid.Empty, while a non-Guid string makes Guid.Parse throw a
                    // FormatException.
                    var courseId = Guid.Parse(course.GetValueOrDefault("Id")?.ToString() ?? Guid.Empty.ToString());

                    // Stats counts are fixed at zero and the SEO image size is fixed at 1200 by
                    // 630. MetaKeywords splits TagsName on commas and trims each entry, so "a, b"
                    // gives ["a", "b"].
                    var complete = new
                    {
                        Id = id,
                        Type = type,
                        Title = title,
                        Slug = slug,
                        Subtitle = subtitle,
                        Description = course.GetValueOrDefault("Description"),
                        Curriculum = BuildCurriculum(courseId, sections, lessons),
                        Instructors = BuildInstructors(courseId, courseInstructors, instructors, users),
                        Country = country,

                        SEO = new
                        {
                            MetaTitle = course.GetValueOrDefault("MetaTitle"),
                            MetaDescription = course.GetValueOrDefault("MetaDescription"),
                            MetaKeywords = (course.GetValueOrDefault("TagsName")?.ToString() ?? "")
                                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                                .Select(x => x.Trim())
                                .ToList(),
                            CanonicalUrl = course.GetValueOrDefault("CanonicalURL"),
                            Image = new
                            {
                                Url = course.GetValueOrDefault("ThumbnailURL"),
                                Alt = course.GetValueOrDefault("ThumbnailAlt"),
                                Width = 1200,
                                Height = 630
                            }
                        },

                        Details = new
                        {
                            Provider = course.GetValueOrDefault("Provider"),
                            Duration = new
                            {
                                Value = course.GetValueOrDefault("DurationValue"),
                                Unit = course.GetValueOrDefault("DurationUnit")
                            },
                            Credits = course.GetValueOrDefault("Credits"),
                            DifficultyLevel = course.GetValueOrDefault("DifficultyLevel"),
                            Language = course.GetValueOrDefault("Language"),
                            Prerequisites = SplitToList(course.GetValueOrDefault("Prerequisites")),
                            LearningObjectives = SplitToList(course.GetValueOrDefault("LearningObjectives")),
                            TargetAudience = SplitToList(course.GetValueOrDefault("TargetAudience"))
                        },

                        Media = new
                        {
                            Thumbnail = new
                            {
                                Url = course.GetValueOrDefault("ThumbnailURL"),
                                Alt = course.GetValueOrDefault("ThumbnailAlt"),
                            },
                            CoverImage = new
                            {
                                Url = course.GetValueOrDefault("CoverImageURL"),
                                Alt = course.GetValueOrDefault("CoverImageAlt"),
                            },
                            IntroVideo = course.GetValueOrDefault("IntroVideoURL")
                        },

                        Cost = new
                        {
                            Amount = course.GetValueOrDefault("Price"),
                            CurrencyCode = course.GetValueOrDefault("Currency"),
                            DiscountedAmount = course.GetValueOrDefault("DiscountPrice"),
                            IsFree = course.GetValueOrDefault("IsFree")
                        },

                        Stats = new
                        {
                            EnrolledStudents = 0,
                            AverageRating = 0,
                            TotalRatings = 0,
                            Tags = SplitToList(course.GetValueOrDefault("TagsName")),
                            Categories = SplitToList(course.GetValueOrDefault("CategoriesName")),
                            Skills = SplitToList(course.GetValueOrDefault("SkillsName"))
                        },

                        Timeline = new
                        {
                            Created = course.GetValueOrDefault("CreatedOn"),
                            LastUpdated = course.GetValueOrDefault("LastUpdatedOn"),
                            PublishedAt = course.GetValueOrDefault("PublishedAt"),
                            StartDate = course.GetValueOrDefault("StartDate"),
                            EndDate = course.GetValueOrDefault("EndDate")
                        },

                        Status = course.GetValueOrDefault("CourseStatus")
                    };

                    result.Add(complete);
                }
            }

            // Callers pass a list and read the result either whole or by First, so an empty input
            // gives an empty list.
            return result;
        }
    }
}
