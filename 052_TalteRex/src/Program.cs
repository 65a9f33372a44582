/*
 * Boots the web host. CoreDataScope.ClaimAuthority runs first; then a generic host is built with
 * Startup and run until shutdown. The listen address is port 5000 on all interfaces in Production
 * and localhost-only in every other environment. Any exception from building or running the host
 * is written to standard error, and the process ends with exit code 1.
 */
using TalteRex.Core.Internal;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace TalteRex
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            CoreDataScope.ClaimAuthority();

            try
            {
                var host = CreateHostBuilder(args).Build();
                host.Run();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                // Environment.Exit does not return, so the return after it is never reached.
                Environment.Exit(1);
                return;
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
                            return;
                        }

                        webBuilder.UseUrls("http://localhost:5000");
                    });
                });
    }
}
