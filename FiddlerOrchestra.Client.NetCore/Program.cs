/*
 * Entry point that builds an ASP.NET Core web host using Startup, bound to localhost on port 8800,
 * and runs it until the host shuts down.
 */
namespace FiddlerOrchestra.Client.NetCore
{
    using Microsoft.AspNetCore;
    using Microsoft.AspNetCore.Hosting;

    internal class Program
    {
        private static void Main(string[] args)
        {
            BuildWebHost(args).Run();
        }

        private static IWebHost BuildWebHost(string[] args)
        {
            return WebHost.CreateDefaultBuilder(args)
                .UseStartup<Startup>()
                .UseUrls("http://localhost:8800")
                .Build();
        }
    }
}
