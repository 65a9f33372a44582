using TalteRex.Abstractions.Core;

namespace TalteRex.App.Nexus.Extension
{
    /// <summary>
    /// Extension methods for workspace app error codes.
    /// </summary>
    public static class NexusAppErrorCodeExtension
    {
        /// <summary>
        /// Gets the Nexus app error code.
        /// </summary>
        /// <param name="codes">Error codes instance</param>
        /// <returns>Nexus app error codes</returns>
        public static NexusAppErrorCodes NexusApp(this ErrorCodes codes)
        {
            return new NexusAppErrorCodes();
        }
    }
}
