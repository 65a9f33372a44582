/*
 * Extension methods that find services in a dependency-injection container. GetAll uses reflection
 * on non-public members of the built-in ServiceProvider to read every registered descriptor,
 * resolves each descriptor's service type, and keeps the results that are a T. The other methods
 * resolve all registered ITalteRexPlugin, ITalteRexCore or ITalteRexApp services and match them on
 * GetProvider or GetCode. Only the core lookup checks its inputs and throws when nothing is
 * registered or no code matches.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
namespace TalteRex.Abstractions.Core;

public static class IServiceProviderExtensions
{
    public static IEnumerable<T> GetAll<T>(this IServiceProvider provider)
    {
        // The property is read through the ServiceProvider type, so provider has to be that
        // concrete class. The descriptor array is then taken from the object that property
        // returns.
        var descriptorsCollectionAccessor = typeof(ServiceProvider)
            .GetProperty("CallSiteFactory", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(provider);
        var descriptorDictionary =
            descriptorsCollectionAccessor.GetType()
            .GetField("_descriptors", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(descriptorsCollectionAccessor) as Microsoft.Extensions.DependencyInjection.ServiceDescriptor[];

        // Each descriptor is resolved by its service type, so a type registered twice resolves to
        // its last registration twice. OfType then drops every result that is not a T.
        return descriptorDictionary.Select(s => provider.GetRequiredService(s.ServiceType)).OfType<T>();
    }

    public static T GetServiceOfType<T>(this IServiceProvider provider)
    {
        return provider.GetRequiredService<T>();
    }

    public static IEnumerable<ITalteRexPlugin> GetTalteRexPluginsByProvider(this IServiceProvider serviceProvider, string provider)
    {
        IEnumerable<ITalteRexPlugin> plugins = serviceProvider.GetServices<ITalteRexPlugin>();
        // String equality here is ordinal and case-sensitive, so "Abc" does not match "abc".
        return plugins.Where(x => x.GetProvider() == provider);
    }

    public static T? GetTalteRexPluginByCode<T>(this IServiceProvider serviceProvider, string code)
    {
        IEnumerable<ITalteRexPlugin> plugins = serviceProvider.GetServices<ITalteRexPlugin>();
        return (T?)(object?)plugins.FirstOrDefault(x => x.GetCode() == code);
    }

    public static T? GetTalteRexCoreByCode<T>(this IServiceProvider serviceProvider, string code)
    {
        if (serviceProvider == null)
        {
            throw new TalteRexException(ErrorCodes.Get().Core().SERVICE_PROVIDER_NOT_FOUND);
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentException("Code cannot be null or empty.", nameof(code));
        }

        IEnumerable<ITalteRexCore> cores = serviceProvider.GetServices<ITalteRexCore>();

        if (cores == null || !cores.Any())
        {
            throw new TalteRexException(ErrorCodes.Get().Core().NO_CORE_REGISTERD);
        }

        // The null-conditional call skips null entries instead of throwing on them.
        ITalteRexCore? core = cores.FirstOrDefault(x => x?.GetCode() == code);
        if (core == null)
        {
            throw new TalteRexException(ErrorCodes.Get().Core().CORE_NOT_FOUND);
        }

        // The value is cast through object so that any T compiles. A matching core that is not a T
        // throws InvalidCastException.
        return (T?)(object?)cores.FirstOrDefault(x => x.GetCode() == code);
    }

    public static T? GetTalteRexAppByCode<T>(this IServiceProvider serviceProvider, string code)
    {
        IEnumerable<ITalteRexApp> apps = serviceProvider.GetServices<ITalteRexApp>();
        return (T?)(object?)apps.FirstOrDefault(e => e.GetCode() == code);
    }
}
