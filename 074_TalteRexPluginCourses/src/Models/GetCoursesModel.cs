/*
 * Listing options for courses: page size, page number, sort field, descending sort field, group
 * field, filter text and search parameters, every one null by default.
 */
using System.ComponentModel.DataAnnotations;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Plugin.Courses.Models;

public class GetCoursesModel
{
  public int? PageSize { get; set; } = null;
  public int? Page { get; set; } = null;
  public string? OrderBy { get; set; } = null;
  public string? OrderDescendingBy { get; set; } = null;
  public string? GroupBy { get; set; } = null;
  public string? FilterText { get; set; } = null;
  public List<DatabaseQuerySearchItem>? Parameters { get; set; } = null;
}
