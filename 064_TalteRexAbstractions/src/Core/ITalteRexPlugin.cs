/*
 * Declares a plugin as a component that also reports its provider as a string.
 */
namespace TalteRex.Abstractions.Core
{
    public interface ITalteRexPlugin : ITalteRexComponent
    {
        string GetProvider();
    }
}
