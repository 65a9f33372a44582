/*
 * Adds App() to Actions, returning a new AppActions on each call.
 */
namespace TalteRex.Abstractions.Core;

public static class AppActionsExtension
{
    public static AppActions App(this Actions ev)
    {
        return new AppActions();
    }
}
