/*
 * Builds the request pipeline and drives the lifecycle of installed components. UseTalteRex fixes
 * the middleware order, gates the API documentation, maps endpoints and schedules a background
 * bundle sync. ConfigureTalteRexApp lets each distinct component add to the builder.
 * OnTalteRexAppReady prepares the core stores and update scripts before RunComponentsAppReady fires
 * each component's Load and OnAppReady. Components are found by loading their assembly, taking the MainFile
 * type and resolving an instance through the service resolver. The static flag makes OnAppReady
 * run at most once per process, whichever path reaches it.
 */
using TalteRex.Core;
using TalteRex.Core.Protocols;
using TalteRex.Core.Proxy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerUI;
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.OpenApi.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TalteRex;

public static class ApplicationBuilderExtensions
{
    /// <summary>
    /// Holds 0 until the first RunComponentsAppReady call swaps it to 1. It is never reset.
    /// </summary>
    private static int _componentsAppReadyRan;
    public static IApplicationBuilder UseTalteRex(this IApplicationBuilder app, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env, IConfiguration configuration, Microsoft.Extensions.Hosting.IHostApplicationLifetime appLifetime)
    {
        // The dist middleware runs before UseStaticFiles so that its
        // /dist/<pkg>/* responses take precedence over the static-file server.
        app.UseMiddleware<ComponentDistMiddleware>();

        // Routing comes before CORS, authentication and authorization, and authentication comes
        // before authorization, so that context.User is populated before anything checks it.
        app.UseStaticFiles();
        app.UseRouting();
        app.UseCors("TalteRexCorsPolicy");
        app.UseAuthentication();
        app.UseAuthorization();

        // Outside development, /swagger and /Documentation are only served to
        // root users; everyone else gets a 404.
        if (!env.IsDevelopment())
        {
            // Sits after UseAuthentication so IsRootUser can read the claims, and before
            // UseSwagger and UseSwaggerUI. Returning without calling next ends the request before
            // the documentation middleware sees it.
            app.UseWhen(
                context => IsApiDocumentationPath(context.Request.Path),
                branch => branch.Use(async (context, next) =>
                {
                    if (!IsRootUser(context))
                    {
                        context.Response.StatusCode = StatusCodes.Status404NotFound;
                        return;
                    }
                    await next();
                }));
        }

        app.UseSwagger(options =>
        {
            options.PreSerializeFilters.Add((swagger, httpReq) =>
            {
                var forwardedHost = httpReq.Headers["X-Forwarded-Host"].FirstOrDefault();
                var forwardedProto = httpReq.Headers["X-Forwarded-Proto"].FirstOrDefault() ?? "https";
                var webHostEnvironment = app.ApplicationServices.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>();
                var serverProtocol = webHostEnvironment.IsDevelopment() ? "http" : "https";
                var serverHost = !string.IsNullOrEmpty(forwardedHost) ? forwardedHost : httpReq.Host.Value;

                swagger.Servers = new List<OpenApiServer>
                {
                    new OpenApiServer { Url = $"{serverProtocol}://{serverHost}" }
                };
            });
        });

        app.UseSwaggerUI(c =>
        {
            // Both the UI under /Documentation and the JSON under /swagger/v4 fall inside the
            // gated prefixes.
            c.SwaggerEndpoint("/swagger/v4/swagger.json", "TalteRex v4");
            c.RoutePrefix = "Documentation";
            c.DocumentTitle = "TalteRex CMS Documentation";
        });

        // The server sends a keep-alive ping on idle sockets every two minutes.
        var webSocketOptions = new WebSocketOptions()
        {
            KeepAliveInterval = TimeSpan.FromMinutes(2),
            AllowedOrigins = { "*" },
        };

        app.UseWebSockets(webSocketOptions);

        app.UseEndpoints(endpoints =>
        {
            endpoints?.MapReverseProxy();
            endpoints?.MapActionBindings();
            endpoints?.MapWebhooks();
            // For example, "/Users/Edit/5" maps to controller Users, action Edit, id 5, and
            // "/Users" maps to action Index.
            endpoints?.MapControllerRoute(
                name: "default",
                pattern: "{controller}/{action=Index}/{id?}");
        });

        // Outside standalone mode, sync the instance bundle in the background
        // once the host has started.
        if (!StandaloneMode.IsActive)
        {
            // Task.Run keeps the sync off the startup callback. The 10-second delay is tied to
            // ApplicationStopping, so a shutdown during the wait throws
            // OperationCanceledException, which is swallowed. Other failures are only logged.
            appLifetime.ApplicationStarted.Register(() =>
            {
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(10), appLifetime.ApplicationStopping);
                        if (app.ApplicationServices.GetService<ITalteRexCore>() is TalteRex.Core.TalteRexCore core)
                        {
                            await core.SyncInstanceBundleAsync(appLifetime.ApplicationStopping);
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[InstanceBundle] Background sync failed: {ex.Message}");
                    }
                });
            });
        }

        return app;
    }

    /// <summary>
    /// Returns the builder unchanged if the assembly or the MainFile type cannot be found, or if
    /// the resolved instance is not an ITalteRexComponent. Otherwise the component's returned
    /// builder replaces the one passed in.
    /// </summary>
    private static IApplicationBuilder ConfigureAppForComponent(TalteRexComponentPackage component, IApplicationBuilder app, IServiceProvider serviceProvider)
    {

        var assembly = TalteRex.Core.ComponentAssemblyHelper.GetComponentAssembly(component.AssemblyName, component.Code);
        if (assembly is null) return app;

        var type = assembly.GetType(component.MainFile);

        if (type is null) return app;
        // Prefer DI-registered instance of the declared service type over DI-registered instance of the main class
        var instance = TalteRex.Core.Internal.ServiceResolverHelper.ResolveComponentService(serviceProvider, component?.Info?.Type ?? "", type);
        if (instance is ITalteRexComponent module)
        {
            app = module.ConfigureApp(app);
        }

        return app;
    }

    public static Type? GetComponentTypeFromAssembly(string path, string mainfile)
    {
        // Returns null when the helper finds no assembly.
        var components = TalteRexComponentsHelper.GetComponentsCollection();
        var code = components.Plugins.Concat(components.Providers).Concat(components.Apps)
            .FirstOrDefault(c => c.AssemblyName == path && c.MainFile == mainfile)?.Code ?? mainfile;
        var assembly = TalteRex.Core.ComponentAssemblyHelper.GetComponentAssembly(path, code);
        var mainType = assembly?.GetType(mainfile);
        if (mainType is not null)
        {
            return mainType;
        }

        return null;
    }

    /// <summary>
    /// Walks plugins, then providers, then apps, and keeps only the first entry per Code. Example:
    /// Plugins [A] and Apps [A, B] configure A from its plugin entry, then B.
    /// </summary>
    public static IApplicationBuilder ConfigureTalteRexApp(this IApplicationBuilder app, IServiceProvider serviceProvider)
    {
        var components = TalteRexComponentsHelper.GetComponentsCollection();
        var allComponents = components.Plugins
            .Concat(components.Providers)
            .Concat(components.Apps).ToList();
        var seen = new HashSet<string>();
        foreach (var component in allComponents)
        {
            if (!seen.Contains(component.Code))
            {
                app = ConfigureAppForComponent(component, app, serviceProvider);
                seen.Add(component.Code);
            }
        }
        return app;
    }

    /// <summary>
    /// Catches and logs any failure so that one component cannot break the loop in
    /// RunComponentsAppReady. Because the caller does not await it, each call runs only until its
    /// first pending await. OnAppReady calls can therefore overlap and may finish after
    /// RunComponentsAppReady returns.
    /// </summary>
    private static async void OnComponentAppReady(TalteRexComponentPackage component, IServiceProvider serviceProvider)
    {
        try
        {
            await OnComponentAppReadyAsync(component, serviceProvider);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Core] OnAppReady failed for {component?.Code}: {ex}");
        }
    }

    /// <summary>
    /// Resolves the component the same way ConfigureAppForComponent does. It skips silently when
    /// the assembly or type is missing or the instance is not an ITalteRexComponent.
    /// </summary>
    private static async System.Threading.Tasks.Task OnComponentAppReadyAsync(TalteRexComponentPackage component, IServiceProvider serviceProvider)
    {
        var assembly = TalteRex.Core.ComponentAssemblyHelper.GetComponentAssembly(component.AssemblyName, component.Code);

        if (assembly is not null)
        {
            var type = assembly.GetType(component.MainFile);
            if (type is not null)
            {
                // Prefer DI-registered instance of the declared service type
                var instance = TalteRex.Core.Internal.ServiceResolverHelper.ResolveComponentService(serviceProvider, component?.Info?.Type ?? "", type);
                if (instance is ITalteRexComponent module)
                {
                    // Load sets the component's status and starts what it keeps running; a
                    // failure there is logged and does not keep OnAppReady from running.
                    try { module.Load(); }
                    catch (Exception ex) { Console.WriteLine($"[Core] Load failed for {component?.Code}: {ex}"); }
                    await module.OnAppReady();
                }
            }
        }
    }

    public static async System.Threading.Tasks.Task<IApplicationBuilder> OnTalteRexAppReady(this IApplicationBuilder app, IServiceProvider serviceProvider)
    {
        try
        {
            // In the uninitialized branch the once-only flag stays 0, so a later
            // RunComponentsAppReady call still runs the components.
            var isNotInitialized = await IsWorkspaceNotInitialized(serviceProvider);
            if (isNotInitialized)
            {
                Console.WriteLine("[Core] Workspace not initialized — component OnAppReady deferred until setup completes.");
            }
            else
            {
                // Core's own stores are prepared before any component OnAppReady
                // can load actors or write logs.
                await TalteRex.Core.Stores.ActorsStore.EnsureOnBootAsync(serviceProvider);
                await TalteRex.Core.Stores.SystemAccessLogStore.EnsureOnBootAsync(serviceProvider);
                // Standalone: reconcile local packages before components start.
                if (StandaloneMode.IsActive && serviceProvider.GetService<ITalteRexCore>() is TalteRex.Core.TalteRexCore standaloneCore)
                {
                    await standaloneCore.ReconcileLocalPackagesAsync();
                }
                // Deploy per-component update scripts before components start, so
                // the new schema is in place by the time OnAppReady runs.
                if (serviceProvider.GetService<ITalteRexCore>() is TalteRex.Core.TalteRexCore core)
                {
                    await core.RunPendingUpdateScriptsAsync();
                }

                RunComponentsAppReady(serviceProvider);
            }
        }
        finally
        {
            // Runs even when a store, reconcile or script step throws. The exception still
            // propagates, so the entitlement refresh below is skipped in that case.
            StandaloneMode.MarkBootReconciled();
        }

        // Entitlements are refreshed only on non-standalone instances.
        if (!StandaloneMode.IsActive)
        {
            await serviceProvider.GetService<IHWSEntitlements>()!.RefreshInstanceEntitlements();
        }

        return app;
    }

    public static void RunComponentsAppReady(IServiceProvider serviceProvider)
    {
        // Component OnAppReady runs at most once per process, even when this
        // method is reached from several paths.
        if (Interlocked.Exchange(ref _componentsAppReadyRan, 1) == 1)
        {
            return;
        }

        var components = TalteRexComponentsHelper.GetComponentsCollection();
        var allComponents = components.Plugins
            .Concat(components.Providers)
            .Concat(components.Apps).ToList();
        // Uses the same plugin, provider, app order and first-Code-wins deduplication as
        // ConfigureTalteRexApp.
        var seen = new HashSet<string>();
        foreach (var component in allComponents)
        {
            if (!seen.Contains(component.Code))
            {
                OnComponentAppReady(component, serviceProvider);
                seen.Add(component.Code);
            }
        }
    }

    private static async System.Threading.Tasks.Task<bool> IsWorkspaceNotInitialized(IServiceProvider serviceProvider)
    {
        try
        {
            if (serviceProvider.GetService<ITalteRexCore>() is not TalteRex.Core.TalteRexCore core)
            {
                return false;
            }
            var result = await core.IsInitialized();
            // True only for a failure carrying exactly the OBROVIK_NOT_INITIALIZED code. Any other
            // failure, an exception, or a core that is not TalteRexCore counts as initialized, so
            // boot proceeds to the stores and components.
            return !result.Success && result.ErrorCode == ErrorCodes.Get().Core().OBROVIK_NOT_INITIALIZED.GetAPIResult("").ErrorCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool IsApiDocumentationPath(Microsoft.AspNetCore.Http.PathString path)
    {
        // Matches whole path segments case-insensitively. "/swagger/v4/swagger.json" and
        // "/documentation" match, but "/swaggerx" does not.
        return path.StartsWithSegments("/swagger", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/Documentation", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRootUser(Microsoft.AspNetCore.Http.HttpContext context)
    {
        var userId = context.User?
            .FindFirst(TalteRex.Abstractions.Providers.Authentication.JWTClaimTypes.UserId.ToString())?
            .Value;
        var ctx = context.RequestServices.GetService<ITalteRexContext>();
        // Requires an ITalteRexContext service, a UserId claim (the actor id of a user) that parses to a non-empty Guid,
        // and IsRoot to return true. An unauthenticated request has no claim, so TryParse fails
        // and the gate returns 404.
        return ctx != null && System.Guid.TryParse(userId, out var actorId)
               && actorId != System.Guid.Empty && ctx.IsRoot(actorId);
    }
}
