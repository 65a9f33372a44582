/*
 * Defines the success results the courses plugin can report, each a SuccessCode whose Code and
 * Message hold the same upper-case string and whose Type is "Courses". The codes are instance
 * fields grouped by entity. Create and update codes are singular, while most delete codes are
 * plural, in step with the Delete…Model classes that carry a list of Ids. Callers reach them
 * through the CoursesPlugin extension on SuccessCodes, which builds a fresh
 * CoursesPluginSuccessCodes on each call, so each call gets its own SuccessCode objects rather
 * than shared ones.
 */
using System;
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Courses
{
    /// <summary>
    /// Holds no logic; all fields are built by their initializers when an instance is constructed,
    /// so creating one allocates every SuccessCode below.
    /// </summary>
    public class CoursesPluginSuccessCodes
    {
        #region Course Categories

        /// <summary>
        /// Message repeats the Code string rather than holding prose, so a caller that wants
        /// readable text gets only this identifier from this class.
        /// </summary>
        public readonly SuccessCode COURSE_CATEGORY_CREATED = new SuccessCode()
        {
            Code = "COURSE_CATEGORY_CREATED",
            Message = "COURSE_CATEGORY_CREATED",
            Type = "Courses"
        };
        /// <summary>
        /// Follows the created, updated and deleted pattern that most entity regions below repeat.
        /// </summary>
        public readonly SuccessCode COURSE_CATEGORY_UPDATED = new SuccessCode()
        {
            Code = "COURSE_CATEGORY_UPDATED",
            Message = "COURSE_CATEGORY_UPDATED",
            Type = "Courses"
        };
        /// <summary>
        /// Plural, like DeleteCourseCategoriesModel, which carries a list of Ids rather than a
        /// single one.
        /// </summary>
        public readonly SuccessCode COURSE_CATEGORIES_DELETED = new SuccessCode()
        {
            Code = "COURSE_CATEGORIES_DELETED",
            Message = "COURSE_CATEGORIES_DELETED",
            Type = "Courses"
        };
        #endregion

        #region Course Tags

        /// <summary>
        /// Declared ahead of the tag create and update codes, unlike the other groups; field order
        /// has no effect on any value.
        /// </summary>
        public readonly SuccessCode COURSE_TAGS_DELETED = new SuccessCode()
        {
            Code = "COURSE_TAGS_DELETED",
            Message = "COURSE_TAGS_DELETED",
            Type = "Courses"
        };

        /// <summary>
        /// Pairs by name with CreateCourseTagModel, which supplies a Name and a Slug.
        /// </summary>
        public readonly SuccessCode COURSE_TAG_CREATED = new SuccessCode()
        {
            Code = "COURSE_TAG_CREATED",
            Message = "COURSE_TAG_CREATED",
            Type = "Courses"
        };
        public readonly SuccessCode COURSE_TAG_UPDATED = new SuccessCode()
        {
            Code = "COURSE_TAG_UPDATED",
            Message = "COURSE_TAG_UPDATED",
            Type = "Courses"
        };

        #endregion

        #region Course Types

        /// <summary>
        /// Pairs with CreateCourseTypeModel; the Type property is "Courses" here as in every field,
        /// so it marks the plugin, not the course type entity.
        /// </summary>
        public readonly SuccessCode COURSE_TYPE_CREATED = new SuccessCode()
        {
            Code = "COURSE_TYPE_CREATED",
            Message = "COURSE_TYPE_CREATED",
            Type = "Courses"
        };
        public readonly SuccessCode COURSE_TYPE_UPDATED = new SuccessCode()
        {
            Code = "COURSE_TYPE_UPDATED",
            Message = "COURSE_TYPE_UPDATED",
            Type = "Courses"
        };
        /// <summary>
        /// Plural to match DeleteCourseTypesModel and its list of Ids.
        /// </summary>
        public readonly SuccessCode COURSE_TYPES_DELETED = new SuccessCode()
        {
            Code = "COURSE_TYPES_DELETED",
            Message = "COURSE_TYPES_DELETED",
            Type = "Courses"
        };
        #endregion

        #region Courses

        /// <summary>
        /// Pairs by name with CreateCourseModel, the widest input model in this plugin.
        /// </summary>
        public readonly SuccessCode COURSE_CREATED = new SuccessCode()
        {
            Code = "COURSE_CREATED",
            Message = "COURSE_CREATED",
            Type = "Courses"
        };
        public readonly SuccessCode COURSE_UPDATED = new SuccessCode()
        {
            Code = "COURSE_UPDATED",
            Message = "COURSE_UPDATED",
            Type = "Courses"
        };
        public readonly SuccessCode COURSES_DELETED = new SuccessCode()
        {
            Code = "COURSES_DELETED",
            Message = "COURSES_DELETED",
            Type = "Courses"
        };

        /// <summary>
        /// COURSES_LOADED and COURSE_LOADED differ only by the plural S, so a match on the Code
        /// string has to be exact to tell a list result from a single one.
        /// </summary>
        public readonly SuccessCode COURSES_LOADED = new SuccessCode()
        {
            Code = "COURSES_LOADED",
            Message = "COURSES_LOADED",
            Type = "Courses"
        };

        public readonly SuccessCode COURSE_LOADED = new SuccessCode()
        {
            Code = "COURSE_LOADED",
            Message = "COURSE_LOADED",
            Type = "Courses"
        };
        #endregion

        #region Instructors

        /// <summary>
        /// Instructor records have their own create, update and delete codes; linking an instructor
        /// to a course uses the separate assignment codes below.
        /// </summary>
        public readonly SuccessCode INSTRUCTOR_CREATED = new SuccessCode()
        {
            Code = "INSTRUCTOR_CREATED",
            Message = "INSTRUCTOR_CREATED",
            Type = "Courses"
        };

        public readonly SuccessCode INSTRUCTOR_UPDATED = new SuccessCode()
        {
            Code = "INSTRUCTOR_UPDATED",
            Message = "INSTRUCTOR_UPDATED",
            Type = "Courses"
        };

        /// <summary>
        /// Plural to match DeleteInstructorsModel, which takes several instructor Ids at once.
        /// </summary>
        public readonly SuccessCode INSTRUCTORS_DELETED = new SuccessCode()
        {
            Code = "INSTRUCTORS_DELETED",
            Message = "INSTRUCTORS_DELETED",
            Type = "Courses"
        };

        /// <summary>
        /// Lines up with AssignInstructorToCourseModel, which links one Instructor to one Course
        /// and may flag them as lead.
        /// </summary>
        public readonly SuccessCode COURSE_INSTRUCTOR_ASSIGNED = new SuccessCode()
        {
            Code = "COURSE_INSTRUCTOR_ASSIGNED",
            Message = "COURSE_INSTRUCTOR_ASSIGNED",
            Type = "Courses"
        };

        /// <summary>
        /// Code and Message hold COURSE_INSTRUCTOR_UNASSIGNED rather than the field name, so
        /// anything comparing the Code string has to look for that value.
        /// </summary>
        public readonly SuccessCode COURSE_INSTRUCTOR_REMOVED = new SuccessCode()
        {
            Code = "COURSE_INSTRUCTOR_UNASSIGNED",
            Message = "COURSE_INSTRUCTOR_UNASSIGNED",
            Type = "Courses"
        };
        #endregion

        #region Instructors

        /// <summary>
        /// Sits in a second region also titled Instructors and is named for the reverse direction
        /// of COURSE_INSTRUCTOR_REMOVED: courses taken off an instructor rather than an instructor
        /// off a course.
        /// </summary>
        public readonly SuccessCode COURSES_REMOVED_FROM_INSTRUCTOR = new SuccessCode()
        {
            Code = "COURSES_REMOVED_FROM_INSTRUCTOR",
            Message = "COURSES_REMOVED_FROM_INSTRUCTOR",
            Type = "Courses"
        };


        #endregion

        #region Sections

        /// <summary>
        /// Pairs with CreateSectionModel, whose Course Guid ties a new section to its course.
        /// </summary>
        public readonly SuccessCode SECTION_CREATED = new SuccessCode()
        {
            Code = "SECTION_CREATED",
            Message = "SECTION_CREATED",
            Type = "Courses"
        };

        public readonly SuccessCode SECTION_UPDATED = new SuccessCode()
        {
            Code = "SECTION_UPDATED",
            Message = "SECTION_UPDATED",
            Type = "Courses"
        };

        /// <summary>
        /// Plural to match DeleteSectionsModel and its list of Ids.
        /// </summary>
        public readonly SuccessCode SECTIONS_DELETED = new SuccessCode()
        {
            Code = "SECTIONS_DELETED",
            Message = "SECTIONS_DELETED",
            Type = "Courses"
        };

        #endregion

        #region Lessons

        /// <summary>
        /// Pairs with CreateLessonModel, whose Section Guid places the lesson.
        /// </summary>
        public readonly SuccessCode LESSON_CREATED = new SuccessCode()
        {
            Code = "LESSON_CREATED",
            Message = "LESSON_CREATED",
            Type = "Courses"
        };
        public readonly SuccessCode LESSON_UPDATED = new SuccessCode()
        {
            Code = "LESSON_UPDATED",
            Message = "LESSON_UPDATED",
            Type = "Courses"
        };
        public readonly SuccessCode LESSONS_DELETED = new SuccessCode()
        {
            Code = "LESSONS_DELETED",
            Message = "LESSONS_DELETED",
            Type = "Courses"
        };

        #endregion

        #region Lessons Resources

        /// <summary>
        /// Pairs with CreateLessonResourceModel, which attaches a file to a Lesson.
        /// </summary>
        public readonly SuccessCode LESSON_RESOURCE_CREATED = new SuccessCode()
        {
            Code = "LESSON_RESOURCE_CREATED",
            Message = "LESSON_RESOURCE_CREATED",
            Type = "Courses"
        };
        public readonly SuccessCode LESSON_RESOURCE_UPDATED = new SuccessCode()
        {
            Code = "LESSON_RESOURCE_UPDATED",
            Message = "LESSON_RESOURCE_UPDATED",
            Type = "Courses"
        };
        public readonly SuccessCode LESSON_RESOURCES_DELETED = new SuccessCode()
        {
            Code = "LESSON_RESOURCES_DELETED",
            Message = "LESSON_RESOURCES_DELETED",
            Type = "Courses"
        };

        #endregion

        #region User Enrollments
        /// <summary>
        /// Unlike most groups, the delete code comes first in this region; like most other delete
        /// codes it is plural.
        /// </summary>
        public readonly SuccessCode USER_ENROLLMENTS_DELETED = new SuccessCode()
        {
            Code = "USER_ENROLLMENTS_DELETED",
            Message = "USER_ENROLLMENTS_DELETED",
            Type = "Courses"
        };

        /// <summary>
        /// Pairs with CreateUserEnrollmentModel, which ties one User to one Course.
        /// </summary>
        public readonly SuccessCode USER_ENROLLMENT_CREATED = new SuccessCode()
        {
            Code = "USER_ENROLLMENT_CREATED",
            Message = "USER_ENROLLMENT_CREATED",
            Type = "Courses"
        };
        public readonly SuccessCode USER_ENROLLMENT_UPDATED = new SuccessCode()
        {
            Code = "USER_ENROLLMENT_UPDATED",
            Message = "USER_ENROLLMENT_UPDATED",
            Type = "Courses"
        };

        #endregion

        #region User Lesson Progress
        /// <summary>
        /// LESSON_PROGRESS uses the same word for one record and many, so its delete code has no
        /// separate plural form.
        /// </summary>
        public readonly SuccessCode LESSON_PROGRESS_CREATED = new SuccessCode()
        {
            Code = "LESSON_PROGRESS_CREATED",
            Message = "LESSON_PROGRESS_CREATED",
            Type = "Courses"
        };
        public readonly SuccessCode LESSON_PROGRESS_UPDATED = new SuccessCode()
        {
            Code = "LESSON_PROGRESS_UPDATED",
            Message = "LESSON_PROGRESS_UPDATED",
            Type = "Courses"
        };
        public readonly SuccessCode LESSON_PROGRESS_DELETED = new SuccessCode()
        {
            Code = "LESSON_PROGRESS_DELETED",
            Message = "LESSON_PROGRESS_DELETED",
            Type = "Courses"
        };
        #endregion

        #region Course_Reviews
        /// <summary>
        /// Pairs with CreateCourseReviewModel, which carries the Rating and review text.
        /// </summary>
        public readonly SuccessCode COURSE_REVIEW_CREATED = new SuccessCode()
        {
            Code = "COURSE_REVIEW_CREATED",
            Message = "COURSE_REVIEW_CREATED",
            Type = "Courses"
        };
        public readonly SuccessCode COURSE_REVIEW_UPDATED = new SuccessCode()
        {
            Code = "COURSE_REVIEW_UPDATED",
            Message = "COURSE_REVIEW_UPDATED",
            Type = "Courses"
        };
        public readonly SuccessCode COURSE_REVIEWS_DELETED = new SuccessCode()
        {
            Code = "COURSE_REVIEWS_DELETED",
            Message = "COURSE_REVIEWS_DELETED",
            Type = "Courses"
        };
        #endregion

        #region Misc Courses Resources

        /// <summary>
        /// DATA_LOADED names no entity, so the Code alone does not say what was loaded; only the
        /// Type groups it under Courses.
        /// </summary>
        public readonly SuccessCode DATA_LOADED = new SuccessCode()
        {
            Code = "DATA_LOADED",
            Message = "DATA_LOADED",
            Type = "Courses"
        };

        /// <summary>
        /// Pairs by name with ChangeLeadInstructorModel, which names one Course and one Instructor.
        /// </summary>
        public readonly SuccessCode COURSE_LEAD_INSTRUCTOR_UPDATED = new SuccessCode()
        {
            Code = "COURSE_LEAD_INSTRUCTOR_UPDATED",
            Message = "COURSE_LEAD_INSTRUCTOR_UPDATED",
            Type = "Courses"
        };

        #endregion

        #region LESSON_SLIDE
        //
        // Summary:
        //     Success code for when a lesson slide is created successfully.
        public readonly SuccessCode LESSON_SLIDE_CREATED = new SuccessCode()
        {
            Code = "LESSON_SLIDE_CREATED",
            Message = "LESSON_SLIDE_CREATED",
            Type = "Courses"
        };

        //
        // Summary:
        //     Success code for when a lesson slide is updated successfully.
        public readonly SuccessCode LESSON_SLIDE_UPDATED = new SuccessCode()
        {
            Code = "LESSON_SLIDE_UPDATED",
            Message = "LESSON_SLIDE_UPDATED",
            Type = "Courses"
        };

        //
        // Summary:
        //     Success code for when lesson slides are deleted successfully.
        public readonly SuccessCode LESSON_SLIDE_DELETED = new SuccessCode()
        {
            Code = "LESSON_SLIDE_DELETED",
            Message = "LESSON_SLIDE_DELETED",
            Type = "Courses"
        };

        #endregion

        #region Lessons Questions
        /// <summary>
        /// The only code in its region; its name uses LESSONS in the plural.
        /// </summary>
        public readonly SuccessCode LESSONS_QUESTIONS_LOADED = new SuccessCode()
        {
            Code = "LESSONS_QUESTIONS_LOADED",
            Message = "LESSONS_QUESTIONS_LOADED",
            Type = "Courses"
        };

        #endregion

        #region Lesson Quiz
        /// <summary>
        /// Pairs with CreateLessonQuizModel; the quiz create, update and delete codes are all
        /// singular.
        /// </summary>
        public readonly SuccessCode LESSON_QUIZ_CREATED = new SuccessCode()
        {
            Code = "LESSON_QUIZ_CREATED",
            Message = "LESSON_QUIZ_CREATED",
            Type = "Courses"
        };
        public readonly SuccessCode LESSON_QUIZ_UPDATED = new SuccessCode()
        {
            Code = "LESSON_QUIZ_UPDATED",
            Message = "LESSON_QUIZ_UPDATED",
            Type = "Courses"
        };
        public readonly SuccessCode LESSON_QUIZ_DELETED = new SuccessCode()
        {
            Code = "LESSON_QUIZ_DELETED",
            Message = "LESSON_QUIZ_DELETED",
            Type = "Courses"
        };
        /// <summary>
        /// Drops the LESSON prefix that the other quiz codes carry, so a prefix match on
        /// LESSON_QUIZ does not catch it.
        /// </summary>
        public readonly SuccessCode QUIZ_SUBMITTED = new SuccessCode()
        {
            Code = "QUIZ_SUBMITTED",
            Message = "QUIZ_SUBMITTED",
            Type = "Courses"
        };



        #endregion

        #region Wishlist
        /// <summary>
        /// Pairs with AddCourseToWishlistModel, which sends a Course id and a Tag string.
        /// </summary>
        public readonly SuccessCode COURSE_ADDED_TO_WISHLIST = new SuccessCode()
        {
            Code = "COURSE_ADDED_TO_WISHLIST",
            Message = "COURSE_ADDED_TO_WISHLIST",
            Type = "Courses"
        };

        public readonly SuccessCode COURSE_REMOVED_FROM_WISHLIST = new SuccessCode()
        {
            Code = "COURSE_REMOVED_FROM_WISHLIST",
            Message = "COURSE_REMOVED_FROM_WISHLIST",
            Type = "Courses"
        };

        /// <summary>
        /// Names both wishlists and tags, matching the Tag string that AddCourseToWishlistModel
        /// carries.
        /// </summary>
        public readonly SuccessCode WISHLISTS_TAGS_LOADED = new SuccessCode()
        {
            Code = "WISHLISTS_TAGS_LOADED",
            Message = "WISHLISTS_TAGS_LOADED",
            Type = "Courses"
        };
        #endregion
    }


    /// <summary>
    /// Hangs the plugin's codes off SuccessCodes, so callers write
    /// sc.CoursesPlugin().COURSE_CREATED.
    /// </summary>
    public static class CoursesPluginSuccessCodeExtension
    {
        /// <summary>
        /// Each call constructs a new CoursesPluginSuccessCodes and so rebuilds every field;
        /// nothing is cached between calls.
        /// </summary>
        public static CoursesPluginSuccessCodes CoursesPlugin(
            this SuccessCodes sc)
        {
            // The returned object belongs to the caller, and later calls start again from the
            // field initializers rather than from this instance.
            return new CoursesPluginSuccessCodes();
        }
    }
}
