/*
 * Defines the string identifiers for the courses module, grouped by what they act on: categories,
 * tags, skills, types, courses, instructors, sections, lessons, resources, enrollments, progress,
 * reviews, slides, quizzes, wishlists, certificates, drafts, access and cache. The Courses()
 * extension on AppActions returns a new CoursesAppActions on each call, so every caller starts
 * from these initializer values. No code here reads or compares the values; the class only carries
 * them. In most fields the value is the shared prefix followed by the field name in upper snake
 * case, for example GetCourses becomes OBROVIK_APP_COURSES_GET_COURSES.
 */
namespace TalteRex.App.Courses;

/// <summary>
/// Holds one string identifier per course action. Every value starts with "OBROVIK_APP_COURSES_", which
/// keeps these names apart from identifiers of other modules. These are mutable instance fields,
/// not constants. Changing one on an instance affects only that instance, because every call to
/// Courses() builds a fresh object.
/// </summary>
public class CoursesAppActions
{
    /// <summary>
    /// This is the only identifier outside the per-entity groups below. Like the rest, its value is
    /// the prefix plus GET_USERS_LIST.
    /// </summary>
    public string GetUsersList = "OBROVIK_APP_COURSES_GET_USERS_LIST";

    /// <summary>
    /// The category group sets the pattern that tags, skills and types repeat: Create, a Get list,
    /// a Get by id, Update, and a Delete whose field name and value are plural.
    /// </summary>
    public string CreateCourseCategory = "OBROVIK_APP_COURSES_CREATE_COURSE_CATEGORY";
    public string GetCourseCategories = "OBROVIK_APP_COURSES_GET_COURSE_CATEGORIES";
    public string GetCourseCategoryById = "OBROVIK_APP_COURSES_GET_COURSE_CATEGORY_BY_ID";
    public string UpdateCourseCategory = "OBROVIK_APP_COURSES_UPDATE_COURSE_CATEGORY";
    public string DeleteCourseCategories = "OBROVIK_APP_COURSES_DELETE_COURSE_CATEGORIES";

    public string CreateCourseTag = "OBROVIK_APP_COURSES_CREATE_COURSE_TAG";
    public string GetCourseTags = "OBROVIK_APP_COURSES_GET_COURSE_TAGS";
    public string GetCourseTagById = "OBROVIK_APP_COURSES_GET_COURSE_TAG_BY_ID";
    public string UpdateCourseTag = "OBROVIK_APP_COURSES_UPDATE_COURSE_TAG";
    public string DeleteCourseTags = "OBROVIK_APP_COURSES_DELETE_COURSE_TAGS";

    /// <summary>
    /// Skills and types carry the same five actions as categories and tags but list the Get fields
    /// first. Field order inside a group varies between groups and has no bearing on any value.
    /// </summary>
    public string GetCourseSkills = "OBROVIK_APP_COURSES_GET_COURSE_SKILLS";
    public string GetCourseSkillById = "OBROVIK_APP_COURSES_GET_COURSE_SKILL_BY_ID";
    public string CreateCourseSkill = "OBROVIK_APP_COURSES_CREATE_COURSE_SKILL";
    public string UpdateCourseSkill = "OBROVIK_APP_COURSES_UPDATE_COURSE_SKILL";
    public string DeleteCourseSkills = "OBROVIK_APP_COURSES_DELETE_COURSE_SKILLS";

    public string GetCourseTypes = "OBROVIK_APP_COURSES_GET_COURSE_TYPES";
    public string GetCourseTypeById = "OBROVIK_APP_COURSES_GET_COURSE_TYPE_BY_ID";
    public string CreateCourseType = "OBROVIK_APP_COURSES_CREATE_COURSE_TYPE";
    public string UpdateCourseType = "OBROVIK_APP_COURSES_UPDATE_COURSE_TYPE";
    public string DeleteCourseTypes = "OBROVIK_APP_COURSES_DELETE_COURSE_TYPES";

    /// <summary>
    /// Courses add GetCourseBySlug to the usual five. A course therefore has two single-item
    /// lookups, by id and by slug, and each has its own identifier.
    /// </summary>
    public string CreateCourse = "OBROVIK_APP_COURSES_CREATE_COURSE";
    public string GetCourses = "OBROVIK_APP_COURSES_GET_COURSES";
    public string GetCourseById = "OBROVIK_APP_COURSES_GET_COURSE_BY_ID";
    public string UpdateCourse = "OBROVIK_APP_COURSES_UPDATE_COURSE";
    public string DeleteCourses = "OBROVIK_APP_COURSES_DELETE_COURSES";
    public string GetCourseBySlug = "OBROVIK_APP_COURSES_GET_COURSE_BY_SLUG";

