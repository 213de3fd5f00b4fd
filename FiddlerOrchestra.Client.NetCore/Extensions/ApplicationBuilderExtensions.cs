namespace FiddlerOrchestra.Client.NetCore.Extensions
{
    using Microsoft.AspNetCore.Builder;
    using Microsoft.Extensions.DependencyInjection;
    using Services.ProxyServices.Interfaces;

    public static class ApplicationBuilderExtensions
    {
        /// <summary>
        /// When this browser session has asked for the proxy to stop, stops it before the rest of
        /// the pipeline runs and clears the request.
        /// </summary>
        public static IApplicationBuilder UseProxyStopperWhenStopIsRequested(this IApplicationBuilder app)
        {
            return app.Use(async (context, next) =>
            {
                if (context.Session.ProxyStopIsRequested())
                {
                    var proxyService = context.RequestServices.GetRequiredService<IProxyService>();
                    if (proxyService.IsListening)
                    {
                        proxyService.Stop();
                    }

                    context.Session.ClearProxyStopRequest();
                }

                await next();
            });
        }
    }
}
