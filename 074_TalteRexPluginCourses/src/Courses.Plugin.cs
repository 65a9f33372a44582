/*
 * Defines the string identifiers for the courses plugin's operations and a way to reach them from
 * a ProviderActions value. CoursesPluginActions has one public string field per operation. The
 * fields are grouped by entity: categories, tags, skills, types, courses, instructors, sections,
 * lessons, lesson resources, enrollments, lesson progress, reviews, slides, quizzes and wishlists.
 * Every value begins with the same plugin prefix. The Courses extension method builds a fresh
 * CoursesPluginActions on each call, so code holding a ProviderActions reads these values by
 * calling Courses() first. The CoursesPlugin part declared here adds nothing beyond its base
 * class.
 */
using System;
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Courses
{
    public partial class CoursesPlugin: TalteRexPluginBase
    {
    }

    /// <summary>
    /// The fields are ordinary mutable instance fields set by initializers at construction, not
    /// const. They cannot serve as switch case labels or attribute arguments, and an assignment
    /// affects only the instance it is made on.
    /// </summary>
    public class CoursesPluginActions
    {
        /// <summary>
        /// Stands outside the entity groups below; its value refers to users rather than to a
        /// course-related entity.
        /// </summary>
        public string GetUsersList = "OBROVIK_PLUGIN_COURSES_GET_USERS_LIST";

        // Course Category Actions
        public string CreateCourseCategory = "OBROVIK_PLUGIN_COURSES_CREATE_COURSE_CATEGORY";
        /// <summary>
        /// Most groups repeat one shape: a plural Get for listing, a ById lookup, Create, Update
        /// and a Delete whose field name and value are both plural.
        /// </summary>
        public string GetCourseCategories = "OBROVIK_PLUGIN_COURSES_GET_COURSE_CATEGORIES";
        public string GetCourseCategoryById = "OBROVIK_PLUGIN_COURSES_GET_COURSE_CATEGORY_BY_ID";
        public string UpdateCourseCategory = "OBROVIK_PLUGIN_COURSES_UPDATE_COURSE_CATEGORY";
        public string DeleteCourseCategories = "OBROVIK_PLUGIN_COURSES_DELETE_COURSE_CATEGORIES";

        // Course Tag Actions
        public string CreateCourseTag = "OBROVIK_PLUGIN_COURSES_CREATE_COURSE_TAG";
        public string GetCourseTags = "OBROVIK_PLUGIN_COURSES_GET_COURSE_TAGS";
        public string GetCourseTagById = "OBROVIK_PLUGIN_COURSES_GET_COURSE_TAG_BY_ID";
        public string UpdateCourseTag = "OBROVIK_PLUGIN_COURSES_UPDATE_COURSE_TAG";
        public string DeleteCourseTags = "OBROVIK_PLUGIN_COURSES_DELETE_COURSE_TAGS";

        // Course Skill Actions
        public string GetCourseSkills = "OBROVIK_PLUGIN_COURSES_GET_COURSE_SKILLS";
        public string GetCourseSkillById = "OBROVIK_PLUGIN_COURSES_GET_COURSE_SKILL_BY_ID";
        public string CreateCourseSkill = "OBROVIK_PLUGIN_COURSES_CREATE_COURSE_SKILL";
        public string UpdateCourseSkill = "OBROVIK_PLUGIN_COURSES_UPDATE_COURSE_SKILL";
        public string DeleteCourseSkills = "OBROVIK_PLUGIN_COURSES_DELETE_COURSE_SKILLS";

        // Course Type Actions
        public string GetCourseTypes = "OBROVIK_PLUGIN_COURSES_GET_COURSE_TYPES";
        public string GetCourseTypeById = "OBROVIK_PLUGIN_COURSES_GET_COURSE_TYPE_BY_ID";
        public string CreateCourseType = "OBROVIK_PLUGIN_COURSES_CREATE_COURSE_TYPE";
        public string UpdateCourseType = "OBROVIK_PLUGIN_COURSES_UPDATE_COURSE_TYPE";
        public string DeleteCourseTypes = "OBROVIK_PLUGIN_COURSES_DELETE_COURSE_TYPES";

        // Course Actions
        public string CreateCourse = "OBROVIK_PLUGIN_COURSES_CREATE_COURSE";
        public string GetCourses = "OBROVIK_PLUGIN_COURSES_GET_COURSES";
        /// <summary>
        /// Field order has no effect on the values, since each field gets its own initializer; the
        /// slug lookup placed after DeleteCourses is as valid as one placed beside GetCourseById.
        /// </summary>
        public string GetCourseById = "OBROVIK_PLUGIN_COURSES_GET_COURSE_BY_ID";
        public string UpdateCourse = "OBROVIK_PLUGIN_COURSES_UPDATE_COURSE";
        public string DeleteCourses = "OBROVIK_PLUGIN_COURSES_DELETE_COURSES";
        public string GetCourseBySlug = "OBROVIK_PLUGIN_COURSES_GET_COURSE_BY_SLUG";

        // Instructor Actions
        public string CreateInstructor = "OBROVIK_PLUGIN_COURSES_CREATE_INSTRUCTOR";
        public string UpdateInstructor = "OBROVIK_PLUGIN_COURSES_UPDATE_INSTRUCTOR";
        public string DeleteInstructors = "OBROVIK_PLUGIN_COURSES_DELETE_INSTRUCTORS";
        public string GetInstructors = "OBROVIK_PLUGIN_COURSES_GET_INSTRUCTORS";
        public string GetInstructorById = "OBROVIK_PLUGIN_COURSES_GET_INSTRUCTOR_BY_ID";
        /// <summary>
        /// Besides plain instructor CRUD, this group links instructors to courses: assign one, list
        /// a course's instructors, remove one link, or remove all of an instructor's course links.
        /// </summary>
        public string AssignInstructorToCourse = "OBROVIK_PLUGIN_COURSES_ASSIGN_INSTRUCTOR_TO_COURSE";
        public string GetCourseInstructors = "OBROVIK_PLUGIN_COURSES_GET_COURSE_INSTRUCTORS";
        public string RemoveCourseInstructor = "OBROVIK_PLUGIN_COURSES_REMOVE_COURSE_INSTRUCTOR";
        public string RemoveAllInstructorCourses = "OBROVIK_PLUGIN_COURSES_REMOVE_ALL_INSTRUCTOR_COURSES";

        // Section Actions
        public string GetSections = "OBROVIK_PLUGIN_COURSES_GET_SECTIONS";
        public string GetSectionById = "OBROVIK_PLUGIN_COURSES_GET_SECTION_BY_ID";
        public string CreateSection = "OBROVIK_PLUGIN_COURSES_CREATE_SECTION";
        public string UpdateSection = "OBROVIK_PLUGIN_COURSES_UPDATE_SECTION";
        public string DeleteSections = "OBROVIK_PLUGIN_COURSES_DELETE_SECTIONS";

        // Lesson Actions
        public string GetLessons = "OBROVIK_PLUGIN_COURSES_GET_LESSONS";
        public string GetLessonById = "OBROVIK_PLUGIN_COURSES_GET_LESSON_BY_ID";
        public string CreateLesson = "OBROVIK_PLUGIN_COURSES_CREATE_LESSON";
        public string UpdateLesson = "OBROVIK_PLUGIN_COURSES_UPDATE_LESSON";
        public string DeleteLessons = "OBROVIK_PLUGIN_COURSES_DELETE_LESSONS";

        // Lesson Resource Actions
        public string GetLessonResources = "OBROVIK_PLUGIN_COURSES_GET_LESSON_RESOURCES";
        public string GetLessonResourceById = "OBROVIK_PLUGIN_COURSES_GET_LESSON_RESOURCE_BY_ID";
        public string CreateLessonResource = "OBROVIK_PLUGIN_COURSES_CREATE_LESSON_RESOURCE";
        public string UpdateLessonResource = "OBROVIK_PLUGIN_COURSES_UPDATE_LESSON_RESOURCE";
        public string DeleteLessonResources = "OBROVIK_PLUGIN_COURSES_DELETE_LESSON_RESOURCES";
        public string GetLessonResourcesByLessonId = "OBROVIK_PLUGIN_COURSES_GET_LESSON_RESOURCE_BY_LESSON_ID";

        // UserEnrollment Actions
        public string GetUserEnrollments = "OBROVIK_PLUGIN_COURSES_GET_USER_ENROLLMENTS";
        public string GetUserEnrollmentById = "OBROVIK_PLUGIN_COURSES_GET_USER_ENROLLMENT_BY_ID";
        public string CreateUserEnrollment = "OBROVIK_PLUGIN_COURSES_CREATE_USER_ENROLLMENT";
        public string UpdateUserEnrollment = "OBROVIK_PLUGIN_COURSES_UPDATE_USER_ENROLLMENT";
        public string DeleteUserEnrollments = "OBROVIK_PLUGIN_COURSES_DELETE_USER_ENROLLMENTS";
        /// <summary>
        /// The value of GetUserEnrollments is a leading substring of this one. Matching on prefixes
        /// or with Contains would confuse the two, so comparisons must use the full value.
        /// </summary>
        public string GetUserEnrollmentsByUser = "OBROVIK_PLUGIN_COURSES_GET_USER_ENROLLMENTS_BY_USER";

        // User Lesson Progress Actions
        public string GetUserLessonProgress = "OBROVIK_PLUGIN_COURSES_GET_USER_LESSON_PROGRESS";
        public string GetUserLessonProgressById = "OBROVIK_PLUGIN_COURSES_GET_USER_LESSON_PROGRESS_BY_ID";
        public string GetUserLessonProgressByUser = "OBROVIK_PLUGIN_COURSES_GET_USER_LESSON_PROGRESS_BY_USER";
        public string CreateUserLessonProgress = "OBROVIK_PLUGIN_COURSES_CREATE_USER_LESSON_PROGRESS";
        public string UpdateUserLessonProgress = "OBROVIK_PLUGIN_COURSES_UPDATE_USER_LESSON_PROGRESS";
        /// <summary>
        /// Unlike the other delete identifiers, this one is singular in both field name and value.
        /// </summary>
        public string DeleteUserLessonProgress = "OBROVIK_PLUGIN_COURSES_DELETE_USER_LESSON_PROGRESS";

        // Course Review Actions
        public string CreateCourseReview = "OBROVIK_PLUGIN_COURSES_CREATE_COURSE_REVIEW";
        public string UpdateCourseReview = "OBROVIK_PLUGIN_COURSES_UPDATE_COURSE_REVIEW";
        public string DeleteCourseReviews = "OBROVIK_PLUGIN_COURSES_DELETE_COURSE_REVIEWS";
        public string GetCourseReviewsByCourse = "OBROVIK_PLUGIN_COURSES_GET_COURSE_REVIEWS_BY_COURSE";
        public string GetCourseReviewById = "OBROVIK_PLUGIN_COURSES_GET_COURSE_REVIEW_BY_ID";

        // Course Active Actions
        public string GetActiveCourses = "OBROVIK_PLUGIN_COURSES_GET_ACTIVE_COURSES";
        /// <summary>
        /// This group mixes filtered course queries by status, category, tags, country, type and
        /// recency with per-course lesson and section lookups.
        /// </summary>
        public string GetPublishedCourses = "OBROVIK_PLUGIN_COURSES_GET_PUBLISHED_COURSES";
        public string GetPublishedCourseById = "OBROVIK_PLUGIN_COURSES_GET_PUBLISHED_COURSE_BY_ID";
        public string GetCoursesByCategory = "OBROVIK_PLUGIN_COURSES_GET_COURSES_BY_CATEGORY";
        public string GetCoursesByTags = "OBROVIK_PLUGIN_COURSES_GET_COURSES_BY_TAGS";
        public string GetCoursesByCountry = "OBROVIK_PLUGIN_COURSES_GET_COURSES_BY_COUNTRY";
        public string GetCoursesByCourseType = "OBROVIK_PLUGIN_COURSES_GET_COURSES_BY_COURSE_TYPE";
        public string GetLatestCourses = "OBROVIK_PLUGIN_COURSES_GET_LATEST_COURSES";
        public string GetLessonsByCourseId = "OBROVIK_PLUGIN_COURSES_GET_LESSONS_BY_COURSE_ID";
        public string GetSectionsByCourseId = "OBROVIK_PLUGIN_COURSES_GET_SECTIONS_BY_COURSE_ID";
        /// <summary>
        /// The only identifier in this group whose name does not start with Get.
        /// </summary>
        public string ChangeLeadInstructor = "OBROVIK_PLUGIN_COURSES_CHANGE_LEAD_INSTRUCTOR";

        /// <summary>
        /// The slide identifiers have no group heading, but they follow the same set as the quiz
        /// group: list, by lesson, by id, delete, delete by lesson, create and update.
        /// </summary>
        public string GetLessonSlides = "OBROVIK_PLUGIN_COURSES_GET_LESSON_SLIDES";
        public string GetLessonSlidesByLessonId = "OBROVIK_PLUGIN_COURSES_GET_LESSON_SLIDES_BY_LESSON_ID";
        public string GetLessonSlideById = "OBROVIK_PLUGIN_COURSES_GET_LESSON_SLIDE_BY_ID";

        public string DeleteLessonSlides = "OBROVIK_PLUGIN_COURSES_DELETE_LESSON_SLIDES";
        /// <summary>
        /// The value of DeleteLessonSlides is a leading substring of this one, for example
        /// "…DELETE_LESSON_SLIDES" versus "…DELETE_LESSON_SLIDES_BY_LESSON_ID". Only a full-string
        /// comparison keeps them apart.
        /// </summary>
        public string DeleteLessonSlidesByLessonId = "OBROVIK_PLUGIN_COURSES_DELETE_LESSON_SLIDES_BY_LESSON_ID";

        public string CreateLessonSlide = "OBROVIK_PLUGIN_COURSES_CREATE_LESSON_SLIDE";
        public string UpdateLessonSlide = "OBROVIK_PLUGIN_COURSES_UPDATE_LESSON_SLIDE";

                // Lesson Quiz Actions
        public string GetLessonQuizzes = "OBROVIK_PLUGIN_COURSES_GET_LESSON_QUIZZES";
        public string GetLessonQuizzesByLessonId = "OBROVIK_PLUGIN_COURSES_GET_LESSON_QUIZZES_BY_LESSON_ID";
        public string GetLessonQuizById = "OBROVIK_PLUGIN_COURSES_GET_LESSON_QUIZ_BY_ID";
        public string DeleteLessonQuizzes = "OBROVIK_PLUGIN_COURSES_DELETE_LESSON_QUIZZES";
        /// <summary>
        /// Same pattern as the slides: the plain DeleteLessonQuizzes value is a leading substring
        /// of this by-lesson variant.
        /// </summary>
        public string DeleteLessonQuizzesByLessonId = "OBROVIK_PLUGIN_COURSES_DELETE_LESSON_QUIZZES_BY_LESSON_ID";
        public string CreateLessonQuiz = "OBROVIK_PLUGIN_COURSES_CREATE_LESSON_QUIZ";
        public string UpdateLessonQuiz = "OBROVIK_PLUGIN_COURSES_UPDATE_LESSON_QUIZ";

        // Lesson Quiz Questions Actions
        public string GetLessonQuizQuestions = "OBROVIK_PLUGIN_COURSES_GET_LESSON_QUIZ_QUESTIONS";

        public string SubmitLessonQuiz = "OBROVIK_PLUGIN_COURSES_SUMBIT_LESSON_QUIZ";

        // WishList Actions
        public string AddCourseToWishlist = "OBROVIK_PLUGIN_COURSES_ADD_COURSE_TO_WISHLIST";
        /// <summary>
        /// Both nouns are plural in the field name and the value, unlike AddCourseToWishlist, which
        /// names a single course and wishlist.
        /// </summary>
        public string RemoveCoursesFromWishlists = "OBROVIK_PLUGIN_COURSES_REMOVE_COURSES_FROM_WISHLISTS";
        public string GetWishlistCourses = "OBROVIK_PLUGIN_COURSES_GET_WISHLIST_COURSES";
        public string GetWishlistsTags = "OBROVIK_PLUGIN_COURSES_GET_WISHLISTS_TAGS";

    }

    /// <summary>
    /// Holds no state; it only carries the extension method that exposes the identifier catalogue.
    /// </summary>
    public static class CoursesPluginActionsExtension
    {
        /// <summary>
        /// Calling this on a null ProviderActions reference does not throw, because extension
        /// methods are static calls and the body never dereferences ev.
        /// </summary>
        public static CoursesPluginActions Courses(this ProviderActions ev)
        {

            // Each call allocates a new instance, so two calls return objects that are not
            // reference-equal, and a field reassigned on one is not seen through the other.
            return new CoursesPluginActions();
        }
    }

}
