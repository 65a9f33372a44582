/*
 * Extends AppActions with Courses(), returning a fresh CoursesAppActions every call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Courses;
public static class CoursesAppActionsExtension
{
    public static CoursesAppActions Courses(this AppActions ev)
    {
        return new CoursesAppActions();
    }
}