    /// <summary>
    /// These cover the instructor records themselves. Linking instructors to courses uses the
    /// separate identifiers just below.
    /// </summary>
    public string CreateInstructor = "OBROVIK_APP_COURSES_CREATE_INSTRUCTOR";
    public string UpdateInstructor = "OBROVIK_APP_COURSES_UPDATE_INSTRUCTOR";
    public string DeleteInstructors = "OBROVIK_APP_COURSES_DELETE_INSTRUCTORS";
    public string GetInstructors = "OBROVIK_APP_COURSES_GET_INSTRUCTORS";
    public string GetInstructorById = "OBROVIK_APP_COURSES_GET_INSTRUCTOR_BY_ID";

    /// <summary>
    /// The link identifiers are assign, list per course, remove one, and remove all courses of an
    /// instructor. ChangeLeadInstructor further down also concerns this link but sits outside the
    /// group.
    /// </summary>
    public string AssignInstructorToCourse = "OBROVIK_APP_COURSES_ASSIGN_INSTRUCTOR_TO_COURSE";
    public string GetCourseInstructors = "OBROVIK_APP_COURSES_GET_COURSE_INSTRUCTORS";
    public string RemoveCourseInstructor = "OBROVIK_APP_COURSES_REMOVE_COURSE_INSTRUCTOR";
    public string RemoveAllInstructorCourses = "OBROVIK_APP_COURSES_REMOVE_ALL_INSTRUCTOR_COURSES";

    public string GetSections = "OBROVIK_APP_COURSES_GET_SECTIONS";
    public string GetSectionById = "OBROVIK_APP_COURSES_GET_SECTION_BY_ID";
    public string CreateSection = "OBROVIK_APP_COURSES_CREATE_SECTION";
    public string UpdateSection = "OBROVIK_APP_COURSES_UPDATE_SECTION";
    public string DeleteSections = "OBROVIK_APP_COURSES_DELETE_SECTIONS";

    public string GetLessons = "OBROVIK_APP_COURSES_GET_LESSONS";
    public string GetLessonById = "OBROVIK_APP_COURSES_GET_LESSON_BY_ID";
    public string CreateLesson = "OBROVIK_APP_COURSES_CREATE_LESSON";
    public string UpdateLesson = "OBROVIK_APP_COURSES_UPDATE_LESSON";
    public string DeleteLessons = "OBROVIK_APP_COURSES_DELETE_LESSONS";

    public string GetLessonResources = "OBROVIK_APP_COURSES_GET_LESSON_RESOURCES";
    public string GetLessonResourceById = "OBROVIK_APP_COURSES_GET_LESSON_RESOURCE_BY_ID";
    public string CreateLessonResource = "OBROVIK_APP_COURSES_CREATE_LESSON_RESOURCE";
    public string UpdateLessonResource = "OBROVIK_APP_COURSES_UPDATE_LESSON_RESOURCE";
    public string DeleteLessonResources = "OBROVIK_APP_COURSES_DELETE_LESSON_RESOURCES";
    /// <summary>
    /// The field name ends in ResourcesByLessonId while the value reads RESOURCE_BY_LESSON_ID. The
    /// string, not the field name, is the identifier, so anything matching on it must use the value
    /// exactly as written.
    /// </summary>
    public string GetLessonResourcesByLessonId = "OBROVIK_APP_COURSES_GET_LESSON_RESOURCE_BY_LESSON_ID";

    /// <summary>
    /// Enrollments add GetUserEnrollmentsByUser next to the plain list and the by-id lookup, giving
    /// three read identifiers.
    /// </summary>
    public string GetUserEnrollments = "OBROVIK_APP_COURSES_GET_USER_ENROLLMENTS";
    public string GetUserEnrollmentById = "OBROVIK_APP_COURSES_GET_USER_ENROLLMENT_BY_ID";
    public string CreateUserEnrollment = "OBROVIK_APP_COURSES_CREATE_USER_ENROLLMENT";
    public string UpdateUserEnrollment = "OBROVIK_APP_COURSES_UPDATE_USER_ENROLLMENT";
    public string DeleteUserEnrollments = "OBROVIK_APP_COURSES_DELETE_USER_ENROLLMENTS";
    public string GetUserEnrollmentsByUser = "OBROVIK_APP_COURSES_GET_USER_ENROLLMENTS_BY_USER";

