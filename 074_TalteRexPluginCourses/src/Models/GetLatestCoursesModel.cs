/*
 * Optional course count and a response shape that defaults to "complete".
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetLatestCoursesModel
{
    public int? Count { get; set; } = null;
    public string ResponseType { get; set; } = "complete";
}
