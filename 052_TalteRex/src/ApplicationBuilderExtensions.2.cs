/*
 * Wires the TalteRex web host: the Swagger and middleware pipeline, endpoint routes, and the
 * per-component setup and startup hooks. Component packages come from the Plugins, Providers and
 * Apps collections, in that order, and a package is skipped if its Code was already handled. For
 * each package, the assembly is loaded by AssemblyName and Code, the MainFile type is looked up,
 * and an ITalteRexComponent is resolved from the service provider. ConfigureTalteRexApp lets each
 * component change the builder. OnTalteRexAppReady starts each component's OnAppReady and then
 * refreshes instance entitlements.
 */
using System.Reflection;
using TalteRex.Core;
using TalteRex.Core.Proxy;
using TalteRex.Core.Protocols;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Internal;
using TalteRex.Abstractions.Core.Models;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.OpenApi.Models;
using Microsoft.Extensions.DependencyInjection;
using Swashbuckle.AspNetCore.SwaggerUI;
using Swashbuckle.AspNetCore.Swagger;

namespace TalteRex;

public static class ApplicationBuilderExtensions
{
    public static IApplicationBuilder UseTalteRex(this IApplicationBuilder app, IWebHostEnvironment env, IConfiguration configuration, IHostApplicationLifetime appLifetime)
    {
        app.UseSwagger(options =>
        {
            // Rewrites the document's server list on each request. The host is the
            // X-Forwarded-Host value if present, otherwise the request Host. The scheme depends
            // only on the environment: http in Development, https otherwise.
            options.PreSerializeFilters.Add((swagger, httpReq) =>
            {
                string? xForwardedHost = httpReq.Headers["X-Forwarded-Host"].FirstOrDefault();
                string xForwardedProto = httpReq.Headers["X-Forwarded-Proto"].FirstOrDefault() ?? "https";
                IWebHostEnvironment env = app.ApplicationServices.GetRequiredService<IWebHostEnvironment>();
                string serverUrlProto;
                if (env.IsDevelopment()) { serverUrlProto = "http"; }
                else { serverUrlProto = "https"; }
                string serverHost = !string.IsNullOrEmpty(xForwardedHost) ? xForwardedHost : httpReq.Host.Value;
                swagger.Servers = new List<OpenApiServer>{
                    new OpenApiServer { Url = $"{serverUrlProto}://{serverHost}"}
                };
            });
        });
        app.UseSwaggerUI(c =>
        {
            // This endpoint path must match the document name that Swagger generation registers,
            // or the UI will show no document.
            c.SwaggerEndpoint("/swagger/v4/swagger.json", "TalteRex v4");
            c.RoutePrefix = "Documentation";
            c.DocumentTitle = "TalteRex CMS Documentation";
        });

        // Added before static files and routing, so it sees every request before they do.
        app.UseMiddleware<ComponentDistMiddleware>();

        app.UseStaticFiles();
        // Routing comes before CORS, authentication and authorization so they can read endpoint
        // metadata, and all of them come before UseEndpoints.
        app.UseRouting();
        app.UseCors("TalteRexCorsPolicy");
        app.UseAuthentication();
        app.UseAuthorization();

        var webSocketOptions = new WebSocketOptions
        {
            KeepAliveInterval = TimeSpan.FromMinutes(2),
            AllowedOrigins = { "*" }
        };
        app.UseWebSockets(webSocketOptions);

        // Reverse proxy, action binding and webhook routes are mapped before the conventional
        // controller route.
        app.UseEndpoints(endpoints =>
        {
            endpoints?.MapReverseProxy();
            endpoints?.MapActionBindings();
            endpoints?.MapWebhooks();
            endpoints?.MapControllerRoute(
                name: "default",
                pattern: "{controller}/{action=Index}/{id?}"
            );
        });

        return app;
    }
    /// <summary>
    /// Returns the builder unchanged when the assembly, the type, or an ITalteRexComponent instance
    /// cannot be found. Otherwise it returns whatever builder the component's ConfigureApp gives
    /// back.
    /// </summary>
    private static IApplicationBuilder ConfigureAppForComponent(TalteRexComponentPackage component, IApplicationBuilder app, IServiceProvider serviceProvider)
        {
            var assembly = ComponentAssemblyHelper.GetComponentAssembly(component.AssemblyName, component.Code);
        if (assembly == null) { return app; }

        Type? componentType = assembly.GetType(component.MainFile);
        if (componentType == null) { return app; }

        // A null Info or Info.Type is passed to the resolver as an empty string.
        var component1 = ServiceResolverHelper.ResolveComponentService(serviceProvider, component?.Info?.Type ?? "", componentType) as ITalteRexComponent;
        if (component1 != null) { app = component1.ConfigureApp(app); }
        return app;
    }
    /// <summary>
    /// Returns null when the assembly cannot be loaded or has no type with the MainFile name.
    /// </summary>
    public static Type? GetComponentTypeFromAssembly(string path, string mainfile)
    {
        var components = TalteRexComponentsHelper.GetComponentsCollection();
        // The Code of the first package with the same AssemblyName and MainFile is used to load
        // the assembly. If no package matches, mainfile itself is used as the code.
        var code = components.Plugins.Concat(components.Providers).Concat(components.Apps)
            .FirstOrDefault(c => c.AssemblyName == path && c.MainFile == mainfile)?.Code ?? mainfile;
        var assembly = ComponentAssemblyHelper.GetComponentAssembly(path, code);
        Type? componentType = assembly?.GetType(mainfile);
        if (componentType != null)
        {
            return componentType;
        }
        return null;
    }
    public static IApplicationBuilder ConfigureTalteRexApp(this IApplicationBuilder app, IServiceProvider serviceProvider)
    {
        var collection = TalteRexComponentsHelper.GetComponentsCollection();
        var combined = collection.Plugins
            .Concat(collection.Providers)
            .Concat(collection.Apps)
            .ToList();
        // Deduplicates by Code, and the first package wins. If a plugin and an app share a Code,
        // only the plugin is configured.
        var seen = new HashSet<string>();
        foreach (var component in combined)
        {
            if (!seen.Contains(component.Code))
            {
                // Reassigned because a component may return a different builder, which the next
                // component then receives.
                app = ConfigureAppForComponent(component, app, serviceProvider);
                seen.Add(component.Code);
            }
        }
        return app;
    }
    /// <summary>
    /// Exceptions from loading, resolving or OnAppReady are caught here and written to standard
    /// error, so one failing component does not stop the others.
    /// </summary>
    private static async void OnComponentAppReady(TalteRexComponentPackage component, IServiceProvider serviceProvider)
    {
        try
        {
            var assembly = ComponentAssemblyHelper.GetComponentAssembly(component.AssemblyName, component.Code);
            if (assembly != null)
            {
                Type? componentType = assembly.GetType(component.MainFile);
                if (componentType != null)
                {
                    var component1 = ServiceResolverHelper.ResolveComponentService(serviceProvider, component?.Info?.Type ?? "", componentType) as ITalteRexComponent;
                    if (component1 != null) { await component1.OnAppReady(); }
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
    }
    public static async Task<IApplicationBuilder> OnTalteRexAppReady(this IApplicationBuilder app, IServiceProvider serviceProvider)
    {
        var collection = TalteRexComponentsHelper.GetComponentsCollection();
        var combined = collection.Plugins
            .Concat(collection.Providers)
            .Concat(collection.Apps)
            .ToList();
        var seen = new HashSet<string>();
        foreach (var component in combined)
        {
            if (!seen.Contains(component.Code))
            {
                // Not awaited: the loop moves on once the call reaches its first incomplete await,
                // so entitlements may refresh while components are still starting.
                OnComponentAppReady(component, serviceProvider);
                seen.Add(component.Code);
            }
        }
        await serviceProvider.GetService<IHWSEntitlements>()!.RefreshInstanceEntitlements();
        return app;
    }
}