    /// <summary>
    /// This group keeps the singular Progress throughout, including DeleteUserLessonProgress,
    /// whereas most other groups use plural Delete names.
    /// </summary>
    public string GetUserLessonProgress = "OBROVIK_APP_COURSES_GET_USER_LESSON_PROGRESS";
    public string GetUserLessonProgressById = "OBROVIK_APP_COURSES_GET_USER_LESSON_PROGRESS_BY_ID";
    public string GetUserLessonProgressByUser = "OBROVIK_APP_COURSES_GET_USER_LESSON_PROGRESS_BY_USER";
    public string CreateUserLessonProgress = "OBROVIK_APP_COURSES_CREATE_USER_LESSON_PROGRESS";
    public string UpdateUserLessonProgress = "OBROVIK_APP_COURSES_UPDATE_USER_LESSON_PROGRESS";
    public string DeleteUserLessonProgress = "OBROVIK_APP_COURSES_DELETE_USER_LESSON_PROGRESS";

    /// <summary>
    /// Reviews have no plain list identifier. Listing goes through GetCourseReviewsByCourse, which
    /// is the only read of many reviews here.
    /// </summary>
    public string CreateCourseReview = "OBROVIK_APP_COURSES_CREATE_COURSE_REVIEW";
    public string UpdateCourseReview = "OBROVIK_APP_COURSES_UPDATE_COURSE_REVIEW";
    public string DeleteCourseReviews = "OBROVIK_APP_COURSES_DELETE_COURSE_REVIEWS";
    public string GetCourseReviewsByCourse = "OBROVIK_APP_COURSES_GET_COURSE_REVIEWS_BY_COURSE";
    public string GetCourseReviewById = "OBROVIK_APP_COURSES_GET_COURSE_REVIEW_BY_ID";

    /// <summary>
    /// From here to GetSectionsByCourseId each field is a single read identifier with no create,
    /// update or delete partner.
    /// </summary>
    public string GetActiveCourses = "OBROVIK_APP_COURSES_GET_ACTIVE_COURSES";

    public string GetPublishedCourses = "OBROVIK_APP_COURSES_GET_PUBLISHED_COURSES";

    /// <summary>
    /// These mirror GetCourseById and GetCourseBySlug, but each value includes PUBLISHED. That
    /// keeps the published lookups distinct from the general ones by string alone.
    /// </summary>
    public string GetPublishedCourseById = "OBROVIK_APP_COURSES_GET_PUBLISHED_COURSE_BY_ID";
    public string GetPublishedCourseBySlug = "OBROVIK_APP_COURSES_GET_PUBLISHED_COURSE_BY_SLUG";

    public string GetCoursesByCategory = "OBROVIK_APP_COURSES_GET_COURSES_BY_CATEGORY";

    public string GetCoursesByTags = "OBROVIK_APP_COURSES_GET_COURSES_BY_TAGS";

    public string GetCoursesByCountry = "OBROVIK_APP_COURSES_GET_COURSES_BY_COUNTRY";

    public string GetCoursesByCourseType = "OBROVIK_APP_COURSES_GET_COURSES_BY_COURSE_TYPE";

    public string GetLatestCourses = "OBROVIK_APP_COURSES_GET_LATEST_COURSES";
    public string GetLessonsByCourseId = "OBROVIK_APP_COURSES_GET_LESSONS_BY_COURSE_ID";
    public string GetSectionsByCourseId = "OBROVIK_APP_COURSES_GET_SECTIONS_BY_COURSE_ID";

    public string ChangeLeadInstructor = "OBROVIK_APP_COURSES_CHANGE_LEAD_INSTRUCTOR";

    // Lesson Slides
    public string GetLessonSlides = "OBROVIK_APP_COURSES_GET_LESSON_SLIDES";
    /// <summary>
    /// Slides and quizzes each have ByLessonId variants for both Get and Delete. Lesson resources
    /// have only the Get variant.
    /// </summary>
    public string GetLessonSlidesByLessonId = "OBROVIK_APP_COURSES_GET_LESSON_SLIDES_BY_LESSON_ID";
    public string GetLessonSlideById = "OBROVIK_APP_COURSES_GET_LESSON_SLIDE_BY_ID";
    public string DeleteLessonSlides = "OBROVIK_APP_COURSES_DELETE_LESSON_SLIDES";
    public string DeleteLessonSlidesByLessonId = "OBROVIK_APP_COURSES_DELETE_LESSON_SLIDES_BY_LESSON_ID";
    public string CreateLessonSlide = "OBROVIK_APP_COURSES_CREATE_LESSON_SLIDE";
    public string UpdateLessonSlide = "OBROVIK_APP_COURSES_UPDATE_LESSON_SLIDE";

