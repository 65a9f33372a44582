/*
 * Defines the courses module's success results as SuccessCode objects, one per readonly field, and
 * exposes them through a CoursesApp extension on SuccessCodes. All entries but
 * COURSE_INSTRUCTOR_REMOVED take Code from the field name with nameof and build Message as
 * 'OBROVIK_APP_COURSES_' plus that same name. Every entry leaves AdditionalSuccessInformation null
 * and sets Type to "Courses". The values are instance fields, so they exist only once a
 * CoursesAppSuccessCodes is constructed, and the extension builds a fresh instance on every call.
 * Callers reach an entry as sc.CoursesApp().COURSE_CREATED and then read its Code and Message.
 */
using TalteRex.Abstractions.Core;
using System;

namespace TalteRex.App.Courses
{
    /// <summary>
    /// Every field is a readonly instance field initialised inline, so constructing one instance
    /// allocates every SuccessCode listed here. Readonly stops a field from being pointed at
    /// another object, but the shown code does not settle whether the SuccessCode properties can
    /// still be changed afterwards.
    /// </summary>
    public class CoursesAppSuccessCodes
    {
        #region Category
        /// <summary>
        /// Message holds a localisation key rather than display text: the field name with the
        /// OBROVIK_APP_COURSES_ prefix. Every entry in this class keeps that pattern and sets Type to
        /// "Courses".
        /// </summary>
        public readonly SuccessCode COURSE_CATEGORY_CREATED = new SuccessCode()
        {
            Code = nameof(COURSE_CATEGORY_CREATED),
            Message = "OBROVIK_APP_COURSES_COURSE_CATEGORY_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Code is the field name itself, so renaming this field changes the string callers
        /// receive, while the Message literal stays as written and would no longer match it.
        /// </summary>
        public readonly SuccessCode COURSE_CATEGORY_UPDATED = new SuccessCode()
        {
            Code = nameof(COURSE_CATEGORY_UPDATED),
            Message = "OBROVIK_APP_COURSES_COURSE_CATEGORY_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// The name is plural, giving Code 'COURSE_CATEGORIES_DELETED' and Message
        /// 'OBROVIK_APP_COURSES_COURSE_CATEGORIES_DELETED'. No 'COURSE_CATEGORY_DELETED' field
        /// exists in this class, so code matching on that string finds nothing here.
        /// </summary>
        public readonly SuccessCode COURSE_CATEGORIES_DELETED = new SuccessCode()
        {
            Code = nameof(COURSE_CATEGORIES_DELETED),
            Message = "OBROVIK_APP_COURSES_COURSE_CATEGORIES_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        #endregion

        #region Tag
        /// <summary>
        /// This region lists the delete entry first; field order has no effect on any Code or
        /// Message value, which come only from each initialiser.
        /// </summary>
        public readonly SuccessCode COURSE_TAGS_DELETED = new SuccessCode()
        {
            Code = nameof(COURSE_TAGS_DELETED),
            Message = "OBROVIK_APP_COURSES_COURSE_TAGS_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Worked example of the pattern: Code 'COURSE_TAG_CREATED', and Message
        /// 'OBROVIK_APP_COURSES_' followed by that same text.
        /// </summary>
        public readonly SuccessCode COURSE_TAG_CREATED = new SuccessCode()
        {
            Code = nameof(COURSE_TAG_CREATED),
            Message = "OBROVIK_APP_COURSES_COURSE_TAG_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode COURSE_TAG_UPDATED = new SuccessCode()
        {
            Code = nameof(COURSE_TAG_UPDATED),
            Message = "OBROVIK_APP_COURSES_COURSE_TAG_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        #endregion

        #region CourseType
        /// <summary>
        /// Course types follow the same created, updated and plural deleted triple as categories
        /// and tags, each built from its own field name.
        /// </summary>
        public readonly SuccessCode COURSE_TYPE_CREATED = new SuccessCode()
        {
            Code = nameof(COURSE_TYPE_CREATED),
            Message = "OBROVIK_APP_COURSES_COURSE_TYPE_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode COURSE_TYPE_UPDATED = new SuccessCode()
        {
            Code = nameof(COURSE_TYPE_UPDATED),
            Message = "OBROVIK_APP_COURSES_COURSE_TYPE_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode COURSE_TYPES_DELETED = new SuccessCode()
        {
            Code = nameof(COURSE_TYPES_DELETED),
            Message = "OBROVIK_APP_COURSES_COURSE_TYPES_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        #endregion


        #region Courses
        /// <summary>
        /// COURSE_CREATED and COURSE_UPDATED differ only in the last word of Code and Message, so
        /// anything that tells them apart must compare the whole string.
        /// </summary>
        public readonly SuccessCode COURSE_CREATED = new SuccessCode()
        {
            Code = nameof(COURSE_CREATED),
            Message = "OBROVIK_APP_COURSES_COURSE_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode COURSE_UPDATED = new SuccessCode()
        {
            Code = nameof(COURSE_UPDATED),
            Message = "OBROVIK_APP_COURSES_COURSE_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Code 'COURSES_DELETED' starts with 'COURSES', as COURSES_LOADED and
        /// COURSES_REMOVED_FROM_INSTRUCTOR do, so after the module prefix the word repeats in the
        /// Message: 'OBROVIK_APP_COURSES_COURSES_DELETED'.
        /// </summary>
        public readonly SuccessCode COURSES_DELETED = new SuccessCode()
        {
            Code = nameof(COURSES_DELETED),
            Message = "OBROVIK_APP_COURSES_COURSES_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        #endregion

        /// <summary>
        /// Declared outside any region, like CACHE_CLEARED and COURSE_LOADED below; regions only
        /// group code in the editor and do not change how entries are built or reached.
        /// </summary>
        public readonly SuccessCode COURSES_LOADED = new SuccessCode()
        {
            Code = nameof(COURSES_LOADED),
            Message = "OBROVIK_APP_COURSES_COURSES_LOADED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };

        /// <summary>
        /// Follows the usual pattern: Code 'CACHE_CLEARED', Message
        /// 'OBROVIK_APP_COURSES_CACHE_CLEARED'.
        /// </summary>
        public readonly SuccessCode CACHE_CLEARED = new SuccessCode()
        {
            Code = nameof(CACHE_CLEARED),
            Message = "OBROVIK_APP_COURSES_CACHE_CLEARED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };

        /// <summary>
        /// Singular counterpart to COURSES_LOADED. The two Codes differ by one letter, so a typo in
        /// a caller's comparison string silently matches the other code or neither.
        /// </summary>
        public readonly SuccessCode COURSE_LOADED = new SuccessCode()
        {
            Code = nameof(COURSE_LOADED),
            Message = "OBROVIK_APP_COURSES_COURSE_LOADED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };

        #region Instructors
        /// <summary>
        /// Instructor codes mirror the course ones, with Codes 'INSTRUCTOR_CREATED',
        /// 'INSTRUCTOR_UPDATED' and the plural 'INSTRUCTORS_DELETED'.
        /// </summary>
        public readonly SuccessCode INSTRUCTOR_CREATED = new SuccessCode()
        {
            Code = nameof(INSTRUCTOR_CREATED),
            Message = "OBROVIK_APP_COURSES_INSTRUCTOR_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode INSTRUCTOR_UPDATED = new SuccessCode()
        {
            Code = nameof(INSTRUCTOR_UPDATED),
            Message = "OBROVIK_APP_COURSES_INSTRUCTOR_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode INSTRUCTORS_DELETED = new SuccessCode()
        {
            Code = nameof(INSTRUCTORS_DELETED),
            Message = "OBROVIK_APP_COURSES_INSTRUCTORS_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Assignment codes sit with the instructor entries and keep the nameof pattern, so this
        /// Code is 'COURSE_INSTRUCTOR_ASSIGNED'.
        /// </summary>
        public readonly SuccessCode COURSE_INSTRUCTOR_ASSIGNED = new SuccessCode()
        {
            Code = nameof(COURSE_INSTRUCTOR_ASSIGNED),
            Message = "OBROVIK_APP_COURSES_COURSE_INSTRUCTOR_ASSIGNED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Here Code is the literal 'COURSE_INSTRUCTOR_UNASSIGNED' rather than nameof, and the
        /// Message key ends the same way. Neither string sent out contains the field name, so
        /// matching on 'COURSE_INSTRUCTOR_REMOVED' gets no match, and renaming the field changes
        /// neither value.
        /// </summary>
        public readonly SuccessCode COURSE_INSTRUCTOR_REMOVED = new SuccessCode()
        {
            Code = "COURSE_INSTRUCTOR_UNASSIGNED",
            Message = "OBROVIK_APP_COURSES_COURSE_INSTRUCTOR_UNASSIGNED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Named from the instructor's side, unlike COURSE_INSTRUCTOR_REMOVED above, and built with
        /// nameof, so its Code is 'COURSES_REMOVED_FROM_INSTRUCTOR'.
        /// </summary>
        public readonly SuccessCode COURSES_REMOVED_FROM_INSTRUCTOR = new SuccessCode()
        {
            Code = nameof(COURSES_REMOVED_FROM_INSTRUCTOR),
            Message = "OBROVIK_APP_COURSES_COURSES_REMOVED_FROM_INSTRUCTOR",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        #endregion

        #region Sections
        /// <summary>
        /// Sections follow the created, updated and plural deleted triple; each Message is the
        /// module prefix plus the Code, for example 'OBROVIK_APP_COURSES_SECTIONS_DELETED'.
        /// </summary>
        public readonly SuccessCode SECTION_CREATED = new SuccessCode()
        {
            Code = nameof(SECTION_CREATED),
            Message = "OBROVIK_APP_COURSES_SECTION_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode SECTION_UPDATED = new SuccessCode()
        {
            Code = nameof(SECTION_UPDATED),
            Message = "OBROVIK_APP_COURSES_SECTION_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode SECTIONS_DELETED = new SuccessCode()
        {
            Code = nameof(SECTIONS_DELETED),
            Message = "OBROVIK_APP_COURSES_SECTIONS_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        #endregion

        #region Lessons
        /// <summary>
        /// LESSONS_DELETED is plural, while the lesson progress, slide and quiz delete codes
        /// further down are singular, so exact names must be copied rather than inferred.
        /// </summary>
        public readonly SuccessCode LESSON_CREATED = new SuccessCode()
        {
            Code = nameof(LESSON_CREATED),
            Message = "OBROVIK_APP_COURSES_LESSON_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode LESSON_UPDATED = new SuccessCode()
        {
            Code = nameof(LESSON_UPDATED),
            Message = "OBROVIK_APP_COURSES_LESSON_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode LESSONS_DELETED = new SuccessCode()
        {
            Code = nameof(LESSONS_DELETED),
            Message = "OBROVIK_APP_COURSES_LESSONS_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        #endregion

        #region LessonResources
        /// <summary>
        /// Lesson resource codes start with 'LESSON_', so a match on that start also catches the
        /// progress, slide and quiz codes, but not LESSONS_QUESTIONS_LOADED or LESSONS_DELETED.
        /// </summary>
        public readonly SuccessCode LESSON_RESOURCE_CREATED = new SuccessCode()
        {
            Code = nameof(LESSON_RESOURCE_CREATED),
            Message = "OBROVIK_APP_COURSES_LESSON_RESOURCE_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode LESSON_RESOURCE_UPDATED = new SuccessCode()
        {
            Code = nameof(LESSON_RESOURCE_UPDATED),
            Message = "OBROVIK_APP_COURSES_LESSON_RESOURCE_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode LESSON_RESOURCES_DELETED = new SuccessCode()
        {
            Code = nameof(LESSON_RESOURCES_DELETED),
            Message = "OBROVIK_APP_COURSES_LESSON_RESOURCES_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        #endregion

        #region UserEnrollments
        /// <summary>
        /// Enrollment codes start with USER_, so their Message keys read
        /// 'OBROVIK_APP_COURSES_USER_ENROLLMENT...' with no COURSE_ after the module prefix.
        /// </summary>
        public readonly SuccessCode USER_ENROLLMENTS_DELETED = new SuccessCode()
        {
            Code = nameof(USER_ENROLLMENTS_DELETED),
            Message = "OBROVIK_APP_COURSES_USER_ENROLLMENTS_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode USER_ENROLLMENT_CREATED = new SuccessCode()
        {
            Code = nameof(USER_ENROLLMENT_CREATED),
            Message = "OBROVIK_APP_COURSES_USER_ENROLLMENT_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode USER_ENROLLMENT_UPDATED = new SuccessCode()
        {
            Code = nameof(USER_ENROLLMENT_UPDATED),
            Message = "OBROVIK_APP_COURSES_USER_ENROLLMENT_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        #endregion

        #region LessonProgresses
        public readonly SuccessCode LESSON_PROGRESS_CREATED = new SuccessCode()
        {
            Code = nameof(LESSON_PROGRESS_CREATED),
            Message = "OBROVIK_APP_COURSES_LESSON_PROGRESS_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode LESSON_PROGRESS_UPDATED = new SuccessCode()
        {
            Code = nameof(LESSON_PROGRESS_UPDATED),
            Message = "OBROVIK_APP_COURSES_LESSON_PROGRESS_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Unlike every delete code in the regions above, this one is singular: Code
        /// 'LESSON_PROGRESS_DELETED'.
        /// </summary>
        public readonly SuccessCode LESSON_PROGRESS_DELETED = new SuccessCode()
        {
            Code = nameof(LESSON_PROGRESS_DELETED),
            Message = "OBROVIK_APP_COURSES_LESSON_PROGRESS_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        #endregion

        #region Reviews
        /// <summary>
        /// Review codes carry the COURSE_ start: Code 'COURSE_REVIEW_CREATED', Message
        /// 'OBROVIK_APP_COURSES_COURSE_REVIEW_CREATED'.
        /// </summary>
        public readonly SuccessCode COURSE_REVIEW_CREATED = new SuccessCode()
        {
            Code = nameof(COURSE_REVIEW_CREATED),
            Message = "OBROVIK_APP_COURSES_COURSE_REVIEW_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode COURSE_REVIEW_UPDATED = new SuccessCode()
        {
            Code = nameof(COURSE_REVIEW_UPDATED),
            Message = "OBROVIK_APP_COURSES_COURSE_REVIEW_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode COURSE_REVIEWS_DELETED = new SuccessCode()
        {
            Code = nameof(COURSE_REVIEWS_DELETED),
            Message = "OBROVIK_APP_COURSES_COURSE_REVIEWS_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        #endregion


        #region Data
        /// <summary>
        /// DATA_LOADED is the only entry in its region and names no entity, so its Code alone does
        /// not say which data was loaded.
        /// </summary>
        public readonly SuccessCode DATA_LOADED = new SuccessCode()
        {
            Code = nameof(DATA_LOADED),
            Message = "OBROVIK_APP_COURSES_DATA_LOADED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        #endregion

        #region Certificates
        /// <summary>
        /// Issuing, revoking and the plural CERTIFICATES_DELETED each report their own Code string.
        /// </summary>
        public readonly SuccessCode CERTIFICATE_ISSUED = new SuccessCode()
        {
            Code = nameof(CERTIFICATE_ISSUED),
            Message = "OBROVIK_APP_COURSES_CERTIFICATE_ISSUED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode CERTIFICATE_REVOKED = new SuccessCode()
        {
            Code = nameof(CERTIFICATE_REVOKED),
            Message = "OBROVIK_APP_COURSES_CERTIFICATE_REVOKED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode CERTIFICATES_DELETED = new SuccessCode()
        {
            Code = nameof(CERTIFICATES_DELETED),
            Message = "OBROVIK_APP_COURSES_CERTIFICATES_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        #endregion

        #region LeadInstructor
        /// <summary>
        /// This Code is distinct from COURSE_INSTRUCTOR_ASSIGNED, although both names refer to a
        /// course's instructor.
        /// </summary>
        public readonly SuccessCode COURSE_LEAD_INSTRUCTOR_UPDATED = new SuccessCode()
        {
            Code = nameof(COURSE_LEAD_INSTRUCTOR_UPDATED),
            Message = "OBROVIK_APP_COURSES_COURSE_LEAD_INSTRUCTOR_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        #endregion

        // Lesson Slides
        public readonly SuccessCode LESSON_SLIDE_CREATED = new SuccessCode()
        {
            Code = nameof(LESSON_SLIDE_CREATED),
            Message = "OBROVIK_APP_COURSES_LESSON_SLIDE_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode LESSON_SLIDE_UPDATED = new SuccessCode()
        {
            Code = nameof(LESSON_SLIDE_UPDATED),
            Message = "OBROVIK_APP_COURSES_LESSON_SLIDE_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Slide codes sit under a plain comment rather than a region, and the delete name is
        /// singular, LESSON_SLIDE_DELETED.
        /// </summary>
        public readonly SuccessCode LESSON_SLIDE_DELETED = new SuccessCode()
        {
            Code = nameof(LESSON_SLIDE_DELETED),
            Message = "OBROVIK_APP_COURSES_LESSON_SLIDE_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };

        // Quiz Questions
        public readonly SuccessCode LESSONS_QUESTIONS_LOADED = new SuccessCode()
        {
            Code = nameof(LESSONS_QUESTIONS_LOADED),
            Message = "OBROVIK_APP_COURSES_LESSONS_QUESTIONS_LOADED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };

        // Quizzes
        public readonly SuccessCode LESSON_QUIZ_CREATED = new SuccessCode()
        {
            Code = nameof(LESSON_QUIZ_CREATED),
            Message = "OBROVIK_APP_COURSES_LESSON_QUIZ_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode LESSON_QUIZ_UPDATED = new SuccessCode()
        {
            Code = nameof(LESSON_QUIZ_UPDATED),
            Message = "OBROVIK_APP_COURSES_LESSON_QUIZ_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Singular like LESSON_SLIDE_DELETED and unlike LESSONS_DELETED.
        /// </summary>
        public readonly SuccessCode LESSON_QUIZ_DELETED = new SuccessCode()
        {
            Code = nameof(LESSON_QUIZ_DELETED),
            Message = "OBROVIK_APP_COURSES_LESSON_QUIZ_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// QUIZ_SUBMITTED lacks the LESSON_ start of the other quiz codes, so a match on
        /// 'LESSON_QUIZ_' does not include it.
        /// </summary>
        public readonly SuccessCode QUIZ_SUBMITTED = new SuccessCode()
        {
            Code = nameof(QUIZ_SUBMITTED),
            Message = "OBROVIK_APP_COURSES_QUIZ_SUBMITTED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };

        /// <summary>
        /// The wishlist add and remove codes both start 'COURSE_' and end '_WISHLIST', differing
        /// only in ADDED_TO versus REMOVED_FROM.
        /// </summary>
        public readonly SuccessCode COURSE_ADDED_TO_WISHLIST = new SuccessCode()
        {
            Code = nameof(COURSE_ADDED_TO_WISHLIST),
            Message = "OBROVIK_APP_COURSES_COURSE_ADDED_TO_WISHLIST",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };

        public readonly SuccessCode COURSE_REMOVED_FROM_WISHLIST = new SuccessCode()
        {
            Code = nameof(COURSE_REMOVED_FROM_WISHLIST),
            Message = "OBROVIK_APP_COURSES_COURSE_REMOVED_FROM_WISHLIST",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Code 'WISHLISTS_TAGS_LOADED' uses the plural WISHLISTS, and the Message key repeats it
        /// exactly after the module prefix.
        /// </summary>
        public readonly SuccessCode WISHLISTS_TAGS_LOADED = new SuccessCode()
        {
            Code = nameof(WISHLISTS_TAGS_LOADED),
            Message = "OBROVIK_APP_COURSES_WISHLISTS_TAGS_LOADED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };


        /// <summary>
        /// COURSE_DRAFT_GENERATED and COURSE_DRAFT_APPLIED share the 'COURSE_DRAFT_' start and
        /// differ only in their last word.
        /// </summary>
        public readonly SuccessCode COURSE_DRAFT_GENERATED = new SuccessCode()
        {
            Code = nameof(COURSE_DRAFT_GENERATED),
            Message = "OBROVIK_APP_COURSES_COURSE_DRAFT_GENERATED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };

        public readonly SuccessCode COURSE_DRAFT_APPLIED = new SuccessCode()
        {
            Code = nameof(COURSE_DRAFT_APPLIED),
            Message = "OBROVIK_APP_COURSES_COURSE_DRAFT_APPLIED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };

        /// <summary>
        /// Like every entry, these last two leave AdditionalSuccessInformation null, so any detail
        /// a caller needs must travel outside the SuccessCode.
        /// </summary>
        public readonly SuccessCode COURSE_UNLOCKED = new SuccessCode()
        {
            Code = nameof(COURSE_UNLOCKED),
            Message = "OBROVIK_APP_COURSES_COURSE_UNLOCKED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
        public readonly SuccessCode COURSE_ACCESS_LOADED = new SuccessCode()
        {
            Code = nameof(COURSE_ACCESS_LOADED),
            Message = "OBROVIK_APP_COURSES_COURSE_ACCESS_LOADED",
            AdditionalSuccessInformation = null,
            Type = "Courses"
        };
    }
    /// <summary>
    /// Extension entry point: any SuccessCodes value reaches this module's codes through
    /// sc.CoursesApp().
    /// </summary>
    public static class CoursesAppSuccessCodeExtension
    {
        /// <summary>
        /// The sc argument is not read. Each call constructs a new CoursesAppSuccessCodes and with
        /// it a new set of SuccessCode objects, so two calls never return the same instances;
        /// compare results by Code rather than by reference.
        /// </summary>
        public static CoursesAppSuccessCodes CoursesApp(this SuccessCodes sc) => new CoursesAppSuccessCodes();
    }
}
