/*
 * Defines the Courses plugin's catalogue of error descriptors and a way to reach it from the
 * shared ErrorCodes type. Each field is an ErrorCode whose Code and Message both repeat the
 * field's own name, and whose Type groups it as "Courses" in all but one case. Callers reach the
 * catalogue through the CoursesPlugin extension on an ErrorCodes value. That extension builds a
 * new CoursesPluginErrorCodes, and so a fresh set of ErrorCode objects, on every call. Nothing
 * here is static or kept between calls.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Courses
{
    /// <summary>
    /// The error codes are instance fields, not static ones, so their initializers run once per
    /// instance. Every instance therefore owns its own ErrorCode objects, each with the same
    /// contents as in any other instance.
    /// </summary>
    public class CoursesPluginErrorCodes
    {
        /// <summary>
        /// Code and Message carry the same upper-case token, so a consumer that shows Message shows
        /// the token itself. readonly fixes only which ErrorCode the field points to; whether the
        /// object's properties can still be changed depends on ErrorCode.
        /// </summary>
        public readonly ErrorCode NO_DATA_FOUND = new ErrorCode()
        {
            Code = "NO_DATA_FOUND",
            Message = "NO_DATA_FOUND",
            Type = "Courses"
        };

        /// <summary>
        /// This code and NO_DATA_FOUND are general failures with no entity in their names, unlike
        /// the create, update and delete codes that follow for categories, tags, types and courses.
        /// </summary>
        public readonly ErrorCode DATA_NOT_VALID = new ErrorCode()
        {
            Code = "DATA_NOT_VALID",
            Message = "DATA_NOT_VALID",
            Type = "Courses"
        };


        public readonly ErrorCode COURSE_CATEGORY_CREATION_FAILED = new ErrorCode()
        {
            Code = "COURSE_CATEGORY_CREATION_FAILED",
            Message = "COURSE_CATEGORY_CREATION_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode COURSE_CATEGORY_UPDATE_FAILED = new ErrorCode()
        {
            Code = "COURSE_CATEGORY_UPDATE_FAILED",
            Message = "COURSE_CATEGORY_UPDATE_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode COURSE_CATEGORY_DELETION_FAILED = new ErrorCode()
        {
            Code = "COURSE_CATEGORY_DELETION_FAILED",
            Message = "COURSE_CATEGORY_DELETION_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode COURSE_TAG_DELETION_FAILED = new ErrorCode()
        {
            Code = "COURSE_TAG_DELETION_FAILED",
            Message = "COURSE_TAG_DELETION_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode COURSE_TAG_CREATION_FAILED = new ErrorCode()
        {
            Code = "COURSE_TAG_CREATION_FAILED",
            Message = "COURSE_TAG_CREATION_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode COURSE_TAG_UPDATE_FAILED = new ErrorCode()
        {
            Code = "COURSE_TAG_UPDATE_FAILED",
            Message = "COURSE_TAG_UPDATE_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode COURSE_TYPE_CREATION_FAILED = new ErrorCode()
        {
            Code = "COURSE_TYPE_CREATION_FAILED",
            Message = "COURSE_TYPE_CREATION_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode COURSE_TYPE_UPDATE_FAILED = new ErrorCode()
        {
            Code = "COURSE_TYPE_UPDATE_FAILED",
            Message = "COURSE_TYPE_UPDATE_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode COURSE_TYPE_DELETION_FAILED = new ErrorCode()
        {
            Code = "COURSE_TYPE_DELETION_FAILED",
            Message = "COURSE_TYPE_DELETION_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode COURSE_CREATION_FAILED = new ErrorCode()
        {
            Code = "COURSE_CREATION_FAILED",
            Message = "COURSE_CREATION_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode COURSE_DELETION_FAILED = new ErrorCode()
        {
            Code = "COURSE_DELETION_FAILED",
            Message = "COURSE_DELETION_FAILED",
            Type = "Courses"
        };

        /// <summary>
        /// The not-found codes name the missing entity (course, user, instructor, section, lesson,
        /// category, tags or course type), so a caller can report which lookup came back empty.
        /// </summary>
        public readonly ErrorCode COURSE_NOT_FOUND = new ErrorCode()
        {
            Code = "COURSE_NOT_FOUND",
            Message = "COURSE_NOT_FOUND",
            Type = "Courses"
        };

        /// <summary>
        /// This is the only entry whose Type is "Authentication" instead of "Courses". Any code
        /// that groups or filters errors by Type will place it apart from the rest of this class.
        /// </summary>
        public readonly ErrorCode USER_NOT_FOUND = new ErrorCode()
        {
            Code = "USER_NOT_FOUND",
            Message = "USER_NOT_FOUND",
            Type = "Authentication"
        };

        public readonly ErrorCode COURSE_INSTRUCTOR_ASSIGN_FAILED = new ErrorCode()
        {
            Code = "COURSE_INSTRUCTOR_ASSIGN_FAILED",
            Message = "COURSE_INSTRUCTOR_ASSIGN_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode COURSE_INSTRUCTOR_REMOVE_FAILED = new ErrorCode()
        {
            Code = "COURSE_INSTRUCTOR_REMOVE_FAILED",
            Message = "COURSE_INSTRUCTOR_REMOVE_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode COURSES_REMOVE_FAILED = new ErrorCode()
        {
            Code = "COURSES_REMOVE_FAILED",
            Message = "COURSES_REMOVE_FAILED",
            Type = "Courses"
        };

        /// <summary>
        /// Conflict codes such as this one, USER_ALREADY_ENROLLED and
        /// WISHLIST_COURSE_ALREADY_EXISTS describe a duplicate entry rather than a failed
        /// operation.
        /// </summary>
        public readonly ErrorCode INSTRUCTOR_ALREADY_EXISTS = new ErrorCode()
        {
            Code = "INSTRUCTOR_ALREADY_EXISTS",
            Message = "INSTRUCTOR_ALREADY_EXISTS",
            Type = "Courses"
        };

        public readonly ErrorCode INSTRUCTOR_NOT_FOUND = new ErrorCode()
        {
            Code = "INSTRUCTOR_NOT_FOUND",
            Message = "INSTRUCTOR_NOT_FOUND",
            Type = "Courses"
        };

        public readonly ErrorCode SECTION_NOT_FOUND = new ErrorCode()
        {
            Code = "SECTION_NOT_FOUND",
            Message = "SECTION_NOT_FOUND",
            Type = "Courses"
        };

        public readonly ErrorCode LESSON_NOT_FOUND = new ErrorCode()
        {
            Code = "LESSON_NOT_FOUND",
            Message = "LESSON_NOT_FOUND",
            Type = "Courses"
        };

        public readonly ErrorCode CATEGORY_NOT_FOUND = new ErrorCode()
        {
            Code = "CATEGORY_NOT_FOUND",
            Message = "CATEGORY_NOT_FOUND",
            Type = "Courses"
        };

        public readonly ErrorCode TAGS_NOT_FOUND = new ErrorCode()
        {
            Code = "TAGS_NOT_FOUND",
            Message = "TAGS_NOT_FOUND",
            Type = "Courses"
        };

        public readonly ErrorCode COURSE_TYPE_NOT_FOUND = new ErrorCode()
        {
            Code = "COURSE_TYPE_NOT_FOUND",
            Message = "COURSE_TYPE_NOT_FOUND",
            Type = "Courses"
        };

        public readonly ErrorCode USER_ALREADY_ENROLLED = new ErrorCode()
        {
            Code = "USER_ALREADY_ENROLLED",
            Message = "USER_ALREADY_ENROLLED",
            Type = "Courses"
        };

        public readonly ErrorCode LESSON_SLIDE_CREATION_FAILED = new ErrorCode()
        {
            Code = "LESSON_SLIDE_CREATION_FAILED",
            Message = "LESSON_SLIDE_CREATION_FAILED",
            Type = "Courses"
        };

        /// <summary>
        /// The Code string is the field name exactly, spelling included, so renaming this field or
        /// retyping the string changes the value consumers match on. The two must be kept in step
        /// by hand.
        /// </summary>
        public readonly ErrorCode LESSON_SLIDE_UPDATION_FAILED = new ErrorCode()
        {
            Code = "LESSON_SLIDE_UPDATION_FAILED",
            Message = "LESSON_SLIDE_UPDATION_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode LESSON_SLIDE_DELETION_FAILED = new ErrorCode()
        {
            Code = "LESSON_SLIDE_DELETION_FAILED",
            Message = "LESSON_SLIDE_DELETION_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode LESSON_QUIZ_CREATION_FAILED = new ErrorCode()
        {
            Code = "LESSON_QUIZ_CREATION_FAILED",
            Message = "LESSON_QUIZ_CREATION_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode LESSON_QUIZ_UPDATION_FAILED = new ErrorCode()
        {
            Code = "LESSON_QUIZ_UPDATION_FAILED",
            Message = "LESSON_QUIZ_UPDATION_FAILED",
            Type = "Courses"
        };

        public readonly ErrorCode LESSON_QUIZ_DELETION_FAILED = new ErrorCode()
        {
            Code = "LESSON_QUIZ_DELETION_FAILED",
            Message = "LESSON_QUIZ_DELETION_FAILED",
            Type = "Courses"
        };

        /// <summary>
        /// The wishlist entries split a duplicate add, reported as a conflict here, from an add or
        /// remove that itself failed, reported by the next two codes.
        /// </summary>
        public readonly ErrorCode WISHLIST_COURSE_ALREADY_EXISTS = new ErrorCode()
        {
            Code = "WISHLIST_COURSE_ALREADY_EXISTS",
            Message = "WISHLIST_COURSE_ALREADY_EXISTS",
            Type = "Courses"
        };

        public readonly ErrorCode FAILED_TO_ADD_COURSE_TO_WISHLIST = new ErrorCode()
        {
            Code = "FAILED_TO_ADD_COURSE_TO_WISHLIST",
            Message = "FAILED_TO_ADD_COURSE_TO_WISHLIST",
            Type = "Courses"
        };

        public readonly ErrorCode FAILED_TO_REMOVE_COURSE_FROM_WISHLIST = new ErrorCode()
        {
            Code = "FAILED_TO_REMOVE_COURSE_FROM_WISHLIST",
            Message = "FAILED_TO_REMOVE_COURSE_FROM_WISHLIST",
            Type = "Courses"
        };
    }

    /// <summary>
    /// Attaches the Courses codes to ErrorCodes as an extension method, so they are reached as
    /// ec.CoursesPlugin() followed by a field name.
    /// </summary>
    public static class CoursesPluginErrorCodeExtension
    {
        /// <summary>
        /// The ErrorCodes argument is never read or dereferenced, so its contents do not affect the
        /// result, and per C# extension-call rules even a null receiver does not throw here. Each
        /// call returns a new instance, so two calls yield different ErrorCode objects with equal
        /// Code strings. Reference comparisons across calls will not match unless ErrorCode defines
        /// its own equality.
        /// </summary>
        public static CoursesPluginErrorCodes CoursesPlugin(this ErrorCodes ec) => new CoursesPluginErrorCodes();
    }
}
