/*
 * Specialises the HTTP reverse proxy for HTTPS: it defaults to listening on 8877 and forwarding to
 * 443, requires an HTTPS root certificate before starting, and creates its endpoint for a given
 * hostname. The four-argument Start stores the hostname, then runs the inherited Start, which
 * calls the overridden check and CreateProxy.
 */
namespace FiddlerOrchestra.Client.NetCore.Services.ProxyServices
{
    using System;
    using Fiddler;
    using FiddlerProxyManager;
    using HttpsCertificateProviders;
    using Interfaces;

    public class HttpsReverseProxyService : HttpReverseProxyService, IHttpsReverseProxyService
    {
        private readonly ICertificateProvider5 certificateProvider;
        private string hostName;

        public HttpsReverseProxyService(
            ICertificateProvider5 certificateProvider,
            IFiddlerProxyManager fiddlerProxyManager)
            : base(fiddlerProxyManager, defaultListenPort: 8877, defaultHostPort: 443)
        {
            this.certificateProvider = certificateProvider;
        }

        public string HostName
        {
            get { return hostName; }
            // Private so only Start sets it; null or empty input throws before the field changes.
            private set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("The hostname cannot be null or empty string.");
                }

                hostName = value;
            }
        }

        public void Start(ushort listenPort, string hostName, ushort hostPort, bool allowRemoteClients)
        {
            // Checked first so a refused start keeps the hostname of the running endpoint; set
            // before the base Start so CreateProxy sees the new hostname; an invalid name throws
            // before any state changes.
            EnsureValidStateForStart();
            HostName = hostName;
            Start(listenPort, hostPort, allowRemoteClients);
        }

        protected override void EnsureValidStateForStart()
        {
            // Runs on every start path, including the inherited three-argument Start, so a missing
            // root certificate blocks each of them; the already-listening check comes first.
            base.EnsureValidStateForStart();

            if (!certificateProvider.HasRootCertificate())
            {
                throw new InvalidOperationException("You must generate or load an HTTPS root certificate before you can start the HTTPS reverse proxy.");
            }
        }

        protected override Proxy CreateProxy()
        {
            // Passes HostName where the base class passes an empty string.
            return FiddlerApplication.CreateProxyEndpoint(ListenPort, AllowRemoteClients, HostName);
        }
    }
}
