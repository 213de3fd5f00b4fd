namespace FiddlerOrchestra.Client.NetCore
{
    using System;
    using Extensions;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.Extensions.DependencyInjection;

    public class Startup
    {
        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddDistributedMemoryCache()
                .AddSession()
                .AddMvc(options => options.EnableEndpointRouting = false).AddSessionStateTempDataProvider();
            services.AddClientConnectionManager().AddCertificateProvider()
                .AddFiddlerProxyManager().AddProxyServices().AddFiddlerSessionStateEventSubscriber();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app)
        {
            // Order matters: session must be registered before the proxy stopper and MVC, since
            // both read session state.
            app.UseExceptionHandler("/Error");
            app.UseStaticFiles();
            app.UseSession();
            // Runs before MVC so a requested proxy stop takes effect before any controller or view
            // reads the proxy state.
            app.UseProxyStopperWhenStopIsRequested();
            app.UseMvc(routes =>
                {
                    // With no controller or action in the path, the request goes to Proxy/Index.
                    routes.MapRoute(name: "default", template: "{controller=Proxy}/{action=Index}");
                });
        }
    }
}
