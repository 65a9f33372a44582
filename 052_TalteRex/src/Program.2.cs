/*
 * Entry point that builds and runs a generic host with web defaults and the Startup class. It
 * binds port 5000 on all interfaces in production and on localhost otherwise.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace TalteRex;

public class Program
{
    public static async Task Main(string[] args)
    {
        try
        {
            // Run blocks until the host shuts down. Any exception from building or running is
            // printed to standard error, and the process exits with code 1.
            CreateHostBuilder(args).Build().Run();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            Environment.Exit(1);
        }
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseStartup<Startup>();

                webBuilder.ConfigureServices((context, services) =>
                {
                    if (context.HostingEnvironment.IsProduction())
                    {
                        webBuilder.UseUrls("http://0.0.0.0:5000");
                    }
                    else
                    {
                        webBuilder.UseUrls("http://localhost:5000");
                    }
                });
            });
}
