// Stand-in for outside code: the proxy engine members of the host program's application object
// (start and stop, endpoints, session events, preferences).
using System;

namespace Fiddler
{
    /// <summary>Handler of a session event; runs on the connection's own thread.</summary>
    public delegate void SessionStateHandler(Session oSession);

    public static partial class FiddlerApplication
    {
        [CodeDescription("The preferences, kept in memory.")]
        public static readonly PreferenceBag Prefs = new PreferenceBag();

        [CodeDescription("The main proxy listener, or null while it is not running.")]
        public static Proxy oProxy;

        [CodeDescription("Raised when a request has been read, before it is sent on.")]
        public static event SessionStateHandler BeforeRequest;

        [CodeDescription("Raised when a session's response has been sent to the client.")]
        public static event SessionStateHandler AfterSessionComplete;

        [CodeDescription("Starts the main proxy with the given settings.")]
        public static void Startup(FiddlerCoreStartupSettings oSettings)
        {
            if (oProxy != null && oProxy.IsListening)
            {
                throw new InvalidOperationException("Calling startup twice without calling shutdown is not permitted.");
            }
            Prefs.SetStringPref("fiddler.network.gateway.proxies", oSettings.UpstreamGateway);
            Proxy oNew = new Proxy(oSettings.ListenPort, oSettings.AllowRemoteClients, null, oSettings.UpstreamGateway, oSettings.DecryptSSL);
            CONFIG.ListenPort = oNew.ListenPort;
            CONFIG.bMITM_HTTPS = oSettings.DecryptSSL;
            CONFIG.bAllowRemoteConnections = oSettings.AllowRemoteClients;
            oProxy = oNew;
        }

        [CodeDescription("Stops the main proxy.")]
        public static void Shutdown()
        {
            Proxy oOld = oProxy;
            oProxy = null;
            if (oOld != null) oOld.Dispose();
        }

        [CodeDescription("Opens a listener: plain HTTP, or TLS as sHttpsHostname if given.")]
        public static Proxy CreateProxyEndpoint(ushort iPort, bool bAllowRemote, string sHttpsHostname)
        {
            return new Proxy(iPort, bAllowRemote, string.IsNullOrEmpty(sHttpsHostname) ? null : sHttpsHostname, null, false);
        }

        internal static void DoBeforeRequest(Session oSession) => BeforeRequest?.Invoke(oSession);

        internal static void DoAfterSessionComplete(Session oSession) => AfterSessionComplete?.Invoke(oSession);
    }
}
