/*
 * Holds the shared component context, which runs database actions, and the logger for CoursesApp.
 */
using TalteRex.Abstractions.Core;
using Microsoft.Extensions.Logging;
using TalteRex.App.Courses.Interfaces;

namespace TalteRex.App.Courses;

public partial class CoursesApp : TalteRexAppBase, ICoursesApp
{
    private readonly IComponentContext _componentContext;

    private readonly ILogger<CoursesApp> _logger;
}
