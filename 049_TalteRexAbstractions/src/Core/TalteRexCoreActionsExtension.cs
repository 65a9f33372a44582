/*
 * Adds Core() to Actions, building a new CoreActions on every call.
 */
namespace TalteRex.Abstractions.Core;


public static class TalteRexCoreActionsExtension
{
    public static CoreActions Core(this Actions ev)
    {
        return new CoreActions();
    }
}
