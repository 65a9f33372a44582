/*
 * Holder returned by App(); it declares only an empty constructor.
 */
namespace TalteRex.Abstractions.Core;

public class AppActions
{
    public AppActions()
    {
    }
}
