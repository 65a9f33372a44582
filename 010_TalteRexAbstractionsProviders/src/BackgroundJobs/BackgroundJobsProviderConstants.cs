/*
 * Declares an empty constants class for background jobs; it has no members to read.
 */
namespace TalteRex.Abstractions.Providers.BackgroundJobs;

public class BackgroundJobsProviderConstants { }
