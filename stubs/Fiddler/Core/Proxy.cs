// Stand-in for outside code: the host program's proxy engine listener. A thread per client reads
// each request, raises the session events, forwards it to the origin or gateway and relays the
// response; CONNECT is tunnelled blind or, when decrypting, answered with TLS as the host.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;

namespace Fiddler
{
    public class Proxy : IDisposable
    {
        private readonly TcpListener oListener;
        private readonly string sHttpsHostname;
        private readonly string sGateway;
        private readonly bool bDecrypt;

        internal Proxy(int iPort, bool bAllowRemote, string sHttpsHostname, string sGateway, bool bDecrypt)
        {
            this.sHttpsHostname = sHttpsHostname;
            this.sGateway = ParseGateway(sGateway);
            this.bDecrypt = bDecrypt;
            oListener = new TcpListener(bAllowRemote ? IPAddress.Any : IPAddress.Loopback, iPort);
            oListener.Start();
            ListenPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            IsListening = true;
            new Thread(AcceptLoop) { IsBackground = true, Name = "Proxy listener " + ListenPort }.Start();
        }

        public bool IsListening { get; private set; }

        public int ListenPort { get; private set; }

        public void Dispose()
        {
            IsListening = false;
            oListener.Stop();
        }

        /// <summary>"host:port", "http=host:port;..." or "http://host:port/" to host:port.</summary>
        private static string ParseGateway(string sValue)
        {
            if (string.IsNullOrEmpty(sValue)) return null;
            sValue = sValue.Split(';')[0];
            return sValue.Substring(Math.Max(sValue.LastIndexOf('='), sValue.LastIndexOf("//")) + 1).Trim('/', ' ');
        }

        private void AcceptLoop()
        {
            while (IsListening)
            {
                TcpClient oClient;
                try
                {
                    oClient = oListener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    break;
                }
                new Thread(() => ServeClient(oClient)) { IsBackground = true }.Start();
            }
            IsListening = false;
        }

        private void ServeClient(TcpClient oClient)
        {
            try
            {
                using (oClient)
                {
                    ClientPipe oPipe = new ClientPipe { LocalPort = ((IPEndPoint)oClient.Client.LocalEndPoint).Port, Port = ((IPEndPoint)oClient.Client.RemoteEndPoint).Port };
                    Stream oStream = oClient.GetStream();
                    if (sHttpsHostname != null) oStream = SecureAsServer(oStream, sHttpsHostname);
                    ServeRequests(new Pipe(oStream), oPipe, sHttpsHostname, sHttpsHostname != null);
                }
            }
            catch (Exception)
            {
                // The client or server went away; the connection just ends.
            }
        }

        /// <summary>TLS as sHostname with a certificate from the provider; throws when there is none.</summary>
        private static Stream SecureAsServer(Stream oStream, string sHostname)
        {
            var oCert = CertMaker.FindCert(sHostname);
            if (oCert == null) throw new IOException("No certificate for " + sHostname + ".");
            SslStream oSsl = new SslStream(oStream, false);
            oSsl.AuthenticateAsServer(oCert, false, SslProtocols.None, false);
            return oSsl;
        }

