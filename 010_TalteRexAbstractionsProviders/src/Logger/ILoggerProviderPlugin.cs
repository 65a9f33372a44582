/*
 * Plugin-and-component logger that accepts a whole log entry and returns an APIResult.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Logger
{
    public interface ILoggerProviderPlugin : ITalteRexPlugin, ITalteRexComponent
    {
        Task<APIResult> Log(LogEntryModel entry);
    }
}
