/*
 * Builds the status panel by polling the proxy service, both reverse proxy services, the orchestra
 * connection manager and the certificate provider, turning each state into a short text ending in
 * a semicolon. Every InvokeAsync call reads the current state afresh; nothing is cached between
 * renders. The main proxy line also depends on a stop request recorded in the ASP.NET session.
 */
namespace FiddlerOrchestra.Client.NetCore.ViewComponents
{
    using System.Threading.Tasks;
    using Extensions;
    using Fiddler;
    using Microsoft.AspNetCore.Mvc;
    using Services.ConnectionManagers;
    using Services.HttpsCertificateProviders;
    using Services.ProxyServices.Interfaces;
    using ViewModels;

    public class Status : ViewComponent
    {
        private readonly ICertificateProvider5 certificateProvider;
        private readonly IClientConnectionManager clientConnectionManager;
        private readonly IHttpReverseProxyService httpReverseProxyService;
        private readonly IHttpsReverseProxyService httpsReverseProxyService;
        private readonly IProxyService proxyService;

        public Status(
            IClientConnectionManager clientConnectionManager,
            IProxyService proxyService,
            IHttpReverseProxyService httpReverseProxyService,
            IHttpsReverseProxyService httpsReverseProxyService,
            ICertificateProvider5 certificateProvider)
        {
            this.clientConnectionManager = clientConnectionManager;
            this.proxyService = proxyService;
            this.httpReverseProxyService = httpReverseProxyService;
            this.httpsReverseProxyService = httpsReverseProxyService;
            this.certificateProvider = certificateProvider;
        }

        public async Task<IViewComponentResult> InvokeAsync()
        {
            StatusViewModel vm = CreateStatusViewModel();
            return View(vm);
        }

        private StatusViewModel CreateStatusViewModel()
        {
            return new StatusViewModel
            {
                ProxyStatus = GetProxyStatus(),
                HttpReverseProxyStatus = GetHttpReverseProxyStatus(),
                HttpsReverseProxyStatus = GetHttpsReverseProxyStatus(),
                OrchestraConnectionStatus = GetOrchestraConnectionStatus(),
                HttpsRootCertificateStatus = GetHttpsRootCertificateStatus()
            };
        }

        private string GetProxyStatus()
        {
            bool isListening = proxyService.IsListening;
            // A stop request stored in the session makes the proxy show as not listening even
            // while the listener is still up.
            bool stopped = HttpContext.Session.ProxyStopIsRequested();

            if (!isListening || stopped)
            {
                return "not listening;";
            }

            // E.g. a listener on port 8888 gives "listening on port 8888;".
            return $"listening on port {proxyService.ListenPort};";
        }

        private string GetHttpReverseProxyStatus()
        {
            if (!httpReverseProxyService.IsListening)
            {
                return "not listening;";
            }

            // With the defaults this reads "listening on port 8855 as reverse proxy for port 80;".
            return $"listening on port {httpReverseProxyService.ListenPort} as reverse proxy for port {httpReverseProxyService.HostPort};";
        }

        private string GetHttpsReverseProxyStatus()
        {
            if (!httpsReverseProxyService.IsListening)
            {
                return "not listening;";
            }

            // E.g. hostname localhost on the default ports gives "listening on port 8877 as
            // localhost:443;".
            return $"listening on port {httpsReverseProxyService.ListenPort} as {httpsReverseProxyService.HostName}:{httpsReverseProxyService.HostPort};";
        }

        private string GetOrchestraConnectionStatus()
        {
            var connectionStatus = clientConnectionManager.ConnectionStatus;
            string status = $"{connectionStatus.ToFriendlyString()};";

            // Address and port are appended only while connected; otherwise the text is the
            // friendly status name alone followed by a semicolon.
            if (connectionStatus == Connection.ConnectionStatus.Connected)
            {
                status += $" IP Address {clientConnectionManager.ConnectionIp};";
                status += $" Port {clientConnectionManager.ConnectionPort};";
            }

            return status;
        }

        private string GetHttpsRootCertificateStatus()
        {
            // Reports only whether GetRootCertificate returns something; the certificate itself is
            // not examined.
            if (!certificateProvider.HasRootCertificate())
            {
                return "none;";
            }

            return "exists;";
        }
    }
}
