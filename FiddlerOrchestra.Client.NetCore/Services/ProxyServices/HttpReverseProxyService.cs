/*
 * Runs one extra FiddlerCore listening endpoint as a reverse proxy: requests arriving on its
 * listen port are redirected to HostPort. Start creates the endpoint, registers it with the proxy
 * manager and subscribes a global BeforeRequest handler; Stop undoes these steps. Derived classes
 * change the start checks and the endpoint creation through the two virtual methods.
 */
namespace FiddlerOrchestra.Client.NetCore.Services.ProxyServices
{
    using System;
    using Fiddler;
    using FiddlerProxyManager;
    using Interfaces;

    public class HttpReverseProxyService : IHttpReverseProxyService
    {
        private readonly IFiddlerProxyManager fiddlerProxyManager;
        /// <summary>
        /// Requested port, reported by ListenPort only while no endpoint object exists.
        /// </summary>
        private ushort listenPort;
        private Proxy proxy;

        public HttpReverseProxyService(IFiddlerProxyManager fiddlerProxyManager)
            : this(fiddlerProxyManager, defaultListenPort: 8855, defaultHostPort: 80) { }

        public bool AllowRemoteClients { get; protected set; } = true;

        protected HttpReverseProxyService(
            IFiddlerProxyManager fiddlerProxyManager,
            ushort defaultListenPort,
            ushort defaultHostPort)
        {
            this.fiddlerProxyManager = fiddlerProxyManager;
            this.listenPort = defaultListenPort;
            this.HostPort = defaultHostPort;
        }

        public bool IsListening => proxy?.IsListening ?? false;

        /// <summary>
        /// Prefers the endpoint's own port; before any start the constructor default is returned,
        /// e.g. 8855 for this class.
        /// </summary>
        public ushort ListenPort => (ushort) (proxy?.ListenPort ?? listenPort);

        public ushort HostPort { get; protected set; }

        public virtual void Start(ushort listenPort, ushort hostPort, bool allowRemoteClients)
        {
            EnsureValidStateForStart();

            this.listenPort = listenPort;

            HostPort = hostPort;

            AllowRemoteClients = allowRemoteClients;

            // Drops any endpoint left from an earlier start that has stopped listening, and its
            // handler, which is subscribed again below; cleared so that CreateProxy reads the
            // port just stored, not the old endpoint's.
            FiddlerApplication.BeforeRequest -= OnBeforeRequest;
            proxy?.Dispose();
            proxy = null;
            proxy = CreateProxy();

            fiddlerProxyManager.Add(proxy);
            fiddlerProxyManager.EnsureWorkingProxyIfAny();

            // Subscribed last, once proxy is assigned, because OnBeforeRequest reads
            // proxy.ListenPort.
            FiddlerApplication.BeforeRequest += OnBeforeRequest;
        }

        public void Stop()
        {
            if (!IsListening)
            {
                throw new InvalidOperationException("Calling Stop without calling Start is not permitted.");
            }

            fiddlerProxyManager.Remove(proxy);
            fiddlerProxyManager.EnsureWorkingProxyIfAny();

            // Unsubscribed before proxy becomes null, since the handler dereferences it.
            FiddlerApplication.BeforeRequest -= OnBeforeRequest;

            proxy.Dispose();
            proxy = null;
        }

        protected virtual void EnsureValidStateForStart()
        {
            if (IsListening)
            {
                throw new InvalidOperationException("Calling Start twice without calling Stop is not permitted.");
            }
        }

        protected virtual Proxy CreateProxy()
        {
            return FiddlerApplication.CreateProxyEndpoint(ListenPort, AllowRemoteClients, string.Empty);
        }

        private void OnBeforeRequest(Session session)
        {
            // BeforeRequest fires for sessions on every endpoint, so only sessions whose client
            // reached this endpoint's port are redirected; with the defaults a request arriving on
            // 8855 gets target port 80.
            if (session.oRequest.pipeClient.LocalPort != proxy.ListenPort)
            {
                return;
            }

            session.port = HostPort;
        }
    }
}
