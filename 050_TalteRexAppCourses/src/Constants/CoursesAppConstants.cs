namespace TalteRex.App.Courses.Constants
{
    public class CoursesAppConstants
    {
        public const string Categories = "OBROVIK_APP_COURSES_CATEGORIES";
        public const string Tags = "OBROVIK_APP_COURSES_TAGS";
        public const string Skills = "OBROVIK_APP_COURSES_SKILLS";
        public const string Courses = "OBROVIK_APP_COURSES_COURSES";
        public const string Types = "OBROVIK_APP_COURSES_TYPES";
        public const string Instructors = "OBROVIK_APP_COURSES_INSTRUCTORS";
        public const string CourseInstructors = "OBROVIK_APP_COURSES_COURSE_INSTRUCTORS";
        public const string Sections = "OBROVIK_APP_COURSES_SECTIONS";
        public const string Lessons = "OBROVIK_APP_COURSES_LESSONS";
        public const string LessonResources = "OBROVIK_APP_COURSES_LESSON_RESOURCES";
        public const string UserEnrollments = "OBROVIK_APP_COURSES_USER_ENROLLMENTS";
        public const string UserLessonProgress = "OBROVIK_APP_COURSES_USER_LESSON_PROGRESS";
        public const string CourseReviews = "OBROVIK_APP_COURSES_COURSE_REVIEWS";
        public const string LessonSlides = "OBROVIK_APP_COURSES_LESSON_SLIDES";
        public const string LessonQuizzes = "OBROVIK_APP_COURSES_LESSON_QUIZZES";
        public const string Certificates = "OBROVIK_APP_COURSES_CERTIFICATES";
        /// <summary>
        /// The one key outside this app's prefix: it points at the authentication provider's users.
        /// </summary>
        public const string Users = "OBROVIK_PROVIDER_AUTHENTICATION_USERS";
        public const string CoursesWishlists = "OBROVIK_APP_COURSES_WISHLISTS";

        // Payment gateway plugin paid courses go through, and the store id it knows them by.
        public const string PaymentGatewayPlugin = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_STRIPE";
        /// <summary>
        /// Must match the store id registered with the gateway plugin.
        /// </summary>
        public const string PaymentGatewayStoreId = "courses";

        // Digital Wallet integration (paid courses).
        public const string DigitalWalletApp = "OBROVIK_APP_DIGITAL_WALLET";
        /// <summary>
        /// Keys of the wallet app's operations, called by name.
        /// </summary>
        public const string WalletDeductCredits = "OBROVIK_APP_DIGITAL_WALLET_DEDUCT_CREDITS";
        public const string WalletDepositCredits = "OBROVIK_APP_DIGITAL_WALLET_DEPOSIT_CREDITS";
        public const string WalletGetBalance = "OBROVIK_APP_DIGITAL_WALLET_GET_WALLET_BALANCE";
        // Ledger transactionType the wallet app charges a learner on unlocking a priced course.
        public const string WalletCourseUnlockTransaction = "Course_Unlock";
        // Ledger transactionType the wallet app gives a buyer their credits back with.
        public const string WalletRefundTransaction = "Refund";
        // Wallet code used when the caller names none.
        public const string DefaultWalletCode = "courses";
    }
}
