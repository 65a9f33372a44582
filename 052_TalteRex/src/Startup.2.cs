/*
 * Sets up services and the request pipeline: Swagger with a bearer-token scheme, SPA static files,
 * a CORS policy, form size limits, MVC, the TalteRex services, and a YARP reverse proxy. The proxy
 * reads its routes from an in-memory provider. Configure fills that provider with component routes
 * before it hands the pipeline to the TalteRex extension calls.
 */
using TalteRex.Core.Proxy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SpaServices.StaticFiles;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.IO;

namespace TalteRex;

public class Startup
{
    public IConfiguration Configuration { get; }

    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v4", new OpenApiInfo { Title = "TalteRex CMS Documentation", Version = "v4" });
            c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
            {
                In = ParameterLocation.Header,
                Description = "Please insert JWT with Bearer into field",
                Name = "Authorization",
                Type = SecuritySchemeType.ApiKey
            });
            // Applies the Bearer scheme to every operation, so the Swagger UI sends the
            // Authorization header on each request. An empty scope list is used because the scheme
            // is an API key.
            c.AddSecurityRequirement(new OpenApiSecurityRequirement {
            {
                new OpenApiSecurityScheme {
                    Reference = new OpenApiReference {
                        Type = ReferenceType.SecurityScheme,
                            Id = "Bearer"
                    }
                },
                new string[] { }
            }
        });
            // Expects an XML documentation file named after the executing assembly in the
            // application base directory.
            var xmlFile = $"{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name}.xml";
            var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
            c.IncludeXmlComments(xmlPath, includeControllerXmlComments: false);
        });
        services.AddSpaStaticFiles(configuration =>
        {
            // The SPA build output is resolved against the current working directory, not the
            // application base directory.
            var staticFilesPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "ClientApp", "build");
            configuration.RootPath = staticFilesPath;
        });
        services.AddHttpContextAccessor();
        services.AddSingleton<Microsoft.AspNetCore.Mvc.Infrastructure.IActionContextAccessor, Microsoft.AspNetCore.Mvc.Infrastructure.ActionContextAccessor>();
        // Any origin is accepted and credentials are allowed. The predicate is used because
        // AllowAnyOrigin cannot be combined with AllowCredentials.
        services.AddCors(o => o.AddPolicy("TalteRexCorsPolicy", builder =>
        {
            builder
            .SetIsOriginAllowed(_ => true)
            .AllowAnyMethod()
            .AllowAnyHeader()
            .AllowCredentials();
        }));
        services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(options =>
        {
            options.MultipartBodyLengthLimit = 268435456;
        });

        // Configure callbacks run in registration order, so this one runs after the previous one.
        // Its int.MaxValue replaces the earlier MultipartBodyLengthLimit.
        services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(x =>
        {
            x.ValueLengthLimit = int.MaxValue;
            x.MultipartBodyLengthLimit = int.MaxValue;
            x.MultipartHeadersLengthLimit = int.MaxValue;
        });

        services.AddMemoryCache();

        // The builder is kept so that AddTalteRex can extend MVC and JSON options can be set
        // afterwards.
        IMvcBuilder mvcBuilder = services.AddControllersWithViews();
        services = TalteRex.ConfigureTalteRexServices(services);
        services = TalteRex.AddTalteRex(services, mvcBuilder);

        mvcBuilder.AddJsonOptions(jsonOptions =>
        {
            // A null naming policy writes property names exactly as declared instead of camelCase.
            jsonOptions.JsonSerializerOptions.PropertyNamingPolicy = null;
        });

        services.Configure<WorkspaceProxyConfig>(Configuration.GetSection("WorkspaceProxy"));

        services.AddSingleton<InMemoryProxyConfigProvider>();
        // The interface maps to the same singleton, so the routes loaded into
        // InMemoryProxyConfigProvider in Configure are the ones YARP reads.
        services.AddSingleton<Yarp.ReverseProxy.Configuration.IProxyConfigProvider>(sp => sp.GetRequiredService<InMemoryProxyConfigProvider>());
        services.AddSingleton<Yarp.ReverseProxy.Transforms.Builder.ITransformProvider, DynamicComponentTransformProvider>();

        services.AddReverseProxy();
    }

    /// <summary>
    /// The host resolves these parameters from the container after ConfigureServices has run.
    /// </summary>
    public void Configure(IApplicationBuilder app, IServiceProvider serviceProvider, IWebHostEnvironment env, IMemoryCache cache, IHostApplicationLifetime appLifetime)
    {
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }
        else
        {
            app.UseExceptionHandler("/Error");
            app.UseHsts();
        }

        // Remote component routes are loaded into the shared provider before the TalteRex pipeline
        // is added.
        var proxyConfigProvider = serviceProvider.GetRequiredService<InMemoryProxyConfigProvider>();
        ComponentProxyRouteLoader.LoadComponentRemoteRoutes(proxyConfigProvider);

        app.UseTalteRex(env: env,
            configuration: Configuration,
            appLifetime: appLifetime);

        app.ConfigureTalteRexApp(serviceProvider);
        app.OnTalteRexAppReady(serviceProvider);
    }
}
