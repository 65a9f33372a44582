/*
 * Gives ProviderActions a BackgroundJobs accessor that ignores its receiver and returns a fresh
 * instance of the action names.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.BackgroundJobs;

public static class BackgroundJobsProviderActionsExtension
{
    public static BackgroundJobsProviderActions BackgroundJobs(this ProviderActions ev)
    {
        return new BackgroundJobsProviderActions();
    }
}
