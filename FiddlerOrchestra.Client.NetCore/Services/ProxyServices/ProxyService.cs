/*
 * Starts and stops FiddlerCore's main proxy listener with port, HTTPS decryption, remote-client
 * and upstream-gateway settings, and registers the resulting endpoint with the proxy manager.
 * Start builds startup settings, calls FiddlerApplication.Startup and keeps the endpoint it
 * produced; Stop unregisters it, hands it back to FiddlerApplication and shuts down. The reported
 * settings are read from FiddlerCore's global configuration rather than from this instance.
 */
namespace FiddlerOrchestra.Client.NetCore.Services.ProxyServices
{
    using System;
    using Fiddler;
    using FiddlerProxyManager;
    using HttpsCertificateProviders;
    using Interfaces;

    internal class ProxyService : IProxyService
    {
        private readonly ICertificateProvider5 certificateProvider;
        private readonly IFiddlerProxyManager fiddlerProxyManager;
        private Proxy proxy;

        public ProxyService(ICertificateProvider5 certificateProvider, IFiddlerProxyManager fiddlerProxyManager)
        {
            this.certificateProvider = certificateProvider;
            this.fiddlerProxyManager = fiddlerProxyManager;
        }

        public bool IsListening => proxy?.IsListening ?? false;

        /// <summary>
        /// Read from global CONFIG, so these values reflect FiddlerCore's current configuration
        /// whether or not this service is listening.
        /// </summary>
        public ushort ListenPort => (ushort) CONFIG.ListenPort;

        public bool DecryptSSL => CONFIG.bMITM_HTTPS;

        public bool AllowRemoteClients => CONFIG.bAllowRemoteConnections;

        public string UpstreamGateway => FiddlerApplication.Prefs.GetStringPref("fiddler.network.gateway.proxies", null);

        public void Start(ushort listenPort, bool decryptSsl, bool allowRemoteClients, string upstreamGateway)
        {
            if (IsListening)
            {
                throw new InvalidOperationException("Calling startup twice without calling shutdown is not permitted.");
            }

            // Refused only when decryption is requested; without decryption a missing root
            // certificate is allowed.
            if (decryptSsl && !certificateProvider.HasRootCertificate())
            {
                throw new ArgumentException("You must generate or load an HTTPS root certificate before you can decrypt HTTPS.", nameof(decryptSsl));
            }

            var startupBuilder = new FiddlerCoreStartupSettingsBuilder()
                .ListenOnPort(listenPort);

            if (decryptSsl)
            {
                startupBuilder.DecryptSSL();
            }

            if (allowRemoteClients)
            {
                startupBuilder.AllowRemoteClients();
            }

            startupBuilder.SetUpstreamGatewayTo(upstreamGateway);

            FiddlerCoreStartupSettings startup = startupBuilder.Build();

            // Cleared so that whatever oProxy holds after Startup comes from this call and not
            // from an earlier one.
            FiddlerApplication.oProxy = null;

            FiddlerApplication.Startup(startup);

            // Releases the endpoint from an earlier start that has stopped listening.
            proxy?.Dispose();
            proxy = FiddlerApplication.oProxy;

            fiddlerProxyManager.Add(proxy);
        }

        public void Stop()
        {
            if (!IsListening)
            {
                throw new InvalidOperationException("Calling Stop without calling Start is not permitted.");
            }

            fiddlerProxyManager.Remove(proxy);

            // Put back into oProxy before Shutdown so the shutdown finds this service's endpoint
            // there.
            FiddlerApplication.oProxy = proxy;

            FiddlerApplication.Shutdown();

            fiddlerProxyManager.EnsureWorkingProxyIfAny();
            proxy = null;
        }
    }
}
