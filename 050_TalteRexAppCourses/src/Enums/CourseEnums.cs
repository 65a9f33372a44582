/*
 * Groups the course, lesson and content enums with one helper that turns any caller's string into
 * the lowercase name of a matching member, whatever case it arrived in.
 */
namespace TalteRex.App.Courses.Enums
{
    public static class CourseEnums
    {
        /// <summary>
        /// Parsing ignores case, so "PUBLISHED" for ContentStatus returns "published", and "1" for
        /// LessonType returns "article". Empty or unmatched input throws ArgumentException rather
        /// than returning null.
        /// </summary>
        public static string NormalizeEnum<T>(string input) where T : struct, Enum
        {
            if (string.IsNullOrWhiteSpace(input))
                throw new ArgumentException("Input cannot be empty");

            if (Enum.TryParse<T>(input, true, out T result))
            {
                return result.ToString().ToLower();
            }

            throw new ArgumentException($"Invalid value '{input}' for enum {typeof(T).Name}");
        }

        public enum ContentStatus
        {
            Draft,
            Review,
            Published,
            Archived,
        }

        public enum CourseStatus
        {
            Draft,
            Published,
            Archived,
        }
        public enum DifficultyLevel
        {
            Beginner,
            Intermediate,
            Advanced,
        }

        public enum DurationUnit
        {
            Minutes,
            Hours,
            Days,
            Weeks,
            Months,
        }

        public enum LessonType
        {
            Video,
            Article,
            Quiz,
            Assignment,
            Downloadable,
        }
    }
}
