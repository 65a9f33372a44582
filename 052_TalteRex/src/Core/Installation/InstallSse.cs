/*
 * Publishes one installation step to a setup session's event stream: which component (type and
 * code), its status, a message and the overall percentage.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Core.Enums;
using TalteRex.Core.Protocols;

namespace TalteRex.Core.Installation;

internal static class InstallSse
{
    public static Task Step(SseEventChannel channel, Guid sessionId, string type, string code,
        InstallationStepStatus status, string message, int percentage = 0)
    {
        return channel.PublishAsync(sessionId, new APIResult
        {
            Success = status != InstallationStepStatus.Failed,
            Message = message,
            Data = new Dictionary<string, object>
            {
                ["Type"] = type,
                ["Code"] = code,
                ["Status"] = status.ToString(),
                ["Message"] = message,
                ["Percentage"] = percentage,
            },
        });
    }
}
