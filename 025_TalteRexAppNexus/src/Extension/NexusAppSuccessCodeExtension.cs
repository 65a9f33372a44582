/*
 * Adds a NexusApp() accessor to SuccessCodes that returns a new NexusAppSuccessCodes on each call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Nexus.Extension;

public static class NexusAppSuccessCodeExtension
{
    public static NexusAppSuccessCodes NexusApp(this SuccessCodes codes)
    {
        return new NexusAppSuccessCodes();
    }
}
