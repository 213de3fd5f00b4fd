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
            ushort proxyPort = FreePort(), targetPort = FreePort();
            using HttpListener target = StartTarget(targetPort, "through the proxy");

            proxyService.Start(proxyPort, false, false, null);
            try
            {
                Assert.Equal("through the proxy", await CreateClient(proxyPort).GetStringAsync($"http://127.0.0.1:{targetPort}/"));
                Assert.Throws<InvalidOperationException>(() => proxyService.Start(proxyPort, false, false, null));
            }
            finally
            {
                proxyService.Stop();
            }

            Assert.False(proxyService.IsListening);
        }

        [Fact]
        public void ProxyService_DecryptWithoutRootCertificate_Throws()
        {
            var proxyService = CreateServices().GetRequiredService<IProxyService>();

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

            Assert.Throws<InvalidOperationException>(() => reverseProxy.Start(FreePort(), "localhost", 443, false));
            Assert.False(reverseProxy.IsListening);
        }

        [Fact]
        public async Task SendChain_DeliversCapturedRequestAndResponse()
        {
            byte[][] messages = await BrowseWhileConnected(async (client, consolePort, targetPort) =>
                await client.GetStringAsync($"http://127.0.0.1:{targetPort}/sent"));

            Assert.Equal(MessageType.Request, FiddlerOrchestraProtocol.Instance.GetMessageType(messages[0]));
            Assert.Contains("/sent", Encoding.ASCII.GetString(FiddlerOrchestraProtocol.Instance.UnpackRequest(messages[0]).Item2));
            Assert.Equal(MessageType.Response, FiddlerOrchestraProtocol.Instance.GetMessageType(messages[1]));
            Assert.Equal("captured", Encoding.UTF8.GetString(FiddlerOrchestraProtocol.Instance.UnpackResponse(messages[1]).Item3));
        }

        [Fact]
        public async Task TrafficFilter_DropsTheConsolesOwnAddress()
        {
            byte[][] messages = await BrowseWhileConnected(async (client, consolePort, targetPort) =>
            {
                await client.GetAsync($"http://localhost:{consolePort}/");
                await client.GetStringAsync($"http://127.0.0.1:{targetPort}/after");
            });

            string firstRequestHeaders = Encoding.ASCII.GetString(FiddlerOrchestraProtocol.Instance.UnpackRequest(messages[0]).Item2);
            Assert.Contains("/after", firstRequestHeaders);
        }

        /// <summary>
        /// Starts the console and its proxy, connected (with the traffic filter) to a loopback
        /// controller, browses through the proxy and returns the first two messages the controller
        /// receives.
        /// </summary>
        private static async Task<byte[][]> BrowseWhileConnected(Func<HttpClient, ushort, ushort, Task> browse)
        {
            ushort consolePort = FreePort(), controllerPort = FreePort(), proxyPort = FreePort(), targetPort = FreePort();
            using HttpListener target = StartTarget(targetPort, "captured");
            using IWebHost console = WebHost.CreateDefaultBuilder().UseStartup<Startup>().UseUrls($"http://localhost:{consolePort}").Build();
            console.Start();

            var deviceIdGenerator = new FixedDeviceIdGenerator();
            var encryptionEngine = EncryptionEngineFactory.Instance.CreateServerAesGcmEngine(deviceIdGenerator.GenerateId());
            encryptionEngine.KeyBytes = KeyGeneratorFactory.Instance.GetAesGcmKeyGenerator().GenerateKey();
            var handshakePerformer = HandshakePerformerBuilder.Instance
                .BuildServerHandshakePerformer(new SystemInformation(OperatingSystem.Linux, "controller"))
                .WithAesGcmEncryptionHandshake(deviceIdGenerator)
                .WithProtocolVersionHandshake()
                .Build();
            IConnectionAcceptor acceptor = ConnectionFactory.Instance.CreateAcceptor(controllerPort, encryptionEngine, handshakePerformer);
            Assert.True(acceptor.Start().IsSuccessful);
            Task<IConnection> accepted = acceptor.AcceptAsync();

            var connectionManager = console.Services.GetRequiredService<IClientConnectionManager>();
            var proxyService = console.Services.GetRequiredService<IProxyService>();
            connectionManager.Connect("127.0.0.1", controllerPort, Convert.ToBase64String(encryptionEngine.KeyBytes), true);
            IConnection controller = await accepted;
            proxyService.Start(proxyPort, false, false, null);
            try
            {
                await browse(CreateClient(proxyPort), consolePort, targetPort);
                return new[]
                {
                    await controller.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10)),
                    await controller.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10))
                };
            }
            finally
            {
                proxyService.Stop();
                connectionManager.Disconnect();
                await acceptor.TryStopAsync();
            }
        }

        private static IServiceProvider CreateServices()
        {
            var services = new ServiceCollection();
            new Startup().ConfigureServices(services);
            return services.BuildServiceProvider();
        }

        private static HttpClient CreateClient(ushort proxyPort)
        {
            return new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{proxyPort}"), UseProxy = true });
        }

        private static ushort FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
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
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    byte[] body = Encoding.UTF8.GetBytes(text);
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
            return listener;
        }

        private class FixedDeviceIdGenerator : IDeviceIdGenerator
        {
            public byte[] GenerateId() => new byte[] { 1, 2, 3, 4, 0, 0, 0, 0 };
        }
    }
}
