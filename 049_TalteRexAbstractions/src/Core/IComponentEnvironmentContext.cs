/*
 * Tells a component where it runs: which instance, whether production or managed, its API base
 * URL, and environment lookups.
 */
using System;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Core
{
  public interface IComponentEnvironmentContext
  {
    public string InstanceId { get; }

    public bool IsProduction { get; }

    public bool IsManaged { get; }

    public string ChannelOverride { get; }

    public string ApiBaseUrl { get; }

    public bool IsRoot(Guid userId);

    public string GetEnv(string name);

    /// <summary>
    /// Both default members can be overridden. IsStandalone defaults to false, and access defaults
    /// to IsRoot alone, with actionName unread.
    /// </summary>
    public bool IsStandalone => false;

    public Task<bool> HasInstanceAccessAsync(Guid userId, string actionName)
        => Task.FromResult(IsRoot(userId));
  }
}
