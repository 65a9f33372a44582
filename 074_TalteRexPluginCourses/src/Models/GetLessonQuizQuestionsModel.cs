/*
 * Holds a lesson id for quiz questions; it carries no validation attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetLessonQuizQuestionsModel
{
  public Guid LessonId { get; set; }
}
