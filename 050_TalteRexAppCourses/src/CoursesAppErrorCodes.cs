/*
 * Defines the courses module's error descriptors as readonly ErrorCode fields on an instance
 * class. Each field is built by an object initializer that sets a Code, a prefixed Message key, a
 * null AdditionalErrorInformation and a Type category. Callers reach the catalogue through the
 * CoursesApp extension method on ErrorCodes, which constructs a new CoursesAppErrorCodes on every
 * call. As a result, no entries are shared between calls: each call re-runs all the field
 * initializers and hands back its own set. Nothing else is computed; the catalogue only pairs
 * identifiers with translation keys and categories.
 */
using System;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Courses
{
    /// <summary>
    /// This is a catalogue of error descriptors for the courses module. Every entry follows the
    /// same rule: Code is the identifier callers match on, and Message is the same text with the
    /// "OBROVIK_APP_COURSES_" prefix added, used as a translation key. For example, Code
    /// "COURSE_NOT_FOUND" pairs with Message "OBROVIK_APP_COURSES_COURSE_NOT_FOUND". When adding an
    /// entry, keep the field name, the Code and the suffix of the key identical, and add a matching
    /// translation, or the message key will not resolve. AdditionalErrorInformation always starts
    /// as null.
    /// </summary>
    public class CoursesAppErrorCodes
    {
        /// <summary>
        /// Generic lookup and validation failures come first and are not tied to any one entity.
        /// The fields are readonly, so an entry cannot be replaced on a catalogue instance once the
        /// constructor has run. Its members, however, are assigned through the initializer here, so
        /// their mutability depends on how ErrorCode declares them.
        /// </summary>
        public readonly ErrorCode NO_DATA_FOUND = new ErrorCode()
        {
            Code = "NO_DATA_FOUND",
            Message = "OBROVIK_APP_COURSES_NO_DATA_FOUND",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode DATA_NOT_VALID = new ErrorCode()
        {
            Code = "DATA_NOT_VALID",
            Message = "OBROVIK_APP_COURSES_DATA_NOT_VALID",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Category create, update and delete failures form one group of three. The tag and type
        /// groups that follow repeat the same pattern, each with its own Code and matching key.
        /// </summary>
        public readonly ErrorCode COURSE_CATEGORY_CREATION_FAILED = new ErrorCode()
        {
            Code = "COURSE_CATEGORY_CREATION_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_CATEGORY_CREATION_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_CATEGORY_UPDATE_FAILED = new ErrorCode()
        {
            Code = "COURSE_CATEGORY_UPDATE_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_CATEGORY_UPDATE_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_CATEGORY_DELETION_FAILED = new ErrorCode()
        {
            Code = "COURSE_CATEGORY_DELETION_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_CATEGORY_DELETION_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// The tag group lists deletion before creation and update, unlike the category and type
        /// groups. Field order has no effect on lookups, because callers read the named field
        /// rather than a position.
        /// </summary>
        public readonly ErrorCode COURSE_TAG_DELETION_FAILED = new ErrorCode()
        {
            Code = "COURSE_TAG_DELETION_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_TAG_DELETION_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_TAG_CREATION_FAILED = new ErrorCode()
        {
            Code = "COURSE_TAG_CREATION_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_TAG_CREATION_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_TAG_UPDATE_FAILED = new ErrorCode()
        {
            Code = "COURSE_TAG_UPDATE_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_TAG_UPDATE_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Course type failures follow the same create, update and delete pattern as categories.
        /// Their keys are again the shared prefix joined directly to the Code text.
        /// </summary>
        public readonly ErrorCode COURSE_TYPE_CREATION_FAILED = new ErrorCode()
        {
            Code = "COURSE_TYPE_CREATION_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_TYPE_CREATION_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_TYPE_UPDATE_FAILED = new ErrorCode()
        {
            Code = "COURSE_TYPE_UPDATE_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_TYPE_UPDATE_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_TYPE_DELETION_FAILED = new ErrorCode()
        {
            Code = "COURSE_TYPE_DELETION_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_TYPE_DELETION_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Course-level failures cover creation and deletion only; no course update failure is
        /// declared in this catalogue.
        /// </summary>
        public readonly ErrorCode COURSE_CREATION_FAILED = new ErrorCode()
        {
            Code = "COURSE_CREATION_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_CREATION_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_DELETION_FAILED = new ErrorCode()
        {
            Code = "COURSE_DELETION_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_DELETION_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_NOT_FOUND = new ErrorCode()
        {
            Code = "COURSE_NOT_FOUND",
            Message = "OBROVIK_APP_COURSES_COURSE_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Unlike its neighbours, this entry's Type is "Authentication" rather than "Courses". Code
        /// that groups or filters errors by Type will therefore place it in a different category,
        /// even though its Message key still uses the courses prefix.
        /// </summary>
        public readonly ErrorCode USER_NOT_FOUND = new ErrorCode()
        {
            Code = "USER_NOT_FOUND",
            Message = "OBROVIK_APP_COURSES_USER_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "Authentication"
        };
        /// <summary>
        /// Instructor assignment and removal failures pair with INSTRUCTOR_ALREADY_EXISTS and
        /// INSTRUCTOR_NOT_FOUND further down. Together they give separate outcomes for a duplicate
        /// assignment, a missing instructor and a failed write.
        /// </summary>
        public readonly ErrorCode COURSE_INSTRUCTOR_ASSIGN_FAILED = new ErrorCode()
        {
            Code = "COURSE_INSTRUCTOR_ASSIGN_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_INSTRUCTOR_ASSIGN_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_INSTRUCTOR_REMOVE_FAILED = new ErrorCode()
        {
            Code = "COURSE_INSTRUCTOR_REMOVE_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_INSTRUCTOR_REMOVE_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// The Code text begins with "COURSES", so prefixing it produces a key containing that word
        /// twice. "COURSES_REMOVE_FAILED" becomes the shared prefix plus "COURSES_REMOVE_FAILED",
        /// and the translation entry must use that exact doubled form.
        /// </summary>
        public readonly ErrorCode COURSES_REMOVE_FAILED = new ErrorCode()
        {
            Code = "COURSES_REMOVE_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSES_REMOVE_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode INSTRUCTOR_ALREADY_EXISTS = new ErrorCode()
        {
            Code = "INSTRUCTOR_ALREADY_EXISTS",
            Message = "OBROVIK_APP_COURSES_INSTRUCTOR_ALREADY_EXISTS",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode INSTRUCTOR_NOT_FOUND = new ErrorCode()
        {
            Code = "INSTRUCTOR_NOT_FOUND",
            Message = "OBROVIK_APP_COURSES_INSTRUCTOR_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// The not-found entries for sections, lessons, categories, tags and course types each
        /// carry their own Code. This lets a caller tell which lookup failed rather than falling
        /// back to the generic NO_DATA_FOUND.
        /// </summary>
        public readonly ErrorCode SECTION_NOT_FOUND = new ErrorCode()
        {
            Code = "SECTION_NOT_FOUND",
            Message = "OBROVIK_APP_COURSES_SECTION_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode LESSON_NOT_FOUND = new ErrorCode()
        {
            Code = "LESSON_NOT_FOUND",
            Message = "OBROVIK_APP_COURSES_LESSON_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode CATEGORY_NOT_FOUND = new ErrorCode()
        {
            Code = "CATEGORY_NOT_FOUND",
            Message = "OBROVIK_APP_COURSES_CATEGORY_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// The Code here is plural, "TAGS_NOT_FOUND", while the other not-found codes name a single
        /// item. Callers matching on the string must use the plural form.
        /// </summary>
        public readonly ErrorCode TAGS_NOT_FOUND = new ErrorCode()
        {
            Code = "TAGS_NOT_FOUND",
            Message = "OBROVIK_APP_COURSES_TAGS_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_TYPE_NOT_FOUND = new ErrorCode()
        {
            Code = "COURSE_TYPE_NOT_FOUND",
            Message = "OBROVIK_APP_COURSES_COURSE_TYPE_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// This entry sits alongside USER_NOT_ENROLLED further down, giving the two opposite
        /// enrollment states distinct codes.
        /// </summary>
        public readonly ErrorCode USER_ALREADY_ENROLLED = new ErrorCode()
        {
            Code = "USER_ALREADY_ENROLLED",
            Message = "OBROVIK_APP_COURSES_USER_ALREADY_ENROLLED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// The slide group uses "UPDATION" in both the field name and the Code, and so also in the
        /// key. Renaming it means changing all three together, plus any caller that compares the
        /// Code string and the translation entry.
        /// </summary>
        public readonly ErrorCode LESSON_SLIDE_CREATION_FAILED = new ErrorCode()
        {
            Code = "LESSON_SLIDE_CREATION_FAILED",
            Message = "OBROVIK_APP_COURSES_LESSON_SLIDE_CREATION_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode LESSON_SLIDE_UPDATION_FAILED = new ErrorCode()
        {
            Code = "LESSON_SLIDE_UPDATION_FAILED",
            Message = "OBROVIK_APP_COURSES_LESSON_SLIDE_UPDATION_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode LESSON_SLIDE_DELETION_FAILED = new ErrorCode()
        {
            Code = "LESSON_SLIDE_DELETION_FAILED",
            Message = "OBROVIK_APP_COURSES_LESSON_SLIDE_DELETION_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Quiz failures mirror the slide group exactly, including the "UPDATION" spelling in the
        /// update entry.
        /// </summary>
        public readonly ErrorCode LESSON_QUIZ_CREATION_FAILED = new ErrorCode()
        {
            Code = "LESSON_QUIZ_CREATION_FAILED",
            Message = "OBROVIK_APP_COURSES_LESSON_QUIZ_CREATION_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode LESSON_QUIZ_UPDATION_FAILED = new ErrorCode()
        {
            Code = "LESSON_QUIZ_UPDATION_FAILED",
            Message = "OBROVIK_APP_COURSES_LESSON_QUIZ_UPDATION_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode LESSON_QUIZ_DELETION_FAILED = new ErrorCode()
        {
            Code = "LESSON_QUIZ_DELETION_FAILED",
            Message = "OBROVIK_APP_COURSES_LESSON_QUIZ_DELETION_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// The wishlist entries separate a duplicate add from a failed add or a failed remove. A
        /// caller can then report an item already present differently from a storage error.
        /// </summary>
        public readonly ErrorCode WISHLIST_COURSE_ALREADY_EXISTS = new ErrorCode()
        {
            Code = "WISHLIST_COURSE_ALREADY_EXISTS",
            Message = "OBROVIK_APP_COURSES_WISHLIST_COURSE_ALREADY_EXISTS",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode FAILED_TO_ADD_COURSE_TO_WISHLIST = new ErrorCode()
        {
            Code = "FAILED_TO_ADD_COURSE_TO_WISHLIST",
            Message = "OBROVIK_APP_COURSES_FAILED_TO_ADD_COURSE_TO_WISHLIST",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode FAILED_TO_REMOVE_COURSE_FROM_WISHLIST = new ErrorCode()
        {
            Code = "FAILED_TO_REMOVE_COURSE_FROM_WISHLIST",
            Message = "OBROVIK_APP_COURSES_FAILED_TO_REMOVE_COURSE_FROM_WISHLIST",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// The certificate entries cover a course with no certificate on offer, an incomplete
        /// course, a missing enrollment and a course without an instructor. They also include the
        /// failed issue and already-revoked cases, each under its own Code.
        /// </summary>
        public readonly ErrorCode CERTIFICATE_NOT_AVAILABLE_FOR_COURSE = new ErrorCode()
        {
            Code = "CERTIFICATE_NOT_AVAILABLE_FOR_COURSE",
            Message = "OBROVIK_APP_COURSES_CERTIFICATE_NOT_AVAILABLE_FOR_COURSE",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_NOT_COMPLETED = new ErrorCode()
        {
            Code = "COURSE_NOT_COMPLETED",
            Message = "OBROVIK_APP_COURSES_COURSE_NOT_COMPLETED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode USER_NOT_ENROLLED = new ErrorCode()
        {
            Code = "USER_NOT_ENROLLED",
            Message = "OBROVIK_APP_COURSES_USER_NOT_ENROLLED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_HAS_NO_INSTRUCTOR = new ErrorCode()
        {
            Code = "COURSE_HAS_NO_INSTRUCTOR",
            Message = "OBROVIK_APP_COURSES_COURSE_HAS_NO_INSTRUCTOR",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode CERTIFICATE_ISSUE_FAILED = new ErrorCode()
        {
            Code = "CERTIFICATE_ISSUE_FAILED",
            Message = "OBROVIK_APP_COURSES_CERTIFICATE_ISSUE_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode CERTIFICATE_ALREADY_REVOKED = new ErrorCode()
        {
            Code = "CERTIFICATE_ALREADY_REVOKED",
            Message = "OBROVIK_APP_COURSES_CERTIFICATE_ALREADY_REVOKED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// The import group distinguishes a missing file, an oversized file, an unreadable PDF, a
        /// PDF with no text layer and unrecognised content. No size limit appears here; this entry
        /// only names the outcome.
        /// </summary>
        public readonly ErrorCode COURSE_IMPORT_FILE_REQUIRED = new ErrorCode()
        {
            Code = "COURSE_IMPORT_FILE_REQUIRED",
            Message = "OBROVIK_APP_COURSES_COURSE_IMPORT_FILE_REQUIRED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_IMPORT_FILE_TOO_LARGE = new ErrorCode()
        {
            Code = "COURSE_IMPORT_FILE_TOO_LARGE",
            Message = "OBROVIK_APP_COURSES_COURSE_IMPORT_FILE_TOO_LARGE",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_IMPORT_PDF_UNREADABLE = new ErrorCode()
        {
            Code = "COURSE_IMPORT_PDF_UNREADABLE",
            Message = "OBROVIK_APP_COURSES_COURSE_IMPORT_PDF_UNREADABLE",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_IMPORT_NO_TEXT_LAYER = new ErrorCode()
        {
            Code = "COURSE_IMPORT_NO_TEXT_LAYER",
            Message = "OBROVIK_APP_COURSES_COURSE_IMPORT_NO_TEXT_LAYER",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// The Code and key spell "RECOGNISED" with an "s". String matches and the translation
        /// entry must use that spelling exactly.
        /// </summary>
        public readonly ErrorCode COURSE_IMPORT_NOT_RECOGNISED = new ErrorCode()
        {
            Code = "COURSE_IMPORT_NOT_RECOGNISED",
            Message = "OBROVIK_APP_COURSES_COURSE_IMPORT_NOT_RECOGNISED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// Draft entries separate an invalid draft from a failure while applying it. Both keep Type
        /// "Courses".
        /// </summary>
        public readonly ErrorCode COURSE_DRAFT_NOT_VALID = new ErrorCode()
        {
            Code = "COURSE_DRAFT_NOT_VALID",
            Message = "OBROVIK_APP_COURSES_COURSE_DRAFT_NOT_VALID",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_DRAFT_APPLY_FAILED = new ErrorCode()
        {
            Code = "COURSE_DRAFT_APPLY_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_DRAFT_APPLY_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// A single code covers a course that is not ready to publish. The conditions that decide
        /// readiness are not defined in this catalogue.
        /// </summary>
        public readonly ErrorCode COURSE_NOT_READY_TO_PUBLISH = new ErrorCode()
        {
            Code = "COURSE_NOT_READY_TO_PUBLISH",
            Message = "OBROVIK_APP_COURSES_COURSE_NOT_READY_TO_PUBLISH",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// The credit and wallet entries distinguish a balance that is too low from a wallet that
        /// cannot be reached, and both from a failed unlock.
        /// </summary>
        public readonly ErrorCode INSUFFICIENT_CREDITS = new ErrorCode()
        {
            Code = "INSUFFICIENT_CREDITS",
            Message = "OBROVIK_APP_COURSES_INSUFFICIENT_CREDITS",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode WALLET_NOT_AVAILABLE = new ErrorCode()
        {
            Code = "WALLET_NOT_AVAILABLE",
            Message = "OBROVIK_APP_COURSES_WALLET_NOT_AVAILABLE",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        public readonly ErrorCode COURSE_UNLOCK_FAILED = new ErrorCode()
        {
            Code = "COURSE_UNLOCK_FAILED",
            Message = "OBROVIK_APP_COURSES_COURSE_UNLOCK_FAILED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// COURSE_REQUIRES_UNLOCK names a state rather than a failed operation, so a caller can
        /// return it before attempting any unlock.
        /// </summary>
        public readonly ErrorCode COURSE_REQUIRES_UNLOCK = new ErrorCode()
        {
            Code = "COURSE_REQUIRES_UNLOCK",
            Message = "OBROVIK_APP_COURSES_COURSE_REQUIRES_UNLOCK",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
        /// <summary>
        /// This entry's Type is "Courses", whereas USER_NOT_FOUND uses "Authentication". Grouping
        /// by Type therefore splits these two user-related errors into different categories.
        /// </summary>
        public readonly ErrorCode USER_NOT_AUTHENTICATED = new ErrorCode()
        {
            Code = "USER_NOT_AUTHENTICATED",
            Message = "OBROVIK_APP_COURSES_USER_NOT_AUTHENTICATED",
            AdditionalErrorInformation = null,
            Type = "Courses"
        };
    }
    /// <summary>
    /// The static extension class exposes the catalogue as a method on the ErrorCodes type, so
    /// callers write the module's entries as a call chained off an ErrorCodes value.
    /// </summary>
    public static class CoursesAppErrorCodeExtension
    {
        /// <summary>
        /// The method returns a catalogue whose fields are fully initialized, because all the field
        /// initializers run inside the constructor call.
        /// </summary>
        public static CoursesAppErrorCodes CoursesApp(this ErrorCodes ec)
        {
            // A new catalogue is built on every call, so setting AdditionalErrorInformation on an
            // entry taken from one call leaves entries from other calls at null. To check which
            // error occurred, compare the Code string rather than the object returned.
            return new CoursesAppErrorCodes();
        }
    }
}