    // Lesson Quizzes
    public string GetLessonQuizzes = "OBROVIK_APP_COURSES_GET_LESSON_QUIZZES";
    public string GetLessonQuizzesByLessonId = "OBROVIK_APP_COURSES_GET_LESSON_QUIZZES_BY_LESSON_ID";
    public string GetLessonQuizById = "OBROVIK_APP_COURSES_GET_LESSON_QUIZ_BY_ID";
    public string DeleteLessonQuizzes = "OBROVIK_APP_COURSES_DELETE_LESSON_QUIZZES";
    public string DeleteLessonQuizzesByLessonId = "OBROVIK_APP_COURSES_DELETE_LESSON_QUIZZES_BY_LESSON_ID";
    public string CreateLessonQuiz = "OBROVIK_APP_COURSES_CREATE_LESSON_QUIZ";
    public string UpdateLessonQuiz = "OBROVIK_APP_COURSES_UPDATE_LESSON_QUIZ";
    public string GetLessonQuizQuestions = "OBROVIK_APP_COURSES_GET_LESSON_QUIZ_QUESTIONS";

    public string SubmitLessonQuiz = "OBROVIK_APP_COURSES_SUMBIT_LESSON_QUIZ";


    /// <summary>
    /// Wishlist identifiers cover adding one course, removing courses, listing courses and listing
    /// tags. There is no update or by-id lookup.
    /// </summary>
    public string AddCourseToWishlist = "OBROVIK_APP_COURSES_ADD_COURSE_TO_WISHLIST";
    public string RemoveCoursesFromWishlists = "OBROVIK_APP_COURSES_REMOVE_COURSES_FROM_WISHLISTS";
    public string GetWishlistCourses = "OBROVIK_APP_COURSES_GET_WISHLIST_COURSES";
    public string GetWishlistsTags = "OBROVIK_APP_COURSES_GET_WISHLISTS_TAGS";

    /// <summary>
    /// Certificate identifiers cover reading per course and per user, verifying, issuing, listing,
    /// revoking and deleting. GetUserCourseStatistics is grouped with them.
    /// </summary>
    public string GetCourseCertificate = "OBROVIK_APP_COURSES_GET_COURSE_CERTIFICATE";
    public string GetUserCertificates = "OBROVIK_APP_COURSES_GET_USER_CERTIFICATES";
    public string GetUserCourseStatistics = "OBROVIK_APP_COURSES_GET_USER_COURSE_STATISTICS";
    public string VerifyCourseCertificate = "OBROVIK_APP_COURSES_VERIFY_COURSE_CERTIFICATE";
    public string IssueCourseCertificate = "OBROVIK_APP_COURSES_ISSUE_COURSE_CERTIFICATE";
    public string GetCertificates = "OBROVIK_APP_COURSES_GET_CERTIFICATES";
    public string RevokeCertificate = "OBROVIK_APP_COURSES_REVOKE_CERTIFICATE";
    public string DeleteCertificates = "OBROVIK_APP_COURSES_DELETE_CERTIFICATES";

    /// <summary>
    /// Generating a draft and applying it are two separate identifiers rather than one combined
    /// action.
    /// </summary>
    public string GenerateCourseDraft = "OBROVIK_APP_COURSES_GENERATE_COURSE_DRAFT";
    public string ApplyCourseDraft = "OBROVIK_APP_COURSES_APPLY_COURSE_DRAFT";

    /// <summary>
    /// Unlocking a course and reading course access are paired as separate identifiers.
    /// </summary>
    public string UnlockCourse = "OBROVIK_APP_COURSES_UNLOCK_COURSE";
    public string GetCourseAccess = "OBROVIK_APP_COURSES_GET_COURSE_ACCESS";

    /// <summary>
    /// To add an action, declare another public string field whose prefixed value differs from
    /// every value above. No two fields in this class share a value, so a string maps back to one
    /// field.
    /// </summary>
    public string ClearCache = "OBROVIK_APP_COURSES_CLEAR_CACHE";
}
