/*
 * Resolve takes no arguments, so the context comes from the implementation's own state.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.BackgroundJobs
{
    public interface IBackgroundJobComponentContextResolver
    {
        IComponentContext Resolve();
    }
}
