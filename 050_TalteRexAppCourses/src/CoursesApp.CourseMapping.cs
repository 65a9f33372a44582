/*
 * Maps raw course records, each a string-keyed dictionary, into anonymous objects shaped for
 * public catalogue responses. MapToPublishedCourses picks one of two shapes by responseType. The
 * summary shape needs only ratings. The full shape first loads every section, lesson, instructor,
 * course-instructor link, instructor user and profile picture URL in one pass, then selects each
 * course's share in memory. BuildCurriculum does that selection for sections and lessons, keeps
 * only published ones and returns a lesson total through an out parameter. The output has one
 * entry per input record, in input order.
 */
using TalteRex.App.Courses.Helpers;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;

namespace TalteRex.App.Courses;

public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    // ================================================================
    // COURSES
    // ================================================================

    private async Task<List<object>> MapToPublishedCourses(List<Dictionary<string, object?>> courses, string responseType = "", bool includeCurriculum = true)
    {
        // Holds one anonymous object per input record, in input order. An empty courses list
        // yields an empty result, though the ratings lookup still runs.
        var result = new List<object>();

        // Only a case-insensitive match of "complete" selects the full shape, and any other value
        // gives the summary shape. A null responseType throws, because Equals is called on it.
        bool isComplete = responseType.Equals("complete", StringComparison.OrdinalIgnoreCase);

        // Load all related data once, avoiding N+1 queries
        // when the courses listing returns many rows.
        List<Dictionary<string, object?>> sections = new();
        List<Dictionary<string, object?>> lessons = new();
        List<Dictionary<string, object?>> instructors = new();
        List<Dictionary<string, object?>> courseInstructors = new();
        List<Dictionary<string, object?>> users = new();
        // In summary mode these lists and the map stay empty, since only the complete branch below
        // fills them and only that branch reads them.
        Dictionary<string, string?> profilePictureUrls = new();

        // Ratings are loaded in both modes because both shapes expose average and total. The
        // lookup is keyed by the course Id as a string.
        var ratings = await GetCourseRatings();

        if (isComplete)
        {
            // Each collection is fetched whole, with no course filter, so the cost grows with the
            // catalogue rather than with the number of courses passed in. Per-course selection
            // happens later in memory.
            var sectionsResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel { Collection = "OBROVIK_APP_COURSES_SECTIONS" }
            });
            var lessonsResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel { Collection = "OBROVIK_APP_COURSES_LESSONS" }
            });
            // A result whose Data is not a list of dictionaries, including null, falls back to an
            // empty list. A failed load then yields courses with an empty curriculum rather than
            // an exception here.
            sections = sectionsResult.Data as List<Dictionary<string, object?>> ?? new();
            lessons = lessonsResult.Data as List<Dictionary<string, object?>> ?? new();

            var instructorsResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel { Collection = "OBROVIK_APP_COURSES_INSTRUCTORS" }
            });

            var courseInstructorResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel { Collection = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS" }
            });
            instructors = instructorsResult.Data as List<Dictionary<string, object?>> ?? new();
            // Users are looked up from each instructor's UserId, so instructors must be loaded
            // before this call. An instructor without a UserId contributes a null to the id
            // sequence.
            users = await ExtractFilteredUsers(instructors.Select(i => i.GetValueOrDefault("UserId")?.ToString()));
            courseInstructors = courseInstructorResult.Data as List<Dictionary<string, object?>> ?? new();
            // Like the users list, this map is built once for all instructors and shared by every
            // course's BuildInstructors call.
            profilePictureUrls = await GetInstructorProfilePictureUrls(instructors);
        }

        foreach (var course in courses)
        {
            var courseId = course.GetValueOrDefault("Id");
            var courseCode = course.GetValueOrDefault("CourseCode");
            var courseType = course.GetValueOrDefault("CourseTypeName");
            var title = course.GetValueOrDefault("Title");
            var slug = course.GetValueOrDefault("Slug");
            var subtitle = course.GetValueOrDefault("Subtitle");
            var country = course.GetValueOrDefault("Country");
            // Country is passed to CountryList.Split as a string or null. Both shapes expose the
            // raw value alongside the split names.
            var countryNames = CountryList.Split(country?.ToString());

            // The success flag is discarded. A course with no rating entry, or a missing Id mapped
            // to an empty key, keeps the default value of the out variable, and Average and Total
            // are read from that.
            ratings.TryGetValue(courseId?.ToString() ?? "", out var rating);

            // The summary shape carries listing data only: identity, thumbnail, pricing and
            // rating. It also includes CreditDiscountPrice, which the complete shape leaves out.
            if (!isComplete)
            {
                result.Add(new
                {
                    Id = courseId,
                    CourseCode = courseCode,
                    CourseType = courseType,
                    Title = title,
                    Slug = slug,
                    Subtitle = subtitle,
                    Country = country,
                    CountryNames = countryNames,
                    LastUpdatedOn = course.GetValueOrDefault("LastUpdatedOn"),
                    PublishedAt = course.GetValueOrDefault("PublishedAt"),
                    Media = new
                    {
                        Thumbnail = new
                        {
                            Id = GetMediaId(course, "ThumbnailId"),
                            URL = course.GetValueOrDefault("ThumbnailURL"),
                            Alt = course.GetValueOrDefault("ThumbnailAlt")
                        }
                    },
                    Monetization = new
                    {
                        CreditPrice = course.GetValueOrDefault("CreditPrice"),
                        CreditDiscountPrice = course.GetValueOrDefault("CreditDiscountPrice"),
                        WalletCode = course.GetValueOrDefault("WalletCode"),
                        IsFree = course.GetValueOrDefault("IsFree"),
                        Price = course.GetValueOrDefault("Price"),
                        Currency = course.GetValueOrDefault("Currency"),
                        DiscountPrice = course.GetValueOrDefault("DiscountPrice"),
                        StripeProductId = course.GetValueOrDefault("StripeProductId"),
                        StripePriceId = course.GetValueOrDefault("StripePriceId")
                    },
                    Rating = new
                    {
                        AverageRating = rating.Average,
                        TotalRating = rating.Total,
                        Categories = SplitToList(course.GetValueOrDefault("CategoriesName")),
                        Tags = SplitToList(course.GetValueOrDefault("TagsName"))
                    },
                    CourseStatus = course.GetValueOrDefault("CourseStatus")
                });
            }
            else
            {
                // A missing Id falls back to Guid.Empty, which matches no section. An Id that is
                // present but not a valid Guid makes Guid.Parse throw and stops the whole mapping.
                var id = Guid.Parse(course.GetValueOrDefault("Id")?.ToString() ?? Guid.Empty.ToString());
                // The curriculum is always built, even when includeCurriculum is false, because
                // SectionsCount and LessonsCount come from it.
                var curriculum = BuildCurriculum(id, sections, lessons, out var lessonCount);
                // With includeCurriculum false the Curriculum property is null while the counts
                // stay filled. MetaKeywords splits TagsName on commas and trims, so "a, b,,c"
                // gives a, b and c. The SEO thumbnail size is fixed rather than read from the
                // record, and EnrollmentCount is always 0.
                result.Add(new
                {
                    Id = courseId,
                    CourseCode = courseCode,
                    CourseType = courseType,
                    Title = title,
                    Slug = slug,
                    Subtitle = subtitle,
                    Description = course.GetValueOrDefault("Description"),
                    Curriculum = includeCurriculum ? curriculum : null,
                    SectionsCount = curriculum.Count,
                    LessonsCount = lessonCount,
                    Instructors = BuildInstructors(id, courseInstructors, instructors, users, profilePictureUrls),
                    Country = country,
                    CountryNames = countryNames,
                    Seo = new
                    {
                        MetaTitle = course.GetValueOrDefault("MetaTitle"),
                        MetaDescription = course.GetValueOrDefault("MetaDescription"),
                        MetaKeywords = (course.GetValueOrDefault("TagsName")?.ToString() ?? "")
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(x => x.Trim())
                            .ToList(),
                        CanonicalURL = course.GetValueOrDefault("CanonicalURL"),
                        Thumbnail = new
                        {
                            URL = course.GetValueOrDefault("ThumbnailURL"),
                            Alt = course.GetValueOrDefault("ThumbnailAlt"),
                            Width = 1200,
                            Height = 630
                        }
                    },
                    Access = new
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
                        HasCertificate = GetRecordBool(course, "HasCertificate"),
                        IsFeatured = GetRecordBool(course, "IsFeatured"),
                        Prerequisites = SplitToList(course.GetValueOrDefault("Prerequisites")),
                        LearningObjectives = SplitToList(course.GetValueOrDefault("LearningObjectives")),
                        TargetAudience = SplitToList(course.GetValueOrDefault("TargetAudience")),
                        FAQs = ParseFaqs(course.GetValueOrDefault("Faqs"))
                    },
                    Media = new
                    {
                        Thumbnail = new
                        {
                            Id = GetMediaId(course, "ThumbnailId"),
                            URL = course.GetValueOrDefault("ThumbnailURL"),
                            Alt = course.GetValueOrDefault("ThumbnailAlt")
                        },
                        CoverImage = new
                        {
                            Id = GetMediaId(course, "CoverImageId"),
                            URL = course.GetValueOrDefault("CoverImageURL"),
                            Alt = course.GetValueOrDefault("CoverImageAlt")
                        },
                        IntroVideo = new
                        {
                            MediaId = GetMediaId(course, "IntroVideoId"),
                            URL = course.GetValueOrDefault("IntroVideoURL")
                        }
                    },
                    Monetization = new
                    {
                        CreditPrice = course.GetValueOrDefault("CreditPrice"),
                        WalletCode = course.GetValueOrDefault("WalletCode"),
                        IsFree = course.GetValueOrDefault("IsFree"),
                        Price = course.GetValueOrDefault("Price"),
                        Currency = course.GetValueOrDefault("Currency"),
                        DiscountPrice = course.GetValueOrDefault("DiscountPrice"),
                        StripeProductId = course.GetValueOrDefault("StripeProductId"),
                        StripePriceId = course.GetValueOrDefault("StripePriceId")
                    },
                    Rating = new
                    {
                        EnrollmentCount = 0,
                        AverageRating = rating.Average,
                        TotalRating = rating.Total,
                        Categories = SplitToList(course.GetValueOrDefault("CategoriesName")),
                        Tags = SplitToList(course.GetValueOrDefault("TagsName")),
                        Skills = SplitToList(course.GetValueOrDefault("SkillsName"))
                    },
                    Dates = new
                    {
                        CreatedOn = course.GetValueOrDefault("CreatedOn"),
                        LastUpdatedOn = course.GetValueOrDefault("LastUpdatedOn"),
                        PublishedAt = course.GetValueOrDefault("PublishedAt"),
                        StartDate = course.GetValueOrDefault("StartDate"),
                        EndDate = course.GetValueOrDefault("EndDate")
                    },
                    CourseStatus = course.GetValueOrDefault("CourseStatus")
                });
            }
        }

        // Result order matches the input order of courses; nothing here sorts them or filters them
        // by status.
        return result;
    }

    /// <summary>
    /// Takes sections and lessons as object sequences and keeps only items that are string-keyed
    /// dictionaries, so anything else is skipped without error.
    /// </summary>
    private static List<object> BuildCurriculum(Guid courseId, IEnumerable<object> sections, IEnumerable<object> lessons, out int lessonCount)
    {
        // Must be assigned before any return because it is an out parameter. It ends as the total
        // of published lessons inside this course's published sections.
        lessonCount = 0;

        // A section belongs to the course when its Course value, as a string, equals
        // courseId.ToString(), the lowercase hyphenated Guid form. The comparison is exact and
        // case-sensitive. Sections keep their source order and are not sorted here. The query is
        // lazy and is enumerated once, by the loop.
        var courseSections = sections
            .OfType<Dictionary<string, object?>>()
            .Where(s => s.GetValueOrDefault("Course")?.ToString() == courseId.ToString() &&
                        s.GetValueOrDefault("ContentStatus")?.ToString() == "published");

        // Lessons are not filtered by course; they are tied to it only through their Section
        // value. The list is materialized because it is scanned once per section.
        var courseLessons = lessons
            .OfType<Dictionary<string, object?>>()
            .Where(l => l.GetValueOrDefault("ContentStatus")?.ToString() == "published")
            .ToList();

        var curriculum = new List<object>();

        foreach (var section in courseSections)
        {
            var sectionId = section.GetValueOrDefault("Id")?.ToString();
            // Lessons are ordered by SortOrder converted to int, with a missing value treated as
            // 0. For SortOrder values 3, null and 1 the order is null, 1, 3. A value
            // Convert.ToInt32 cannot convert throws. A lesson whose Section matches no published
            // section never appears.
            var sectionLessons = courseLessons
                .Where(l => l.GetValueOrDefault("Section")?.ToString() == sectionId)
                .OrderBy(l => Convert.ToInt32(l.GetValueOrDefault("SortOrder") ?? 0))
                .Select(l => new
                {
                    Id = l.GetValueOrDefault("Id"),
                    Title = l.GetValueOrDefault("Title"),
                    LessonType = l.GetValueOrDefault("LessonType"),
                    ContentURL = l.GetValueOrDefault("ContentURL"),
                    DurationMinutes = l.GetValueOrDefault("DurationMinutes"),
                    SortOrder = l.GetValueOrDefault("SortOrder"),
                    IsFree = l.GetValueOrDefault("IsFree"),
                    IsRequired = l.GetValueOrDefault("IsRequired"),
                    HasAudio = l.GetValueOrDefault("HasAudio"),
                    AudioId = l.GetValueOrDefault("AudioId")
                })
                .ToList();

            // For example, two published sections holding 4 and 3 published lessons give
            // lessonCount 7, while the caller's SectionsCount is 2.
            lessonCount += sectionLessons.Count;

            curriculum.Add(new
            {
                Id = section.GetValueOrDefault("Id"),
                Title = section.GetValueOrDefault("Title"),
                Description = section.GetValueOrDefault("Description"),
                SortOrder = section.GetValueOrDefault("SortOrder"),
                TotalDurationMinutes = section.GetValueOrDefault("TotalDurationMinutes"),
                Lessons = sectionLessons
            });
        }

        // Empty when the course has no published sections, in which case lessonCount stays 0.
        return curriculum;
    }
}