        /// <summary>Serves a client connection's requests; sTargetHost is the tunnel's host, if any.</summary>
        private void ServeRequests(Pipe oClientPipe, ClientPipe oPipe, string sTargetHost, bool bHttps)
        {
            for (int iRequest = 0; ; iRequest++)
            {
                byte[] arrHeaders = oClientPipe.ReadHeaders();
                if (arrHeaders == null) return;
                Session oS = new Session(oPipe);
                oS._AssignID();
                oS.Timers.ClientBeginRequest = oClientPipe.dtFirstByte;
                HTTPRequestHeaders oHeaders = oS.oRequest.headers;
                if (!oHeaders.AssignFromString(CONFIG.oHeaderEncoding.GetString(arrHeaders))) return;
                if (bHttps) oHeaders.UriScheme = "https";
                oS.oRequest.bClientSocketReused = iRequest > 0;
                oS.sHost = Session.HostOf(oHeaders);
                if (string.IsNullOrEmpty(oS.sHost) && sTargetHost != null) oS.sHost = sTargetHost;
                if (sHttpsHostname != null) oS.host = sHttpsHostname;
                if (oS.HTTPMethodIs("CONNECT"))
                {
                    Tunnel(oS, oClientPipe);
                    return;
                }
                oHeaders.RequestPath = oS.PathAndQuery;
                if (!oHeaders.Exists("Host")) oHeaders["Host"] = oS.host;
                oS.requestBodyBytes = oClientPipe.ReadBody(oHeaders, false);
                FiddlerApplication.DoBeforeRequest(oS);
                oS.Timers.FiddlerBeginRequest = DateTime.Now;
                try
                {
                    GetResponse(oS);
                }
                catch (Exception eX)
                {
                    Fail(oS, eX);
                }
                // Only the before-request and after-session-complete events are raised here.
                // FiddlerCore also raises BeforeResponse once the response has arrived, before it
                // goes back to the client.
                oClientPipe.Write(oS.oResponse.headers.ToByteArray(true, true), oS.responseBodyBytes);
                oS.Timers.ClientDoneResponse = DateTime.Now;
                oS.state = SessionStates.Done;
                FiddlerApplication.DoAfterSessionComplete(oS);
                bool bHttp10 = oHeaders.HTTPVersion == "HTTP/1.0" && !oHeaders.ExistsAndContains("Connection", "Keep-Alive");
                if (bHttp10 || oHeaders.ExistsAndContains("Connection", "close") || oS.oResponse.headers.ExistsAndContains("Connection", "close")) return;
            }
        }

        private static void Fail(Session oS, Exception eX)
        {
            oS.oResponse.headers = new HTTPResponseHeaders();
            oS.oResponse.headers.AssignFromString("HTTP/1.1 502 Bad Gateway\r\nContent-Type: text/plain; charset=utf-8\r\nConnection: close");
            oS.responseBodyBytes = CONFIG.oHeaderEncoding.GetBytes("The proxy could not reach " + oS.host + ": " + eX.Message);
            oS.oResponse.headers["Content-Length"] = oS.responseBodyBytes.Length.ToString();
            oS.BitFlags |= SessionFlags.ResponseGeneratedByFiddler;
        }

        /// <summary>Sends the session's request to its host (or the gateway) and reads the response into it.</summary>
        private void GetResponse(Session oS)
        {
            bool bViaGateway = sGateway != null;
            // A new server connection is opened for every request and is never reused, so
            // bServerSocketReused stays false. FiddlerCore pools and reuses server connections.
            using (TcpClient oServer = new TcpClient())
            {
                Pipe oServerPipe = Connect(oServer, oS, bViaGateway && !oS.isHTTPS);
                oServerPipe.Write(oS.oRequest.headers.ToByteArray(true, true, bViaGateway && !oS.isHTTPS), oS.requestBodyBytes);
                oServerPipe.oReads = oS.Timers.ServerReads;
                HTTPResponseHeaders oHeaders = new HTTPResponseHeaders();
                do
                {
                    byte[] arrHeaders = oServerPipe.ReadHeaders();
                    if (arrHeaders == null) throw new IOException("The server closed the connection without a response.");
                    if (oS.Timers.ServerBeginResponse.Ticks == 0) oS.Timers.ServerBeginResponse = oServerPipe.dtFirstByte;
                    if (!oHeaders.AssignFromString(CONFIG.oHeaderEncoding.GetString(arrHeaders))) throw new IOException("The server sent no valid status line.");
                }
                while (oHeaders.HTTPResponseCode >= 100 && oHeaders.HTTPResponseCode < 200);
                oS.Timers.FiddlerGotResponseHeaders = DateTime.Now;
                oS.oResponse.headers = oHeaders;
                bool bNoBody = oS.HTTPMethodIs("HEAD") || oHeaders.HTTPResponseCode == 204 || oHeaders.HTTPResponseCode == 304;
                // The whole response body is read before anything reaches the client, and
                // ResponseStreamed is never set. FiddlerCore streams responses to the client as
                // they arrive unless the session is set to buffer them.
                oS.responseBodyBytes = bNoBody ? new byte[0] : oServerPipe.ReadBody(oHeaders, true);
                oS.Timers.ServerDoneResponse = DateTime.Now;
            }
        }

