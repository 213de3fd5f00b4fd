/*
 * Registration helpers for the console's services. The connection manager, the certificate
 * provider, the proxy manager and the three proxy services are singletons, so their state lasts
 * across requests. The certificate provider is also handed to the proxy engine through a static
 * field. A startup filter resolves the session-state event subscriber when the application is
 * built, so it exists before the first request.
 */
namespace FiddlerOrchestra.Client.NetCore.Extensions
{
    using System;
    using Fiddler;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.Extensions.DependencyInjection;
    using Services.ConnectionManagers;
    using Services.FiddlerProxyManager;
    using Services.FiddlerSessionStateEventHandlers;
    using Services.ProxyServices;
    using Services.ProxyServices.Interfaces;

    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddClientConnectionManager(this IServiceCollection services)
        {
            // One manager is shared by every controller and event handler, so they all see the
            // same connection.
            return services.AddSingleton<IClientConnectionManager, ClientConnectionManager>();
        }

        /// <summary>
        /// One provider serves both the console and the engine, which uses it for every HTTPS
        /// certificate.
        /// </summary>
        public static IServiceCollection AddCertificateProvider(this IServiceCollection services)
        {
            var certificateProvider = new CertificateProvider();
            // Set before the registration returns, so the engine and the console share this one
            // instance.
            CertMaker.oCertProvider = certificateProvider;
            return services.AddSingleton<ICertificateProvider5>(certificateProvider);
        }

        public static IServiceCollection AddFiddlerProxyManager(this IServiceCollection services)
        {
            return services.AddSingleton<IFiddlerProxyManager, FiddlerProxyManager>();
        }

        public static IServiceCollection AddProxyServices(this IServiceCollection services)
        {
            // Each proxy service keeps its listening state and settings for the application's
            // lifetime.
            return services.AddSingleton<IProxyService, ProxyService>()
                .AddSingleton<IHttpReverseProxyService, HttpReverseProxyService>()
                .AddSingleton<IHttpsReverseProxyService, HttpsReverseProxyService>();
        }

        /// <summary>
        /// The startup filter creates the subscriber when the application starts, so the engine's
        /// events are hooked before any request.
        /// </summary>
        public static IServiceCollection AddFiddlerSessionStateEventSubscriber(this IServiceCollection services)
        {
            // The filter only needs to run once at startup, so transient is enough.
            return services.AddSingleton<FiddlerSessionStateEventSubscriber>()
                .AddTransient<IStartupFilter, SubscriberStartupFilter>();
        }

        /// <summary>
        /// Builds the subscriber ahead of the rest of the pipeline.
        /// </summary>
        private class SubscriberStartupFilter : IStartupFilter
        {
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
            {
                return app =>
                {
                    // Resolving the singleton constructs it; the instance is discarded here
                    // because the container keeps it. This happens before next(app), so it
                    // precedes every request.
                    app.ApplicationServices.GetRequiredService<FiddlerSessionStateEventSubscriber>();
                    next(app);
                };
            }
        }
    }
}
