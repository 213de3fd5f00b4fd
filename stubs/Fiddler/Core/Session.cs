// Stand-in for outside code: the host program's engine session (one request and its response,
// with flags, timers and the client and server sides).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Fiddler
{
    [Flags]
    public enum SessionFlags
    {
        None = 0,
        ResponseStreamed = 0x20,
        RequestGeneratedByFiddler = 0x40,
        ResponseGeneratedByFiddler = 0x80,
    }

    public enum SessionStates
    {
        Created,
        Done
    }

    public class ClientPipe
    {
        public int LocalPort;

        public int Port;
    }

    public class ClientChatter
    {
        public HTTPRequestHeaders headers;

        public ClientPipe pipeClient;

        public bool bClientSocketReused;
    }

    public class ServerChatter
    {
        public HTTPResponseHeaders headers;

        public bool bServerSocketReused;
    }

    public partial class Session
    {
        private static int iLastId;
        private readonly Dictionary<string, string> dictFlags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private SessionStates stateSession;
        internal string sHost = string.Empty;

        /// <summary>Numbering never restarts in this stand-in, so handlers are not kept.</summary>
        [CodeDescription("Raised before session numbering restarts.")]
        public static event EventHandler BeforeSessionCounterReset { add { } remove { } }

        [CodeDescription("The request side: headers and client connection.")]
        public ClientChatter oRequest = new ClientChatter();

        [CodeDescription("The response side: headers.")]
        public ServerChatter oResponse = new ServerChatter();

        [CodeDescription("Times of each step of the session.")]
        public SessionTimers Timers = new SessionTimers();

        [CodeDescription("The request body bytes.")]
        public byte[] requestBodyBytes = new byte[0];

        [CodeDescription("The response body bytes.")]
        public byte[] responseBodyBytes = new byte[0];

        internal SessionFlags BitFlags;

        [CodeDescription("True for a session that came from a remote Orchestra client.")]
        public bool isReceivedByFiddlerOrchestra;

        internal Session(ClientPipe oPipe)
        {
            oRequest.pipeClient = oPipe;
            oRequest.headers = new HTTPRequestHeaders();
        }

        [CodeDescription("Makes a finished session from the raw request and response.")]
        public Session(byte[] arrRequest, byte[] arrResponse)
        {
            oRequest.headers = new HTTPRequestHeaders();
            oRequest.headers.AssignFromString(SplitHeaders(arrRequest, out requestBodyBytes));
            sHost = HostOf(oRequest.headers);
            Timers.ClientBeginRequest = Timers.FiddlerBeginRequest = DateTime.Now;
            _AssignID();
            if (arrResponse != null && arrResponse.Length > 0)
            {
                oResponse.headers = new HTTPResponseHeaders();
                oResponse.headers.AssignFromString(SplitHeaders(arrResponse, out responseBodyBytes));
            }
            state = SessionStates.Done;
        }

        [CodeDescription("Makes a session from request headers and body.")]
        public Session(HTTPRequestHeaders oRequestHeaders, byte[] arrRequestBody)
        {
            oRequest.headers = oRequestHeaders;
            requestBodyBytes = arrRequestBody ?? new byte[0];
            sHost = HostOf(oRequestHeaders);
            Timers.ClientBeginRequest = Timers.FiddlerBeginRequest = DateTime.Now;
        }

        private static string SplitHeaders(byte[] arrData, out byte[] arrBody)
        {
            arrData = arrData ?? new byte[0];
            int iEnd = Proxy.IndexOfHeaderEnd(arrData, arrData.Length);
            if (iEnd < 0) iEnd = arrData.Length;
            arrBody = new byte[arrData.Length - iEnd];
            Array.Copy(arrData, iEnd, arrBody, 0, arrBody.Length);
            return CONFIG.oHeaderEncoding.GetString(arrData, 0, iEnd);
        }

        /// <summary>Authority of an absolute request path, else the Host header.</summary>
        internal static string HostOf(HTTPRequestHeaders oHeaders)
        {
            string sAuthority;
            SplitUrl(oHeaders.RequestPath, out sAuthority);
            return sAuthority ?? (oHeaders.HTTPMethod == "CONNECT" ? oHeaders.RequestPath : oHeaders["Host"]);
        }

        /// <summary>Path and query of a request path; sAuthority gets the host of an absolute one, else null.</summary>
        private static string SplitUrl(string sPath, out string sAuthority)
        {
            int iSlashes = sPath.IndexOf("://", StringComparison.Ordinal);
            int iPath = iSlashes < 0 ? 0 : sPath.IndexOf('/', iSlashes + 3);
            if (iPath < 0) iPath = sPath.Length;
            sAuthority = iSlashes < 0 ? null : sPath.Substring(iSlashes + 3, iPath - iSlashes - 3);
            return iPath < sPath.Length ? sPath.Substring(iPath) : "/";
        }

        [CodeDescription("Gives the session the next id and returns it.")]
        public int _AssignID()
        {
            id = Interlocked.Increment(ref iLastId);
            return id;
        }

        [CodeDescription("The session's number.")]
        public int id { get; private set; }

        [CodeDescription("Where the session is in its life.")]
        public SessionStates state
        {
            get { return stateSession; }
            // Marking a session Done here fills every timer with the current time while
            // ClientDoneResponse is still unset. It also counts any response body as one server
            // read. FiddlerCore's state setter only records the new state and raises its
            // state-change event.
            set
            {
                stateSession = value;
                if (value == SessionStates.Done && Timers.ClientDoneResponse.Ticks == 0)
                {
                    Timers.ServerBeginResponse = Timers.FiddlerGotResponseHeaders = Timers.ServerDoneResponse = Timers.ClientDoneResponse = DateTime.Now;
                    if (responseBodyBytes != null && responseBodyBytes.Length > 0) Timers.ServerReads.AddRead(responseBodyBytes.Length);
                }
            }
        }

        [CodeDescription("The session's named flags; null when unset.")]
        public string this[string sFlag]
        {
            get
            {
                string sValue;
                lock (dictFlags) return dictFlags.TryGetValue(sFlag, out sValue) ? sValue : null;
            }
            set
            {
                lock (dictFlags)
                {
                    if (value == null) dictFlags.Remove(sFlag); else dictFlags[sFlag] = value;
                }
            }
        }

        [CodeDescription("A request header (REQUEST), response header (RESPONSE) or flag (SESSION).")]
        public string this[string sCollection, string sName]
        {
            get
            {
                bool bRequest = string.Equals(sCollection, "REQUEST", StringComparison.OrdinalIgnoreCase);
                HTTPHeaders oHeaders = bRequest ? (HTTPHeaders)oRequest.headers : oResponse.headers;
                if (!bRequest && !string.Equals(sCollection, "RESPONSE", StringComparison.OrdinalIgnoreCase)) return this[sName];
                return oHeaders == null ? string.Empty : oHeaders[sName];
            }
        }

        [CodeDescription("True when all bits of the flag are set.")]
        public bool isFlagSet(SessionFlags flagsToTest)
        {
            return (BitFlags & flagsToTest) == flagsToTest;
        }

        [CodeDescription("The target host, with port if one was given; sets the Host header.")]
        public string host
        {
            get { return sHost; }
            set
            {
                sHost = value ?? string.Empty;
                if (oRequest.headers != null) oRequest.headers["Host"] = sHost;
            }
        }

        [CodeDescription("The target host name without port.")]
        public string hostname
        {
            get
            {
                int iColon = sHost.LastIndexOf(':');
                return iColon > 0 && iColon > sHost.LastIndexOf(']') ? sHost.Substring(0, iColon) : sHost;
            }
        }

        [CodeDescription("The target port; setting it sends the request there.")]
        public int port
        {
            get
            {
                int iPort;
                string sPort = sHost.Substring(hostname.Length).TrimStart(':');
                return int.TryParse(sPort, out iPort) ? iPort : (isHTTPS ? 443 : 80);
            }
            set { host = hostname + ":" + value; }
        }

        internal bool isHTTPS
        {
            get { return oRequest.headers != null && oRequest.headers.UriScheme == "https"; }
        }

        [CodeDescription("True for a CONNECT tunnel.")]
        public bool isTunnel { get; set; }

        internal string PathAndQuery
        {
            get
            {
                string sAuthority;
                return oRequest.headers == null ? "/" : SplitUrl(oRequest.headers.RequestPath, out sAuthority);
            }
        }

        [CodeDescription("The whole URL of the request with its scheme.")]
        public string fullUrl
        {
            get { return HTTPMethodIs("CONNECT") ? sHost : (isHTTPS ? "https://" : "http://") + sHost + PathAndQuery; }
        }

        [CodeDescription("The client's port.")]
        public int clientPort
        {
            get { return oRequest.pipeClient == null ? 0 : oRequest.pipeClient.Port; }
        }

        [CodeDescription("True when the response headers have arrived.")]
        public bool bHasResponse
        {
            get { return oResponse.headers != null && oResponse.headers.HTTPResponseCode > 0; }
        }

        [CodeDescription("True when the request method is sMethod, ignoring case.")]
        public bool HTTPMethodIs(string sMethod)
        {
            return oRequest.headers != null && string.Equals(oRequest.headers.HTTPMethod, sMethod, StringComparison.OrdinalIgnoreCase);
        }

        [CodeDescription("The response body.")]
        public byte[] ResponseBody
        {
            get { return responseBodyBytes; }
            set { responseBodyBytes = value ?? new byte[0]; }
        }
    }
}