        /// <summary>Connects to the host or the gateway (CONNECT unless bGatewayDirect); TLS for HTTPS, unchecked.</summary>
        private Pipe Connect(TcpClient oServer, Session oS, bool bGatewayDirect)
        {
            string sTarget = oS.hostname + ":" + oS.port;
            string sConnectTo = sGateway ?? sTarget;
            int iColon = sConnectTo.LastIndexOf(':');
            oServer.Connect(sConnectTo.Substring(0, iColon), int.Parse(sConnectTo.Substring(iColon + 1)));
            oS["x-EgressPort"] = ((IPEndPoint)oServer.Client.LocalEndPoint).Port.ToString();
            Pipe oPipe = new Pipe(oServer.GetStream());
            if (sGateway != null && !bGatewayDirect)
            {
                oPipe.Write(CONFIG.oHeaderEncoding.GetBytes("CONNECT " + sTarget + " HTTP/1.1\r\nHost: " + sTarget + "\r\n\r\n"), null);
                if (!CONFIG.oHeaderEncoding.GetString(oPipe.ReadHeaders() ?? new byte[0]).Contains(" 200 ")) throw new IOException("The gateway refused " + sTarget + ".");
            }
            if (!oS.isHTTPS || oS.isTunnel) return oPipe;
            SslStream oSsl = new SslStream(oPipe.oStream, false, (oSender, oCert, oChain, oErrors) => true);
            oSsl.AuthenticateAsClient(oS.hostname);
            return new Pipe(oSsl);
        }

        /// <summary>Answers a CONNECT: decrypts the tunnel when asked and a certificate can be had, else relays it blind.</summary>
        private void Tunnel(Session oS, Pipe oClientPipe)
        {
            oS.isTunnel = true;
            FiddlerApplication.DoBeforeRequest(oS);
            oS.Timers.FiddlerBeginRequest = DateTime.Now;
            oS.oResponse.headers = new HTTPResponseHeaders();
            oS.oResponse.headers.AssignFromString("HTTP/1.1 200 Connection Established");
            if (bDecrypt && CertMaker.FindCert(oS.hostname) != null)
            {
                oClientPipe.Write(oS.oResponse.headers.ToByteArray(true, true), null);
                oS.state = SessionStates.Done;
                FiddlerApplication.DoAfterSessionComplete(oS);
                Stream oSsl = SecureAsServer(oClientPipe.oStream, oS.hostname);
                ServeRequests(new Pipe(oSsl), oS.oRequest.pipeClient, oS.host, true);
                return;
            }
            using (TcpClient oServer = new TcpClient())
            {
                Pipe oServerPipe;
                try
                {
                    oServerPipe = Connect(oServer, oS, false);
                }
                catch (Exception eX)
                {
                    Fail(oS, eX);
                    oServerPipe = null;
                }
                oClientPipe.Write(oS.oResponse.headers.ToByteArray(true, true), oS.responseBodyBytes);
                if (oServerPipe != null)
                {
                    oServerPipe.oReads = oS.Timers.ServerReads;
                    Thread oUp = new Thread(() => Relay(oClientPipe, oServerPipe.oStream, oServer)) { IsBackground = true };
                    oUp.Start();
                    Relay(oServerPipe, oClientPipe.oStream, oServer);
                    oUp.Join();
                }
            }
            oS.state = SessionStates.Done;
            FiddlerApplication.DoAfterSessionComplete(oS);
        }

        /// <summary>Copies from one side to the other until either closes, then closes the server side.</summary>
        private static void Relay(Pipe oFrom, Stream oTo, TcpClient oServer)
        {
            byte[] arrBuffer = new byte[16384];
            try
            {
                int iRead;
                while ((iRead = oFrom.Read(arrBuffer, 0, arrBuffer.Length)) > 0)
                {
                    oTo.Write(arrBuffer, 0, iRead);
                }
            }
            catch (Exception)
            {
            }
            oServer.Close();
        }

        /// <summary>Index just past the empty line that ends the headers in the first iLength bytes, or -1.</summary>
        internal static int IndexOfHeaderEnd(byte[] arrData, int iLength)
        {
            for (int i = 0; i < iLength - 1; i++)
            {
                if (arrData[i] != '\n') continue;
                if (arrData[i + 1] == '\n') return i + 2;
                if (i + 2 < iLength && arrData[i + 1] == '\r' && arrData[i + 2] == '\n') return i + 3;
            }
            return -1;
        }

