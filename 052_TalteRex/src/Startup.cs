/*
 * Sets up the services and the request pipeline for the host. ConfigureServices registers
 * standalone key persistence, Swagger with a Bearer header scheme, and SPA static files. It also
 * registers CORS from an environment allow-list, form limits, MVC with JSON options, the TalteRex
 * services, and a YARP proxy whose routes come from an in-memory provider. Configure adds a
 * standalone upload-size middleware and exception handling. It then loads component proxy routes
 * into that shared provider and hands the app to the TalteRex pipeline extensions.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SpaServices.StaticFiles;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using System.Reflection;
using TalteRex.Core;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Yarp.ReverseProxy.Transforms.Builder;
using Yarp.ReverseProxy.Configuration;
using TalteRex.Core.Proxy;

namespace TalteRex
{

    public class Startup
    {
        public IConfiguration Configuration { get; }

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // In standalone mode the Data Protection keys are written to a directory under the
            // root path, so they survive restarts; otherwise the default key storage applies.
            if (StandaloneMode.IsActive)
            {
                services.AddDataProtection()
                    .PersistKeysToFileSystem(new DirectoryInfo(StandaloneMode.DataProtectionKeysDirectory));
            }

            services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v4", new Microsoft.OpenApi.Models.OpenApiInfo
                {
                    Title = "TalteRex CMS Documentation",
                    Version = "v4"
                });
                // Define the JWT scheme
                c.AddSecurityDefinition("Bearer", new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                {
                    In = Microsoft.OpenApi.Models.ParameterLocation.Header,
                    Description = "Please insert JWT with Bearer into field",
                    Name = "Authorization",
                    Type = Microsoft.OpenApi.Models.SecuritySchemeType.ApiKey
                });
                // Applies the Bearer definition to every documented operation; the scope array is
                // empty because the scheme is not OAuth2.
                c.AddSecurityRequirement(new Microsoft.OpenApi.Models.OpenApiSecurityRequirement
                {
                    {
                        new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                        {
                            Reference = new Microsoft.OpenApi.Models.OpenApiReference
                            {
                                Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme,
                                Id = "Bearer"
                            }
                        },
                        new string[] {}
                    }
                });
                // The XML documentation file is looked up next to the binaries under the assembly
                // name, e.g. an assembly TalteRex.Core gives TalteRex.Core.xml.
                var xmlFile = Assembly.GetExecutingAssembly().GetName().Name + ".xml";
                var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
                c.IncludeXmlComments(xmlPath);
            });

            services.AddSpaStaticFiles(configuration =>
            {
                // The SPA build folder is resolved from the current working directory, not the
                // binary directory, so the served folder depends on where the process is started.
                var root = Path.Combine(Directory.GetCurrentDirectory(), "ClientApp", "build");
                configuration.RootPath = root;
            });

            services.AddHttpContextAccessor();
            services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();

            // CORS origins come from the process environment, parsed once at
            // startup into an O(1) allow-set so nothing re-reads it per request.
            // Empty → no origin is cross-origin allowed → browsers block
            // cross-origin calls.
            var allowedCorsOrigins = new HashSet<string>(
                (Environment.GetEnvironmentVariable("OBROVIK_CORS_ALLOWED_ORIGINS") ?? "")
                    .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
                StringComparer.OrdinalIgnoreCase);

            services.AddCors(o => o.AddPolicy("TalteRexCorsPolicy", builder =>
            {
                // The predicate checks the set, whose comparer ignores case. AllowCredentials is
                // allowed here because origins are matched one by one rather than by wildcard. A
                // variable value like 'A, ,B' yields two entries, A and B. An unset variable
                // yields an empty set, so every cross-origin request is refused.
                builder.SetIsOriginAllowed(allowedCorsOrigins.Contains)
                       .AllowAnyMethod()
                       .AllowAnyHeader()
                       .AllowCredentials();
            }));

            // Configure form options to allow large file uploads (256 MiB)
            services.Configure<FormOptions>(options =>
            {
                options.MultipartBodyLengthLimit = 268435456; // 256 MiB max file size
            });
			
			// Both FormOptions callbacks run in registration order. This one therefore replaces
			// the 256 MiB multipart limit above with int.MaxValue (about 2 GiB) and also lifts the
			// value and header length limits.
			services.Configure<FormOptions>(x =>
			{
			    x.ValueLengthLimit = int.MaxValue;
			    x.MultipartBodyLengthLimit = int.MaxValue;
			    x.MultipartHeadersLengthLimit = int.MaxValue;
			});

            services.AddMemoryCache();

            // Add MVC services with view support
            IMvcBuilder mvcBuilder = services.AddControllersWithViews();

            // services is reassigned from each call, so later registrations go to whatever
            // collection these calls return.
            services = TalteRexHost.ConfigureTalteRexServices(services);
            services = TalteRexHost.AddTalteRex(services, mvcBuilder);

            // A null naming policy keeps C# property names unchanged in JSON (PascalCase).
            // MaxDepth 128 doubles the default nesting limit of 64.
            mvcBuilder.AddJsonOptions(jsonOptions =>
            {
                jsonOptions.JsonSerializerOptions.PropertyNamingPolicy = null;
                jsonOptions.JsonSerializerOptions.MaxDepth = 128;
            });

            services.Configure<WorkspaceProxyConfig>(Configuration.GetSection("WorkspaceProxy"));
            // A single provider instance is exposed as IProxyConfigProvider through a factory.
            // YARP and Configure therefore share the instance that ComponentProxyRouteLoader
            // fills.
            services.AddSingleton<InMemoryProxyConfigProvider>();
            services.AddSingleton<IProxyConfigProvider>(sp => sp.GetRequiredService<InMemoryProxyConfigProvider>());
            services.AddSingleton<ITransformProvider, DynamicComponentTransformProvider>();
            services.AddReverseProxy();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(
            IApplicationBuilder app,
            IServiceProvider serviceProvider,
            IWebHostEnvironment env,
            Microsoft.Extensions.Caching.Memory.IMemoryCache cache,
            IHostApplicationLifetime appLifetime)
        {

            // Raise the request body size limit for form actions in standalone mode
            if (StandaloneMode.IsActive)
            {
                // This middleware is added before the exception handler and the TalteRex
                // middleware, so it runs ahead of them on each request. Only /core/RunFormAction
                // gets the 256 MiB body limit. The limit is skipped when the server offers no such
                // feature or the feature is read-only, as it becomes once the body has started to
                // be read.
                app.Use(async (context, next) =>
                {
                    if (context.Request.Path.Equals("/core/RunFormAction", StringComparison.OrdinalIgnoreCase))
                    {
                        var maxRequestBodySizeFeature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
                        if (maxRequestBodySizeFeature != null && !maxRequestBodySizeFeature.IsReadOnly)
                        {
                            maxRequestBodySizeFeature.MaxRequestBodySize = 268435456; // 256 MiB
                        }
                    }
                    await next();
                });
            }

            // Development shows the detailed exception page; other environments send errors to
            // /Error and add HSTS headers.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }

            var proxy = serviceProvider.GetRequiredService<InMemoryProxyConfigProvider>();
            // Component routes are loaded into the shared provider before the TalteRex pipeline
            // extensions run.
            ComponentProxyRouteLoader.LoadComponentRemoteRoutes(proxy);

            app.UseTalteRex(env, Configuration, appLifetime);
            app.ConfigureTalteRexApp(serviceProvider);
            app.OnTalteRexAppReady(app.ApplicationServices);
        }
    }
}
