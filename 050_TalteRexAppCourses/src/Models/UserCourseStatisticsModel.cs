/*
 * Shapes one user's course statistics: overall totals, a per-year breakdown and a list of
 * completed courses. Year entries inherit the totals fields, so each year carries the same
 * counters and the same computed hour figure.
 */
namespace TalteRex.App.Courses.Models;
public class UserCourseStatisticsModel
{
    public Guid User { get; set; }
    public UserCourseStatisticsTotalsModel Totals { get; set; } = new();
    public List<UserCourseStatisticsYearModel> Years { get; set; } = new();
    public List<UserCompletedCourseModel> Courses { get; set; } = new();
}
public class UserCourseStatisticsTotalsModel
{
    public int CoursesCompleted { get; set; }
    public int Credits { get; set; }
    public int StudyMinutes { get; set; }
    /// <summary>
    /// Dividing by 60.0 keeps the division in floating point before rounding to one decimal; 95
    /// minutes gives 1.5833, shown as 1.6, where integer division would give 1.
    /// </summary>
    public double StudyHours => Math.Round(StudyMinutes / 60.0, 1);
}
public class UserCourseStatisticsYearModel : UserCourseStatisticsTotalsModel
{
    public int Year { get; set; }
}
/// <summary>
/// Each string defaults to empty, so readers get empty text rather than null; Year is stored apart
/// from CompletedOn.
/// </summary>
public class UserCompletedCourseModel
{
    public Guid Course { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public string CourseCode { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public Guid? ThumbnailId { get; set; }
    public string ThumbnailUrl { get; set; } = string.Empty;
    public string ThumbnailAlt { get; set; } = string.Empty;
    public string DifficultyLevel { get; set; } = string.Empty;
    public int Credits { get; set; }
    public int StudyMinutes { get; set; }
    /// <summary>
    /// Uses the same rounding as the totals, so 90 minutes reads as 1.5.
    /// </summary>
    public double StudyHours => Math.Round(StudyMinutes / 60.0, 1);
    public int DurationValue { get; set; }
    public string DurationUnit { get; set; } = string.Empty;
    public int TotalLessons { get; set; }
    public string Language { get; set; } = string.Empty;
    public DateTime? CompletedOn { get; set; }
    public int Year { get; set; }
    public Guid? Certificate { get; set; }
}
