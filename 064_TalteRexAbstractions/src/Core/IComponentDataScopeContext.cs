namespace TalteRex.Abstractions.Core;

/// <summary>Runs work inside one organization's data scope, or system-wide with a logged reason.</summary>
public interface IComponentDataScopeContext
{
    Task<T> RunInOrganization<T>(Guid organizationId, Func<Task<T>> work);
    Task RunInOrganization(Guid organizationId, Func<Task> work);
    Task<T> RunAsSystem<T>(string reason, Func<Task<T>> work);
    Task RunAsSystem(string reason, Func<Task> work);
}
