// The engine's state (global proxy, CONFIG, events) is static, so tests that start proxies run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FiddlerOrchestra.Client.NetCore.Tests
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;
    using Connection;
    using Connection.Encryption;
    using Connection.Handshake;
    using Connection.Handshake.PerformerBuilders;
    using Connection.Transport;
    using Microsoft.AspNetCore;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.Extensions.DependencyInjection;
    using Protocol;
    using Services.ConnectionManagers;
    using Services.ProxyServices.Interfaces;
    using Xunit;
    using OperatingSystem = Connection.Handshake.OperatingSystem;

    public class ServicesTests
    {
        [Fact]
        public async Task ProxyService_PassesTrafficUntilStopped_AndRefusesASecondStart()
        {
            var proxyService = CreateServices().GetRequiredService<IProxyService>();
            // Two free loopback ports are taken, one for the proxy and one for the target it
            // forwards to.
            ushort proxyPort = FreePort(), targetPort = FreePort();
            using HttpListener target = StartTarget(targetPort, "through the proxy");

            // Both flags are false here. The next test shows that setting the first flag without a
            // root certificate makes Start throw ArgumentException.
            proxyService.Start(proxyPort, false, false, null);
            try
            {
                // The client is configured with the proxy at proxyPort, and the target's text must
                // come back through it.
                Assert.Equal("through the proxy", await CreateClient(proxyPort).GetStringAsync($"http://127.0.0.1:{targetPort}/"));
                // A second Start while the proxy is listening throws InvalidOperationException
                // instead of replacing the running proxy.
                Assert.Throws<InvalidOperationException>(() => proxyService.Start(proxyPort, false, false, null));
            }
            finally
            {
                proxyService.Stop();
            }

            // This is checked after the finally block, so it reflects the effect of Stop.
            Assert.False(proxyService.IsListening);
        }

        [Fact]
        public void ProxyService_DecryptWithoutRootCertificate_Throws()
        {
            var proxyService = CreateServices().GetRequiredService<IProxyService>();

            // With decryption requested and no root certificate, Start throws ArgumentException
            // and nothing is left listening.
            Assert.Throws<ArgumentException>(() => proxyService.Start(FreePort(), true, false, null));
            Assert.False(proxyService.IsListening);
        }

        [Fact]
        public async Task HttpReverseProxy_ForwardsToHostPort()
        {
            var reverseProxy = CreateServices().GetRequiredService<IHttpReverseProxyService>();
            ushort listenPort = FreePort(), hostPort = FreePort();
            using HttpListener host = StartTarget(hostPort, "from the host port");

            reverseProxy.Start(listenPort, hostPort, false);
            try
            {
                // No proxy is set on this client, so the request goes straight to listenPort and
                // is forwarded to hostPort.
                Assert.Equal("from the host port", await new HttpClient().GetStringAsync($"http://127.0.0.1:{listenPort}/"));

                // The endpoint, the only one running and so the engine's global proxy, stops
                // without Stop; a new start opens on the port it is given.
                Fiddler.FiddlerApplication.Shutdown();
                listenPort = FreePort();
                reverseProxy.Start(listenPort, hostPort, false);
                // ListenPort reports the new port, which shows that Start took the port it was
                // given after the shutdown.
                Assert.Equal(listenPort, reverseProxy.ListenPort);
                Assert.Equal("from the host port", await new HttpClient().GetStringAsync($"http://127.0.0.1:{listenPort}/"));
            }
            finally
            {
                reverseProxy.Stop();
            }
        }

        [Fact]
        public void HttpsReverseProxy_WithoutRootCertificate_RefusesToStart()
        {
            var reverseProxy = CreateServices().GetRequiredService<IHttpsReverseProxyService>();

            // Without a root certificate, Start throws InvalidOperationException and IsListening
            // stays false.
            Assert.Throws<InvalidOperationException>(() => reverseProxy.Start(FreePort(), "localhost", 443, false));
            Assert.False(reverseProxy.IsListening);
        }

        /// <summary>
        /// Connected with the traffic filter to a loopback controller, browses the console's own
        /// page and then a target through the proxy: the first two messages the controller
        /// receives are the target session's request and response.
        /// </summary>
        [Fact]
        public async Task SendChain_SkipsTheConsolesOwnAddress_AndDeliversRequestAndResponse()
        {
            // Four ports are taken: one for the console's web host, one for the loopback
            // controller, one for the proxy and one for the target.
            ushort consolePort = FreePort(), controllerPort = FreePort(), proxyPort = FreePort(), targetPort = FreePort();
            using HttpListener target = StartTarget(targetPort, "captured");
            using IWebHost console = WebHost.CreateDefaultBuilder().UseStartup<Startup>().UseUrls($"http://localhost:{consolePort}").Build();
            // The console runs on a real port so that its own address can be browsed through the
            // proxy.
            console.Start();

            byte[] key = KeyGeneratorFactory.Instance.GetAesGcmKeyGenerator().GenerateKey();
            IConnectionAcceptor acceptor = StartController(controllerPort, key);
            // The accept starts before Connect, so the controller is already waiting when the
            // console connects.
            Task<IConnection> accepted = acceptor.AcceptAsync();

            var connectionManager = console.Services.GetRequiredService<IClientConnectionManager>();
            var proxyService = console.Services.GetRequiredService<IProxyService>();
            // The key is passed as base64, and the last argument true turns on the traffic filter
            // that the summary describes.
            connectionManager.Connect("127.0.0.1", controllerPort, Convert.ToBase64String(key), true);
            // Awaiting the accept makes sure the connection is up before the proxy starts
            // capturing.
            IConnection controller = await accepted;
            proxyService.Start(proxyPort, false, false, null);
            byte[] request, response;
            try
            {
                HttpClient client = CreateClient(proxyPort);
                // The console's own address is browsed first. If that session reached the
                // controller, it would be the first message received and the asserts would fail.
                await client.GetAsync($"http://localhost:{consolePort}/");
                await client.GetStringAsync($"http://127.0.0.1:{targetPort}/after");
                // WaitAsync limits each receive to ten seconds, so a missing message fails the
                // test instead of hanging it.
                request = await controller.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
                response = await controller.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
            }
            finally
            {
                // Cleanup runs before the asserts, in reverse order of startup, so a failed check
                // does not leave the proxy, the connection or the controller running.
                proxyService.Stop();
                connectionManager.Disconnect();
                await acceptor.TryStopAsync();
            }

            Assert.Equal(MessageType.Request, FiddlerOrchestraProtocol.Instance.GetMessageType(request));
            // The request's second item, read as ASCII, must contain "/after", which tells the
            // target's session apart from the console's.
            Assert.Contains("/after", Encoding.ASCII.GetString(FiddlerOrchestraProtocol.Instance.UnpackRequest(request).Item2));
            Assert.Equal(MessageType.Response, FiddlerOrchestraProtocol.Instance.GetMessageType(response));
            // The response's third item holds the body that the target wrote.
            Assert.Equal("captured", Encoding.UTF8.GetString(FiddlerOrchestraProtocol.Instance.UnpackResponse(response).Item3));
        }

        /// <summary>
        /// A loopback controller (the server side of the connection) listening with the given key.
        /// </summary>
        internal static IConnectionAcceptor StartController(ushort port, byte[] key)
        {
            var deviceIdGenerator = new FixedDeviceIdGenerator();
            // The server engine is created from the generator's device id and then given the
            // shared key.
            var encryptionEngine = EncryptionEngineFactory.Instance.CreateServerAesGcmEngine(deviceIdGenerator.GenerateId());
            encryptionEngine.KeyBytes = key;
            // The server handshake adds the AES-GCM encryption step and then the protocol version
            // step, in the same order as the client builder in ConnectionTests.
            var handshakePerformer = HandshakePerformerBuilder.Instance
                .BuildServerHandshakePerformer(new SystemInformation(OperatingSystem.Linux, "controller"))
                .WithAesGcmEncryptionHandshake(deviceIdGenerator)
                .WithProtocolVersionHandshake()
                .Build();
            IConnectionAcceptor acceptor = ConnectionFactory.Instance.CreateAcceptor(port, encryptionEngine, handshakePerformer);
            // A failed start fails the calling test at this point rather than at the first accept.
            Assert.True(acceptor.Start().IsSuccessful);
            return acceptor;
        }

        private static IServiceProvider CreateServices()
        {
            var services = new ServiceCollection();
            // Only the service registrations are used and no host is built, so nothing listens
            // until a service is started.
            new Startup().ConfigureServices(services);
            return services.BuildServiceProvider();
        }

        private static HttpClient CreateClient(ushort proxyPort)
        {
            return new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{proxyPort}"), UseProxy = true });
        }

        internal static ushort FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding to port 0 lets the system choose a free port, which is read back and
            // released for the caller to bind.
            var port = (ushort) ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Answers every request on a loopback port with the given text.
        /// </summary>
        private static HttpListener StartTarget(ushort port, string text)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The answering loop runs in the background. Disposing the returned listener, as the
            // callers do with using, ends it.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    // Every request gets the same UTF-8 text whatever its path, and Close ends the
                    // response.
                    byte[] body = Encoding.UTF8.GetBytes(text);
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
            return listener;
        }

        private class FixedDeviceIdGenerator : IDeviceIdGenerator
        {
            /// <summary>
            /// A constant id gives the controller the same device id on every run.
            /// </summary>
            public byte[] GenerateId() => new byte[] { 1, 2, 3, 4, 0, 0, 0, 0 };
        }
    }
}
