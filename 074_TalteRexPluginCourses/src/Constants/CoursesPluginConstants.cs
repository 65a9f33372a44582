/*
 * Holds one string constant per course entity: categories, tags, skills, courses, types,
 * instructors, sections, lessons, resources, enrollments, progress, reviews, slides, quizzes and
 * wishlists, each sharing the plugin's upper-case prefix. Being const, the values are copied into
 * calling assemblies at compile time, so a change reaches only code rebuilt against it.
 */
namespace TalteRex.Plugin.Courses.Constants
{
    public class CoursesPluginConstants
    {
        public const string Categories = "OBROVIK_PLUGIN_COURSES_CATEGORIES";
public const string Tags = "OBROVIK_PLUGIN_COURSES_TAGS";
public const string Skills = "OBROVIK_PLUGIN_COURSES_SKILLS";
public const string Courses = "OBROVIK_PLUGIN_COURSES_COURSES";
public const string Types = "OBROVIK_PLUGIN_COURSES_TYPES";
public const string Instructors = "OBROVIK_PLUGIN_COURSES_INSTRUCTORS";
public const string CourseInstructors = "OBROVIK_PLUGIN_COURSES_COURSE_INSTRUCTORS";
public const string Sections = "OBROVIK_PLUGIN_COURSES_SECTIONS";
public const string Lessons = "OBROVIK_PLUGIN_COURSES_LESSONS";
public const string LessonResources = "OBROVIK_PLUGIN_COURSES_LESSON_RESOURCES";
public const string UserEnrollments = "OBROVIK_PLUGIN_COURSES_USER_ENROLLMENTS";
public const string UserLessonProgress = "OBROVIK_PLUGIN_COURSES_USER_LESSON_PROGRESS";
public const string CourseReviews = "OBROVIK_PLUGIN_COURSES_COURSE_REVIEWS";
public const string LessonSlides = "OBROVIK_PLUGIN_COURSES_LESSON_SLIDES";
public const string LessonQuizzes = "OBROVIK_PLUGIN_COURSES_LESSON_QUIZZES";
/// <summary>
/// Users is the only value outside the plugin prefix; it carries a provider-authentication prefix
/// instead.
/// </summary>
public const string Users = "OBROVIK_PROVIDER_AUTHENTICATION_USERS";
  public const string CoursesWishlists = "OBROVIK_PLUGIN_COURSES_WISHLISTS";
    }
}
