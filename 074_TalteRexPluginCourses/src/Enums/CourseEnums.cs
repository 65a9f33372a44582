/*
 * Groups the course plugin's enumerations with a generic helper that checks free text against any
 * of them and returns the lowercase member name, so "ADVANCED" and "advanced" are stored alike.
 */
namespace TalteRex.Plugin.Courses.Enums;

public static class CourseEnums
{
    public enum DurationUnit
    {
        Minutes,
        Hours,
        Days,
        Weeks,
        Months
    }
    
    public enum DifficultyLevel
    {
        Beginner,
        Intermediate,
        Advanced
    }

    public enum ContentStatus
    {
        Draft,
        Review,
        Published,
        Archived
    }

    public enum LessonType
    {
        Video,
        Article,
        Quiz,
        Assignment,
        Downloadable
    }
    public enum CourseStatus
    {
        Draft,
        Published,
        Archived
    }
    
    /// <summary>
    /// Matching ignores case and also accepts a member's number, so "1" for DifficultyLevel gives
    /// "intermediate"; null, blank or unmatched input throws ArgumentException.
    /// </summary>
    public static string NormalizeEnum<T>(string input) where T : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(input))
            throw new ArgumentException("Input cannot be empty");

        if (Enum.TryParse<T>(input, true, out var result))
        {
            return result.ToString().ToLower(); // Enforces lowercase storage
        }

        throw new ArgumentException($"Invalid value '{input}' for enum {typeof(T).Name}");
    }
}