        /// <summary>A connection with a read buffer; every read from the network can be recorded.</summary>
        private class Pipe
        {
            internal readonly Stream oStream;
            internal SessionTimers.NetTimestamps oReads;
            internal DateTime dtFirstByte;
            private readonly byte[] arrBuffer = new byte[16384];
            private int iPos, iLen;

            internal Pipe(Stream oStream)
            {
                this.oStream = oStream;
            }

            private bool Fill()
            {
                if (iPos < iLen) return true;
                iPos = 0;
                iLen = oStream.Read(arrBuffer, 0, arrBuffer.Length);
                if (iLen > 0 && oReads != null) oReads.AddRead(iLen);
                return iLen > 0;
            }

            internal int Read(byte[] arrTo, int iOffset, int iCount)
            {
                if (!Fill()) return 0;
                int iCopy = Math.Min(iCount, iLen - iPos);
                Array.Copy(arrBuffer, iPos, arrTo, iOffset, iCopy);
                iPos += iCopy;
                return iCopy;
            }

            /// <summary>Reads through the empty line after the headers; null when the connection closes first.</summary>
            internal byte[] ReadHeaders()
            {
                MemoryStream oData = new MemoryStream();
                while (true)
                {
                    if (!Fill()) return null;
                    if (oData.Length == 0) dtFirstByte = DateTime.Now;
                    byte b = arrBuffer[iPos++];
                    if (oData.Length == 0 && (b == '\r' || b == '\n')) continue;
                    oData.WriteByte(b);
                    if (b == '\n' && IndexOfHeaderEnd(oData.GetBuffer(), (int)oData.Length) > 0) return oData.ToArray();
                }
            }

            private string ReadLine()
            {
                MemoryStream oData = new MemoryStream();
                while (true)
                {
                    if (!Fill()) throw new IOException("The connection closed inside a chunked body.");
                    byte b = arrBuffer[iPos++];
                    if (b == '\n') return CONFIG.oHeaderEncoding.GetString(oData.ToArray()).Trim();
                    oData.WriteByte(b);
                }
            }

            private void Copy(MemoryStream oTo, long iCount)
            {
                while (iCount > 0)
                {
                    if (!Fill()) throw new IOException("The connection closed inside a body.");
                    int iCopy = (int)Math.Min(iCount, iLen - iPos);
                    oTo.Write(arrBuffer, iPos, iCopy);
                    iPos += iCopy;
                    iCount -= iCopy;
                }
            }

            /// <summary>Reads a body by Content-Length, chunks or (bToClose) to the end; sets Content-Length.</summary>
            internal byte[] ReadBody(HTTPHeaders oHeaders, bool bToClose)
            {
                MemoryStream oBody = new MemoryStream();
                if (oHeaders.ExistsAndContains("Transfer-Encoding", "chunked"))
                {
                    int iSize;
                    while ((iSize = Convert.ToInt32(ReadLine().Split(';')[0].Trim(), 16)) > 0)
                    {
                        Copy(oBody, iSize);
                        ReadLine();
                    }
                    while (ReadLine().Length > 0) { }
                    // The body is stored de-chunked, and the header Content-Length is then set to
                    // its length. FiddlerCore keeps a chunked body encoded, along with its
                    // Transfer-Encoding header, until the session is decoded.
                    oHeaders.Remove("Transfer-Encoding");
                }
                else if (oHeaders.Exists("Content-Length"))
                {
                    Copy(oBody, long.Parse(oHeaders["Content-Length"].Trim()));
                    return oBody.ToArray();
                }
                else if (bToClose)
                {
                    while (Fill())
                    {
                        oBody.Write(arrBuffer, iPos, iLen - iPos);
                        iPos = iLen;
                    }
                }
                else
                {
                    return new byte[0];
                }
                oHeaders["Content-Length"] = oBody.Length.ToString();
                return oBody.ToArray();
            }

            internal void Write(byte[] arrHead, byte[] arrBody)
            {
                oStream.Write(arrHead, 0, arrHead.Length);
                if (arrBody != null && arrBody.Length > 0) oStream.Write(arrBody, 0, arrBody.Length);
                oStream.Flush();
            }
        }
    }
}
