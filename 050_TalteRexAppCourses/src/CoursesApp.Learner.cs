/*
 * Serves the learner and public actions of the courses app by wrapping existing catalog, lesson,
 * progress, enrollment, review, wishlist and certificate actions with gates and column pruning.
 * Public reads run the underlying read and then remove columns from each returned record, while
 * free-preview resources are served only when the lesson's placement shows it is free and its
 * course is published. Learner actions validate the request id first, then chain guard helpers
 * with ??, so the first non-null APIResult is the refusal and a null lets the wrapped action run.
 * Caller identity comes from GetCurrentUserId, and User, Section and Course fields are overwritten
 * before forwarding. Record lookups go through GetRecordFrom, which runs the database
 * GetRecordById action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Courses.Interfaces;
using TalteRex.App.Courses.Models;
using Newtonsoft.Json.Linq;

namespace TalteRex.App.Courses
{
    /// <summary>
    /// Learner-facing actions.
    ///
    /// Public counterparts: catalog, instructor and review reads pruned of
    /// private/internal columns. Free-preview lesson resources are served
    /// pruned as well.
    ///
    /// Learner endpoints: enrollment/access-gated reads and caller-owned
    /// writes. Enrollment on a paid course is refused until it is unlocked;
    /// enrolling on a free course is direct.
    /// </summary>
    public partial class CoursesApp : TalteRexAppBase, ICoursesApp
    {
        // MARK: - Public counterparts

        public async Task<APIResult> GetFreeLessonResourcesByLessonId(object obj)
        {
            // Validation runs before the preview check, so a missing or empty lesson id returns
            // DATA_NOT_VALID rather than NO_DATA_FOUND.
            var model = ActionHelper.DeserializeSingleValue<GetLessonResourcesByLessonIdModel>(obj);
            if (model == null || model.Lesson == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult("Lesson");
            }

            // The gate runs before the resource read, so the underlying query only runs for
            // lessons that pass IsFreePreviewLesson.
            if (!await IsFreePreviewLesson(model.Lesson))
            {
                // The resource list IS the lesson's content — callers get
                // nothing unless the lesson is a free preview.
                return Errors.CoursesApp.NO_DATA_FOUND.GetAPIResult();
            }

            // The original obj is forwarded unchanged to the internal read, and only its result is
            // pruned by StripPublicColumns.
            return StripPublicColumns(await GetLessonResourcesByLessonId(obj));
        }

        /// <summary>
        /// Preview gate: the lesson is free, its section exists, and the
        /// course is published.
        /// </summary>
        private async Task<bool> IsFreePreviewLesson(Guid lessonId)
        {
            // GetLessonPlacement returns null when either the lesson or its section record is
            // missing, which makes the gate false.
            var placement = await GetLessonPlacement(lessonId);
            // Because && short-circuits, the course record is only fetched when the placement
            // exists and the lesson is marked free, so a paid lesson costs no course query.
            return placement != null && placement.IsFree && await IsPublishedCourse(placement.Course);
        }

        /// <summary>Public pruned reads over the catalog stack.</summary>
        public async Task<APIResult> GetPublicCourseCategories(object obj) => StripPublicColumns(await this.GetCourseCategories(obj));
        public async Task<APIResult> GetPublicCourseCategoryById(object obj) => StripPublicColumns(await this.GetCourseCategoryById(obj));
        public async Task<APIResult> GetPublicCourseTags(object obj) => StripPublicColumns(await this.GetCourseTags(obj));
        public async Task<APIResult> GetPublicCourseTagById(object obj) => StripPublicColumns(await this.GetCourseTagById(obj));
        public async Task<APIResult> GetPublicCourseSkills(object obj) => StripPublicColumns(await this.GetCourseSkills(obj));
        public async Task<APIResult> GetPublicCourseSkillById(object obj) => StripPublicColumns(await this.GetCourseSkillById(obj));
        public async Task<APIResult> GetPublicCourseTypes(object obj) => StripPublicColumns(await this.GetCourseTypes(obj));
        public async Task<APIResult> GetPublicCourseTypeById(object obj) => StripPublicColumns(await this.GetCourseTypeById(obj));
        public async Task<APIResult> GetPublicPublishedCourses(object obj) => StripPublicColumns(await this.GetPublishedCourses(obj));
        public async Task<APIResult> GetPublicCoursesByCategory(object obj) => StripPublicColumns(await this.GetCoursesByCategory(obj));
        public async Task<APIResult> GetPublicCoursesByTags(object obj) => StripPublicColumns(await this.GetCoursesByTags(obj));
        public async Task<APIResult> GetPublicCoursesByCourseType(object obj) => StripPublicColumns(await this.GetCoursesByCourseType(obj));
        public async Task<APIResult> GetPublicCoursesByCountry(object obj) => StripPublicColumns(await this.GetCoursesByCountry(obj));
        public async Task<APIResult> GetPublicLatestCourses(object obj) => StripPublicColumns(await this.GetLatestCourses(obj));
        /// <summary>
        /// Instructor and review reads are pruned twice: StripPublicColumns runs first, then
        /// StripColumns removes the type-specific private keys from that already-pruned result.
        /// </summary>
        public async Task<APIResult> GetPublicInstructors(object obj) => StripColumns(StripPublicColumns(await this.GetInstructors(obj)), InstructorPrivateColumns);
        public async Task<APIResult> GetPublicInstructorById(object obj) => StripColumns(StripPublicColumns(await this.GetInstructorById(obj)), InstructorPrivateColumns);
        public async Task<APIResult> GetPublicCourseInstructors(object obj) => StripColumns(StripPublicColumns(await this.GetCourseInstructors(obj)), InstructorPrivateColumns);
        public async Task<APIResult> GetPublicCourseReviewsByCourse(object obj) => StripColumns(StripPublicColumns(await this.GetCourseReviewsByCourse(obj)), ReviewPrivateColumns);
        public async Task<APIResult> GetPublicCourseReviewById(object obj) => StripColumns(StripPublicColumns(await this.GetCourseReviewById(obj)), ReviewPrivateColumns);

        /// <summary>
        /// Removes the named keys in place from a single record, or from each record in a list.
        /// Failed results and null data are returned untouched, non-dictionary list items pass
        /// through as they are, and any other data shape is left unchanged.
        /// </summary>
        private static APIResult StripColumns(APIResult result, string[] columns)
        {
            object Strip(object item)
            {
                if (item is Dictionary<string, object> record)
                {
                    foreach (var column in columns)
                    {
                        // Dictionary.Remove on an absent key just returns false, so a column
                        // missing from a record is harmless.
                        record.Remove(column);
                    }
                }
                return item;
            }

            if (result.Success && result.Data != null)
            {
                // A list result is materialised with ToList into a new list holding the same, now
                // mutated, record objects; for example, three instructor records come back as a
                // three-item list with the private keys gone from each.
                result.Data = result.Data switch
                {
                    Dictionary<string, object> map => Strip(map),
                    IEnumerable<object> list => list.Select(Strip).ToList(),
                    _ => result.Data,
                };
            }
            return result;
        }

        // MARK: - Learner reads

        public async Task<APIResult> GetLearnerLessonById(object obj)
        {
            // Every lesson-content read follows one pattern: validate the id, then
            // CheckLessonAccess returns either a refusal or null, and only a null lets ?? run the
            // wrapped read.
            var model = ActionHelper.DeserializeSingleValue<GetLessonByIdModel>(obj);
            if (model == null || model.Id == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(GetLessonByIdModel.Id));
            }

            // The wrapped read receives the untouched obj, so it reads the same Id that was just
            // access-checked.
            return await this.CheckLessonAccess(model.Id) ?? await this.GetLessonById(obj);
        }

        public async Task<APIResult> GetLearnerLessonSlidesByLessonId(object obj)
        {
            var model = ActionHelper.DeserializeSingleValue<GetLessonSlidesByLessonIdModel>(obj);
            if (model == null || model.LessonId == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(GetLessonSlidesByLessonIdModel.LessonId));
            }

            return await this.CheckLessonAccess(model.LessonId) ?? await this.GetLessonSlidesByLessonId(obj);
        }

        public async Task<APIResult> GetLearnerLessonSlideById(object obj)
        {
            // When a slide or resource is fetched by its own id, its lesson isn't known in
            // advance, so the record is read first and KeepIfLessonAccessible decides whether that
            // result is returned.
            var slide = await this.GetLessonSlideById(obj);
            return await this.KeepIfLessonAccessible(slide);
        }

        public async Task<APIResult> GetLearnerLessonResourcesByLessonId(object obj)
        {
            var model = ActionHelper.DeserializeSingleValue<GetLessonResourcesByLessonIdModel>(obj);
            if (model == null || model.Lesson == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(GetLessonResourcesByLessonIdModel.Lesson));
            }

            return await this.CheckLessonAccess(model.Lesson) ?? await this.GetLessonResourcesByLessonId(obj);
        }

        public async Task<APIResult> GetLearnerLessonResourceById(object obj)
        {
            // Same read-then-filter order as the slide read above.
            var resource = await this.GetLessonResourceById(obj);
            return await this.KeepIfLessonAccessible(resource);
        }

        public async Task<APIResult> GetLearnerLessonQuizQuestions(object obj)
        {
            var model = ActionHelper.DeserializeSingleValue<GetLessonQuizQuestionsModel>(obj);
            if (model == null || model.LessonId == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(GetLessonQuizQuestionsModel.LessonId));
            }

            return await this.CheckLessonAccess(model.LessonId) ?? await this.GetLessonQuizQuestions(obj);
        }

        public async Task<APIResult> SubmitLearnerLessonQuiz(object obj)
        {
            var model = ActionHelper.DeserializeSingleValue<SubmitLessonQuizModel>(obj);
            if (model == null || model.Id == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(SubmitLessonQuizModel.Id));
            }

            // The submission carries only the quiz id, so the quiz record is loaded to find its
            // Lesson; a missing quiz returns NO_DATA_FOUND before any access check runs.
            var quiz = await this.GetRecordFrom("OBROVIK_APP_COURSES_LESSON_QUIZZES", model.Id);
            if (quiz == null)
            {
                return Errors.CoursesApp.NO_DATA_FOUND.GetAPIResult();
            }

            // Access is judged on the quiz's own lesson, then the original obj is submitted
            // unchanged.
            return await this.CheckLessonAccess(this.GetRecordGuid(quiz, "Lesson")) ?? await this.SubmitLessonQuiz(obj);
        }

        // MARK: - Learner progress & enrollment

        public async Task<APIResult> GetMyEnrollments(object obj)
        {
            // An empty Guid means there is no current user, so the request is refused before any
            // read.
            var caller = await this.GetCurrentUserId();
            if (caller == Guid.Empty)
            {
                return Errors.CoursesApp.USER_NOT_AUTHENTICATED.GetAPIResult();
            }

            // The user filter is built from the caller id alone and obj is never read, so a caller
            // can only list their own enrollments.
            var results = await this.GetUserEnrollmentsByUser(JObject.FromObject(new GetUserEnrollmentsByUserModel { User = caller }));
            // The enrollment list is passed with the caller id through WithEnrollmentAccess before
            // it is returned.
            return await WithEnrollmentAccess(results, caller);
        }

        public async Task<APIResult> GetMyEnrollmentById(object obj)
        {
            // Reads by id first, then KeepIfOwnedByCaller checks the record's User field against
            // the caller.
            var enrollment = await this.GetUserEnrollmentById(obj);
            return await this.KeepIfOwnedByCaller(enrollment, nameof(UserEnrollments.User));
        }

        public async Task<APIResult> GetMyLessonProgress(object obj)
        {
            var caller = await this.GetCurrentUserId();
            if (caller == Guid.Empty)
            {
                return Errors.CoursesApp.USER_NOT_AUTHENTICATED.GetAPIResult();
            }

            // When deserialization yields null a blank model is used, and User is then
            // overwritten, so any user id in the request is replaced by the caller's.
            var model = ActionHelper.DeserializeSingleValue<GetUserLessonProgressByUserModel>(obj) ?? new GetUserLessonProgressByUserModel();
            model.User = caller;
            return await this.GetUserLessonProgressByUser(JObject.FromObject(model));
        }

        public async Task<APIResult> GetMyLessonProgressById(object obj)
        {
            var progress = await this.GetUserLessonProgressById(obj);
            return await this.KeepIfOwnedByCaller(progress, nameof(UserLessonProgress.User));
        }

        public async Task<APIResult> CreateMyLessonProgress(object obj)
        {
            var caller = await this.GetCurrentUserId();
            if (caller == Guid.Empty)
            {
                return Errors.CoursesApp.USER_NOT_AUTHENTICATED.GetAPIResult();
            }

            var requestData = ActionHelper.DeserializeSingleValue<CreateUserLessonProgressModel>(obj);
            if (requestData == null || requestData.Lesson == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(CreateUserLessonProgressModel.Lesson));
            }

            // The placement gives the real Section and Course for the lesson, which are later
            // stamped onto the row instead of trusting client values.
            var placement = await this.GetLessonPlacement(requestData.Lesson);
            if (placement == null)
            {
                return Errors.CoursesApp.NO_DATA_FOUND.GetAPIResult();
            }

            // The caller needs access to the lesson's course before a
            // progress row is stamped onto it.
            var denied = await this.CheckCourseAccess(caller, placement.Course);
            if (denied != null)
            {
                return denied;
            }

            // Overwrites any client-supplied User, Section and Course; a request naming another
            // user still creates the row for the caller, under the lesson's actual section and
            // course.
            requestData.User = caller;
            requestData.Section = placement.Section;
            requestData.Course = placement.Course;
            return await this.CreateUserLessonProgress(JObject.FromObject(requestData));
        }

        public async Task<APIResult> UpdateMyLessonProgress(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<UpdateUserLessonProgressModel>(obj);
            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(UpdateUserLessonProgressModel.Id));
            }

            // Three steps are chained by ??: ownership of the progress row, then access to the
            // course stored on that row, then the update. The first non-null result stops the
            // chain, and the update receives the original obj.
            return await this.CheckOwnedByCaller("OBROVIK_APP_COURSES_USER_LESSON_PROGRESS", requestData.Id, nameof(UserLessonProgress.User))
                ?? await this.CheckCourseAccessOfRecord("OBROVIK_APP_COURSES_USER_LESSON_PROGRESS", requestData.Id)
                ?? await this.UpdateUserLessonProgress(obj);
        }

        /// <summary>
        /// The caller must have access to the course a record points at —
        /// the course-access gate shared by the caller-owned progress and
        /// enrollment updates.
        /// </summary>
        private async Task<APIResult?> CheckCourseAccessOfRecord(string collection, Guid id)
        {
            // A missing record returns NO_DATA_FOUND rather than null, so the caller's ?? chain
            // stops here.
            var record = await this.GetRecordFrom(collection, id);
            if (record == null)
            {
                return Errors.CoursesApp.NO_DATA_FOUND.GetAPIResult();
            }

            var caller = await this.GetCurrentUserId();
            // The key read is the string "Course", produced by nameof on the progress model, which
            // also matches the Course field used when enrollment rows are created.
            return await this.CheckCourseAccess(caller, this.GetRecordGuid(record, nameof(UserLessonProgress.Course)));
        }

        /// <summary>
        /// Creates the caller's enrollment record — the free-enrollment path
        /// only. Paid courses are refused until the learner unlocks them.
        /// </summary>
        public async Task<APIResult> CreateMyEnrollment(object obj)
        {
            var caller = await this.GetCurrentUserId();
            if (caller == Guid.Empty)
            {
                return Errors.CoursesApp.USER_NOT_AUTHENTICATED.GetAPIResult();
            }

            var requestData = ActionHelper.DeserializeSingleValue<CreateUserEnrollmentModel>(obj);
            if (requestData == null || requestData.Course == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(CreateUserEnrollmentModel.Course));
            }

            // The course is read for its price, and IsPublishedCourse reads it again for its
            // status; a missing or unpublished course both yield COURSE_NOT_FOUND.
            var course = await this.GetCourseRecordById(requestData.Course);
            if (course == null || !await this.IsPublishedCourse(requestData.Course))
            {
                return Errors.CoursesApp.COURSE_NOT_FOUND.GetAPIResult();
            }

            // Paid courses need a successful unlock first. Free courses
            // (price zero) enroll directly.
            if (this.GetCourseCreditPrice(course) > 0)
            {
                return Errors.CoursesApp.COURSE_REQUIRES_UNLOCK.GetAPIResult();
            }

            // A fresh model is built so that only the caller, the course and the current UTC time
            // reach the create action; any other request fields are dropped.
            var enrollment = new CreateUserEnrollmentModel
            {
                User = caller,
                Course = requestData.Course,
                EnrolledOn = DateTime.UtcNow,
            };
            return await this.CreateUserEnrollment(JObject.FromObject(enrollment));
        }

        /// <summary>
        /// Updates only the caller's own enrollment progress state; only
        /// LastAccessedOn / ProgressPercentage / IsCompleted / CompletedOn
        /// are forwarded.
        /// </summary>
        public async Task<APIResult> UpdateMyEnrollment(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<UpdateUserEnrollmentModel>(obj);
            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(UpdateUserEnrollmentModel.Id));
            }

            // Ownership is checked before course access, so a caller probing someone else's
            // enrollment gets the ownership refusal and never reaches the course lookup.
            var denied = await this.CheckOwnedByCaller("OBROVIK_APP_COURSES_USER_ENROLLMENTS", requestData.Id, nameof(UserEnrollments.User))
                ?? await this.CheckCourseAccessOfRecord("OBROVIK_APP_COURSES_USER_ENROLLMENTS", requestData.Id);
            if (denied != null)
            {
                return denied;
            }

            // Copying only these five fields drops User, Course and anything else in the request
            // before UpdateUserEnrollment sees it.
            var update = new UpdateUserEnrollmentModel
            {
                Id = requestData.Id,
                LastAccessedOn = requestData.LastAccessedOn,
                ProgressPercentage = requestData.ProgressPercentage,
                IsCompleted = requestData.IsCompleted,
                CompletedOn = requestData.CompletedOn,
            };
            return await this.UpdateUserEnrollment(JObject.FromObject(update));
        }

        /// <summary>
        /// Removes the caller's own wishlist entries only (request ids are
        /// intersected with the caller's own records).
        /// </summary>
        public async Task<APIResult> RemoveMyCoursesFromWishlists(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<RemoveCoursesFromWishlistsModel>(obj);
            // A null or empty id list is rejected before authentication is checked.
            if (requestData == null || requestData.Ids == null || !requestData.Ids.Any())
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(RemoveCoursesFromWishlistsModel.Ids));
            }

            var caller = await this.GetCurrentUserId();
            if (caller == Guid.Empty)
            {
                return Errors.CoursesApp.USER_NOT_AUTHENTICATED.GetAPIResult();
            }

            var own = new List<Guid>();
            // Distinct means a repeated id is looked up and forwarded once, and ids that don't
            // exist or have another CreatedBy are silently dropped; for example, a request of [A,
            // A, B] where only A is the caller's forwards [A].
            foreach (var id in requestData.Ids.Distinct())
            {
                var subscription = await this.GetRecordFrom("OBROVIK_APP_COURSES_WISHLISTS", id);
                if (subscription != null && this.GetRecordGuid(subscription, nameof(WishLists.CreatedBy)) == caller)
                {
                    own.Add(id);
                }
            }

            // When nothing survives the filter, NO_DATA_FOUND is returned instead of calling
            // remove with an empty list.
            if (own.Count == 0)
            {
                return Errors.CoursesApp.NO_DATA_FOUND.GetAPIResult();
            }

            // Only the Ids list is replaced; every other field of the request is forwarded as
            // sent.
            requestData.Ids = own;
            return await this.RemoveCoursesFromWishlists(JObject.FromObject(requestData));
        }

        /// <summary>
        /// Creates a review authored by the caller. IsApproved and
        /// HelpfulCount are ignored from the request; IsVerifiedPurchase is
        /// derived server-side from the enrollment record.
        /// </summary>
        public async Task<APIResult> CreateMyCourseReview(object obj)
        {
            var caller = await this.GetCurrentUserId();
            if (caller == Guid.Empty)
            {
                return Errors.CoursesApp.USER_NOT_AUTHENTICATED.GetAPIResult();
            }

            var requestData = ActionHelper.DeserializeSingleValue<CreateCourseReviewModel>(obj);
            if (requestData == null || requestData.Course == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(CreateCourseReviewModel.Course));
            }

            // Reviews can only be created on published courses; an unknown course also fails this
            // check.
            if (!await this.IsPublishedCourse(requestData.Course))
            {
                return Errors.CoursesApp.COURSE_NOT_FOUND.GetAPIResult();
            }

            requestData.User = caller;
            // IsApproved and HelpfulCount are set to null, so client-sent values never reach
            // CreateCourseReview.
            requestData.IsApproved = null;
            requestData.HelpfulCount = null;
            // IsVerifiedPurchase is true exactly when FindEnrollmentRecord finds a record for this
            // caller and course, whatever the request claimed.
            requestData.IsVerifiedPurchase = await this.FindEnrollmentRecord(caller, requestData.Course) != null;

            return await this.CreateCourseReview(JObject.FromObject(requestData));
        }


        // MARK: - Learner server actions

        /// <summary>
        /// Server-side completion certificate: only the caller's own
        /// certificate is rendered to PDF.
        /// </summary>
        public async Task<APIResult> GetMyCertificatePdf(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetCertificatePdfModel>(obj);
            if (requestData == null || requestData.Id == Guid.Empty)
            {
                return Errors.CoursesApp.DATA_NOT_VALID.GetAPIResult(nameof(GetCertificatePdfModel.Id));
            }

            // Ownership is checked on the certificate's User field; when it passes, the original
            // obj goes to GetCertificatePdf.
            return await this.CheckOwnedByCaller("OBROVIK_APP_COURSES_CERTIFICATES", requestData.Id, nameof(Certificates.User))
                ?? await this.GetCertificatePdf(obj);
        }

        // MARK: - Record helpers

        private async Task<Dictionary<string, object>?> GetRecordFrom(string collection, Guid id)
        {
            // An empty id returns null without running the database action, so a blank Guid taken
            // from a record ends in the caller's not-found path.
            if (id == Guid.Empty)
            {
                return null;
            }

            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel { Collection = collection, Id = id },
            }, null);
            // A failed action and non-dictionary data both map to null, so callers only need a
            // null check.
            return result.Success ? result.Data as Dictionary<string, object> : null;
        }

        private async Task<bool> IsPublishedCourse(Guid courseId)
        {
            var course = await this.GetRecordFrom("OBROVIK_APP_COURSES_COURSES", courseId);
            // The status is read as a string from CourseStatus and judged by IsPublishedStatus; a
            // missing course is never published.
            return course != null && IsPublishedStatus(GetRecordString(course, "CourseStatus"));
        }

        private async Task<LessonPlacement?> GetLessonPlacement(Guid lessonId)
        {
            // Walks from the lesson to its section, and the course id comes from the section
            // record rather than the lesson.
            var lesson = await this.GetRecordFrom("OBROVIK_APP_COURSES_LESSONS", lessonId);
            if (lesson == null)
            {
                return null;
            }

            var sectionId = this.GetRecordGuid(lesson, "Section");
            var section = await this.GetRecordFrom("OBROVIK_APP_COURSES_SECTIONS", sectionId);
            if (section == null)
            {
                return null;
            }

            // IsFree is taken from the lesson record, so preview status is decided per lesson
            // while the course is decided by its section.
            return new LessonPlacement(sectionId, this.GetRecordGuid(section, "Course"), GetRecordBool(lesson, "IsFree"));
        }
    }
}
