using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.AI;

/// <summary>
/// Interface for dotnet plugins that want to contribute capabilities to the AI provider.
/// </summary>
public interface IAIProviderPlugin
{
    /// <summary>
    /// Execute an AI request.
    /// </summary>
    Task<APIResult> Execute(AIRequestModel request);

    /// <summary>
    /// List the capabilities this plugin provides.
    /// </summary>
    IEnumerable<AICapability> GetCapabilities();
}
