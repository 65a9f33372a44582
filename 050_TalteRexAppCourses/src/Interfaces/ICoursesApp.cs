/*
 * Declares every asynchronous operation the courses app exposes. It covers catalogue queries; CRUD
 * on categories, tags, skills, types, courses, instructors, sections, lessons, resources, slides
 * and quizzes; enrollment, progress, reviews, wishlists and certificates; draft import; and course
 * unlocking. Every member returns a Task of APIResult, so callers read one result shape whatever
 * the operation. All but one take a single dynamic payload, so the interface fixes no field names:
 * each implementation reads fields at run time, and a misspelt one only shows up then. Five
 * members take no argument at all.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Courses.Models;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.Courses.Interfaces
{
    /// <summary>
    /// Every implementing class must supply each member, so adding one here breaks each
    /// implementation until it follows.
    /// </summary>
    public interface ICoursesApp
    {
        Task<APIResult> GetPublishedCourses(dynamic obj);
        Task<APIResult> GetUsersLists();
        /// <summary>
        /// Category, tag, skill and type each get the same create, update, delete, list and
        /// get-by-id set, though the order differs between blocks. Each delete is named in the
        /// plural.
        /// </summary>
        Task<APIResult> CreateCourseCategory(dynamic obj);
        Task<APIResult> UpdateCourseCategory(dynamic obj);
        Task<APIResult> DeleteCourseCategories(dynamic obj);
        Task<APIResult> GetCourseCategories(dynamic obj);
        Task<APIResult> GetCourseCategoryById(dynamic obj);
        Task<APIResult> GetCourseTags(dynamic obj);
        Task<APIResult> GetCourseTagById(dynamic obj);
        Task<APIResult> CreateCourseTag(dynamic obj);
        Task<APIResult> UpdateCourseTag(dynamic obj);
        Task<APIResult> DeleteCourseTags(dynamic obj);
        Task<APIResult> DeleteCourseSkills(dynamic obj);
        Task<APIResult> GetCourseSkills(dynamic obj);
        Task<APIResult> GetCourseSkillById(dynamic obj);
        Task<APIResult> CreateCourseSkill(dynamic obj);
        Task<APIResult> UpdateCourseSkill(dynamic obj);
        Task<APIResult> UpdateCourseType(dynamic obj);
        Task<APIResult> CreateCourseType(dynamic obj);
        Task<APIResult> DeleteCourseTypes(dynamic obj);
        Task<APIResult> GetCourseTypes(dynamic obj);
        Task<APIResult> GetCourseTypeById(dynamic obj);
        Task<APIResult> GetCourses(dynamic obj);
        Task<APIResult> GetCourseById(dynamic obj);
        Task<APIResult> CreateCourse(dynamic obj);
        Task<APIResult> UpdateCourse(dynamic obj);
        Task<APIResult> DeleteCourses(dynamic obj);
        /// <summary>
        /// Takes no payload, so it cannot be aimed at one record; what gets cleared is decided
        /// inside the implementation.
        /// </summary>
        Task<APIResult> ClearCache();
        Task<APIResult> GetCourseBySlug(dynamic obj);
        Task<APIResult> GetInstructors(dynamic obj);
        Task<APIResult> GetInstructorById(dynamic obj);
        Task<APIResult> CreateInstructor(dynamic obj);
        Task<APIResult> UpdateInstructor(dynamic obj);
        Task<APIResult> DeleteInstructors(dynamic obj);
        Task<APIResult> GetCourseInstructors(dynamic obj);
        /// <summary>
        /// These three act on the pairing of instructor and course rather than on either record.
        /// The instructor records have their own CRUD just above.
        /// </summary>
        Task<APIResult> AssignInstructorToCourse(dynamic obj);
        Task<APIResult> RemoveCourseInstructor(dynamic obj);
        Task<APIResult> RemoveAllInstructorCourses(dynamic obj);
        Task<APIResult> GetSections(dynamic obj);
        Task<APIResult> GetSectionById(dynamic obj);
        Task<APIResult> CreateSection(dynamic obj);
        Task<APIResult> UpdateSection(dynamic obj);
        Task<APIResult> DeleteSections(dynamic obj);
        Task<APIResult> GetLessons(dynamic obj);
        Task<APIResult> GetLessonById(dynamic obj);
        Task<APIResult> CreateLesson(dynamic obj);
        Task<APIResult> UpdateLesson(dynamic obj);
        Task<APIResult> DeleteLessons(dynamic obj);
        Task<APIResult> CreateLessonResource(dynamic obj);
        Task<APIResult> UpdateLessonResource(dynamic obj);
        Task<APIResult> DeleteLessonResources(dynamic obj);
        Task<APIResult> GetLessonResources(dynamic obj);
        Task<APIResult> GetLessonResourceById(dynamic obj);
        Task<APIResult> GetLessonResourcesByLessonId(dynamic obj);
        Task<APIResult> GetUserEnrollments(dynamic obj);
        Task<APIResult> GetUserEnrollmentById(dynamic obj);
        Task<APIResult> CreateUserEnrollment(dynamic obj);
        Task<APIResult> DeleteUserEnrollments(dynamic obj);
        Task<APIResult> UpdateUserEnrollment(dynamic obj);
        Task<APIResult> GetUserEnrollmentsByUser(dynamic obj);
        Task<APIResult> GetUserLessonProgress(dynamic obj);
        Task<APIResult> UpdateUserLessonProgress(dynamic obj);
        Task<APIResult> GetUserLessonProgressByUser(dynamic obj);
        Task<APIResult> GetUserLessonProgressById(dynamic obj);
        Task<APIResult> CreateUserLessonProgress(dynamic obj);
        Task<APIResult> DeleteUserLessonProgress(dynamic obj);
        Task<APIResult> GetCourseReviewById(dynamic obj);
        Task<APIResult> GetCourseReviewsByCourse(dynamic obj);
        Task<APIResult> CreateCourseReview(dynamic obj);
        Task<APIResult> UpdateCourseReview(dynamic obj);
        Task<APIResult> DeleteCourseReviews(dynamic obj);
        Task<APIResult> GetCoursesByCategory(dynamic obj);
        Task<APIResult> GetCoursesByTags(dynamic obj);
        Task<APIResult> GetCoursesByCourseType(dynamic obj);
        Task<APIResult> GetPublishedCourseById(dynamic obj);
        Task<APIResult> GetCoursesByCountry(dynamic obj);
        Task<APIResult> GetLatestCourses(dynamic obj);
        Task<APIResult> GetLessonsByCourseId(dynamic obj);
        Task<APIResult> GetSectionsByCourseId(dynamic obj);
        Task<APIResult> ChangeLeadInstructor(dynamic obj);
        Task<APIResult> GetLessonSlides(dynamic obj);
        Task<APIResult> CreateLessonSlide(dynamic obj);
        Task<APIResult> UpdateLessonSlide(dynamic obj);
        Task<APIResult> GetLessonSlidesByLessonId(dynamic obj);
        Task<APIResult> GetLessonSlideById(dynamic obj);
        Task<APIResult> DeleteLessonSlides(dynamic obj);
        /// <summary>
        /// Deletes by lesson rather than by slide id, as DeleteLessonQuizByLessonId does for
        /// quizzes below, so one call can clear what hangs off a lesson.
        /// </summary>
        Task<APIResult> DeleteLessonSlidesByLessonId(dynamic obj);
        Task<APIResult> GetLessonQuizzes(dynamic obj);
        Task<APIResult> GetLessonQuizzesByLessonId(dynamic obj);
        Task<APIResult> GetLessonQuizById(dynamic obj);
        Task<APIResult> DeleteLessonQuizzes(dynamic obj);
        Task<APIResult> DeleteLessonQuizByLessonId(dynamic obj);
        Task<APIResult> CreateLessonQuiz(dynamic obj);
        Task<APIResult> UpdateLessonQuiz(dynamic obj);
        /// <summary>
        /// Nothing in these two signatures ties a submission to an earlier fetch of questions, so
        /// the submit payload must carry whatever the implementation checks answers against.
        /// </summary>
        Task<APIResult> GetLessonQuizQuestions(dynamic obj);
        Task<APIResult> SubmitLessonQuiz(dynamic obj);

        Task<APIResult> AddCourseToWishlist(dynamic obj);
        Task<APIResult> RemoveCoursesFromWishlists(dynamic obj);
        Task<APIResult> GetWishlistCourses(dynamic obj);
        /// <summary>
        /// Unlike the other three wishlist members, this one takes no payload.
        /// </summary>
        Task<APIResult> GetWishlistsTags();
        Task<APIResult> GetCourseCertificate(dynamic obj);
        /// <summary>
        /// These two take no payload, unlike the other certificate members, which each take one
        /// dynamic object.
        /// </summary>
        Task<APIResult> GetUserCertificates();
        Task<APIResult> GetUserCourseStatistics();
        Task<APIResult> VerifyCourseCertificate(dynamic obj);
        Task<APIResult> IssueCourseCertificate(dynamic obj);
        Task<APIResult> GetCertificatePdf(dynamic obj);
        Task<APIResult> GetCertificates(dynamic obj);
        Task<APIResult> RevokeCertificate(dynamic obj);
        Task<APIResult> DeleteCertificates(dynamic obj);
        /// <summary>
        /// The only member with typed parameters: a draft request model and the upload as an
        /// ASP.NET Core IFormFile, which comes from a form post rather than a loose payload.
        /// ApplyCourseDraft on the next line takes a dynamic object, so nothing here links the two
        /// calls. Whatever the apply step needs must arrive in its payload or be kept by the
        /// implementation.
        /// </summary>
        Task<APIResult> GenerateCourseDraft(GenerateCourseDraftModel request, IFormFile formFile);
        Task<APIResult> ApplyCourseDraft(dynamic obj);
        /// <summary>
        /// Both return the untyped APIResult, so a caller checking whether access was granted must
        /// know which field the implementation writes.
        /// </summary>
        Task<APIResult> UnlockCourse(dynamic obj);
        Task<APIResult> GetCourseAccess(dynamic obj);
    }
}
