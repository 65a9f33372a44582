/*
 * Lookup helpers over the DI container for plugins, cores and apps, matched by the code or
 * provider string each exposes. All but GetAll resolve every registered implementation of an
 * interface and filter the results in memory.
 */
using Microsoft.Extensions.DependencyInjection;
using TalteRex.Abstractions.Core;


namespace TalteRex.Abstractions.Core
{
    public static class IServiceProviderExtensions
    {
        public static IEnumerable<T> GetAll<T>(this IServiceProvider provider)
        {
            // Reads the container's non-public CallSiteFactory and its _descriptors array by
            // reflection, so it only works when provider is the concrete ServiceProvider type.
            // Every registered service type is then resolved, not just those of type T, and only
            // the instances that are a T are kept.
            var callSiteFactory = typeof(ServiceProvider)
                .GetProperty("CallSiteFactory", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .GetValue(provider)!;

            var descriptors = callSiteFactory.GetType()
                .GetField("_descriptors", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .GetValue(callSiteFactory) as ServiceDescriptor[];

            return descriptors!
                .Select(s => provider.GetRequiredService(s.ServiceType))
                .OfType<T>();
        }

        public static T GetServiceOfType<T>(this IServiceProvider provider)
        {
            return provider.GetRequiredService<T>();
        }

        public static IEnumerable<ITalteRexPlugin> GetTalteRexPluginsByProvider(this IServiceProvider serviceProvider, string provider)
        {
            var plugins = serviceProvider.GetServices<ITalteRexPlugin>();
            return plugins.Where(x => x.GetProvider() == provider);
        }

        public static T GetTalteRexPluginByCode<T>(this IServiceProvider serviceProvider, string code)
        {
            var plugins = serviceProvider.GetServices<ITalteRexPlugin>();
            // Returns the default value when no plugin has the code. The cast throws
            // InvalidCastException when the matching plugin is not a T.
            return (T)plugins.FirstOrDefault(x => x.GetCode() == code)!;
        }

        public static T GetTalteRexCoreByCode<T>(this IServiceProvider serviceProvider, string code)
        {
            // The checks run in order: null provider, blank code, no cores registered, no matching
            // code. Each failure raises its own error.
            if (serviceProvider == null)
            {
                throw new TalteRexException(ErrorCodes.Get().Core().SERVICE_PROVIDER_NOT_FOUND);
            }
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new ArgumentException("Code cannot be null or empty.", nameof(code));
            }
            var cores = serviceProvider.GetServices<ITalteRexCore>();
            if (cores == null || !cores.Any())
            {
                throw new TalteRexException(ErrorCodes.Get().Core().NO_CORE_REGISTERD);
            }
            var core = cores.FirstOrDefault(x => x?.GetCode() == code);
            if (core == null)
            {
                throw new TalteRexException(ErrorCodes.Get().Core().CORE_NOT_FOUND);
            }
            return (T)cores.FirstOrDefault(x => x.GetCode() == code)!;
        }

        public static T GetTalteRexAppByCode<T>(this IServiceProvider serviceProvider, string code)
        {
            // Returns the default value when nothing matches, unlike GetTalteRexCoreByCode, which
            // throws.
            var apps = serviceProvider.GetServices<ITalteRexApp>();
            return (T)apps.FirstOrDefault(e => e.GetCode() == code)!;
        }
    }
}
