/*
 * Tags each line as plain text, a bullet or numbered item.
 */
namespace TalteRex.App.Courses.Helpers
{
    public enum CpdLineKind { Text, Bullet, Numbered }
}
