/*
 * Runs the console web application in memory through WebApplicationFactory and posts the same form
 * fields its pages render, then searches the returned HTML for status lines. The proxy, reverse
 * proxy, certificate and controller-connection pages are driven this way. Certificate tests create
 * or upload a root first because the HTTPS reverse proxy needs one. The upload test opens a real
 * TLS connection to check which root signed the served certificate. Ports come from
 * ServicesTests.FreePort and controllers from ServicesTests.StartController, so the two test
 * classes share those helpers.
 */
namespace FiddlerOrchestra.Client.NetCore.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;
    using Connection;
    using Connection.Encryption;
    using Microsoft.AspNetCore;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Mvc.Testing;
    using Xunit;

    /// <summary>
    /// Drives the console's pages in-process through the real Startup; the form posts are the ones the
    /// views render. One class, so the engine's global state is never shared by tests running at once.
    /// </summary>
    public class PagesTests : IClassFixture<PagesTests.Console>
    {
        /// <summary>
        /// xUnit creates one Console for this class through IClassFixture and passes it to every
        /// test's constructor, so all tests here talk to the same in-memory server.
        /// </summary>
        public class Console : WebApplicationFactory<Startup>
        {
            // Program builds its host with the old WebHost builder, which the factory cannot find by itself.
            protected override IWebHostBuilder CreateWebHostBuilder() => WebHost.CreateDefaultBuilder().UseStartup<Startup>();
        }

        private readonly HttpClient client;

        public PagesTests(Console console)
        {
            // This client sends to the in-memory server, not to a socket. The proxies that the
            // pages start listen on real loopback ports, which is why the probes use TcpClient.
            client = console.CreateClient();
        }

        /// <summary>
        /// The fields become a form-urlencoded body, and the whole response is returned so Download
        /// can check its content type.
        /// </summary>
        private Task<HttpResponseMessage> Send(string path, params (string Key, string Value)[] fields)
        {
            return client.PostAsync(path, new FormUrlEncodedContent(fields.Select(field => new KeyValuePair<string, string>(field.Key, field.Value))));
        }

        private async Task<string> Post(string path, params (string, string)[] fields)
        {
            // The first await gets the response and the second its body text.
            return await (await Send(path, fields)).Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task ProxyStartsAndStopsThroughTheSessionRequest()
        {
            ushort port = ServicesTests.FreePort();
            string page = await Post("/Proxy/Start", ("ListenPort", port.ToString()), ("AllowRemoteClients", "false"));
            Assert.Contains($"Proxy: listening on port {port};", page);
            // A successful connect proves that the port really accepts connections, not just that
            // the page says so.
            using (var probe = new TcpClient())
            {
                await probe.ConnectAsync(IPAddress.Loopback, port);
            }

            page = await Post("/Proxy/Stop");
            Assert.Contains("The proxy has stopped.", page);
            Assert.Contains("Proxy: not listening;", page);

            page = await client.GetStringAsync("/Proxy");
            Assert.Contains("Proxy: not listening;", page);
            // After Stop nothing listens on the port, so the connect fails with SocketException.
            await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
        }

        [Fact]
        public async Task HttpReverseProxyStartsAndStops()
        {
            ushort port = ServicesTests.FreePort();
            // The test never sends traffic through this proxy, so the value 8080 only has to
            // appear in the status line.
            string page = await Post("/HttpReverseProxy/Start", ("ListenPort", port.ToString()), ("HostPort", "8080"));
            Assert.Contains($"HTTP reverse proxy: listening on port {port} as reverse proxy for port 8080;", page);

            page = await Post("/HttpReverseProxy/Stop");
            Assert.Contains("HTTP reverse proxy: not listening;", page);
        }

        [Fact]
        public async Task HttpsReverseProxyStartsWithARootCertificateAndStops()
        {
            // The HTTPS reverse proxy refuses to start without a root certificate, so one is
            // created first.
            await Post("/HttpsCertificate/Create");
            ushort port = ServicesTests.FreePort();
            string page = await Post("/HttpsReverseProxy/Start", ("ListenPort", port.ToString()), ("HostName", "localhost"), ("HostPort", "8443"));
            Assert.Contains($"HTTPS reverse proxy: listening on port {port} as localhost:8443;", page);

            page = await Post("/HttpsReverseProxy/Stop");
            Assert.Contains("HTTPS reverse proxy: not listening;", page);
        }

        [Fact]
        public async Task CreateGivesARootCertificate()
        {
            string page = await Post("/HttpsCertificate/Create");
            Assert.Contains("Success: The HTTPS root certificate has been created.", page);
            Assert.Contains("HTTPS root certificate: exists;", page);
        }

        [Fact]
        public async Task DownloadGivesAPkcs12ThatOpensWithItsPassword()
        {
            await Post("/HttpsCertificate/Create");
            // The same password is used to export and to open the file, and the private key must
            // come along.
            X509Certificate2 root = X509CertificateLoader.LoadPkcs12(await Download("secret"), "secret");
            Assert.True(root.HasPrivateKey);
        }

        /// <summary>
        /// Uploads a root made just now, so its start is later than a day ago, and checks that the
        /// HTTPS reverse proxy then serves a certificate that this root signed.
        /// </summary>
        [Fact]
        public async Task UploadLoadsAPkcs12FileFromThisMachine_AndItsRootSignsHostCertificates()
        {
            using RSA key = RSA.Create(2048);
            // The request describes a CA root: basic constraints mark it as a certificate
            // authority, and a subject key identifier is added, so it can sign host certificates.
            var request = new CertificateRequest("CN=Uploaded Test Root", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using X509Certificate2 root = request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30));
            string path = Path.GetTempFileName();
            // The root is exported to a temporary file because the upload form takes a path on
            // this machine, not file content.
            File.WriteAllBytes(path, root.Export(X509ContentType.Pkcs12, "secret"));

            // The field names carry the model prefix so that model binding fills the nested upload
            // model, and the empty alias is posted as it is.
            string page = await Post("/HttpsCertificate/Upload", ("Pkcs12UploadRequestModel.Filepath", path), ("Pkcs12UploadRequestModel.Password", "secret"), ("Pkcs12UploadRequestModel.Alias", ""));
            // The file can be deleted right after the post because the page has already answered,
            // and so has read it.
            File.Delete(path);
            Assert.Contains("Success: The HTTPS root certificate has been loaded.", page);

            ushort port = ServicesTests.FreePort();
            await Post("/HttpsReverseProxy/Start", ("ListenPort", port.ToString()), ("HostName", "localhost"), ("HostPort", "8443"));
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(IPAddress.Loopback, port);
                X509Certificate served = null;
                // The callback records the served certificate and accepts it whatever chain errors
                // are reported, so the handshake completes with the test root.
                using var tls = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) => (served = certificate) != null);
                await tls.AuthenticateAsClientAsync("localhost");
                // The issuer equals the uploaded root's subject when that root signed the host
                // certificate.
                Assert.Equal(root.Subject, served.Issuer);
            }
            finally
            {
                // The proxy is stopped even when an assert fails, so its port and the engine's
                // proxy do not carry into later tests.
                await Post("/HttpsReverseProxy/Stop");
            }
        }

        private async Task<byte[]> Download(string password)
        {
            // The password and alias "root" fill the download form, and the response body is the
            // PKCS#12 bytes.
            HttpResponseMessage response = await Send("/HttpsCertificate/Download", ("Pkcs12DownloadRequestModel.Password", password), ("Pkcs12DownloadRequestModel.Alias", "root"));
            Assert.Equal("application/x-pkcs12", response.Content.Headers.ContentType.MediaType);
            return await response.Content.ReadAsByteArrayAsync();
        }

        [Fact]
        public async Task ConnectWithAWrongKeyShowsTheError()
        {
            ushort port = ServicesTests.FreePort();
            IKeyGenerator keys = KeyGeneratorFactory.Instance.GetAesGcmKeyGenerator();
            // The controller listens with one generated key while the page connects with another,
            // so the handshake cannot agree.
            IConnectionAcceptor controller = ServicesTests.StartController(port, keys.GenerateKey());
            // The accept is left running without being awaited, so the post below can proceed
            // while the controller accepts.
            _ = controller.AcceptAsync();

            string page = await Post("/OrchestraConnection/Connect", ("Ip", "127.0.0.1"), ("Port", port.ToString()), ("PrivateKey", Convert.ToBase64String(keys.GenerateKey())));
            // The controller is stopped before the asserts, so a failing assert does not leave it
            // listening.
            await controller.TryStopAsync();
            Assert.Contains("Error: ", page);
            Assert.DoesNotContain("Orchestra: connected;", page);
        }

        [Theory]
        [InlineData("/About", "Fiddler Orchestra client for .NET Core")]
        [InlineData("/Error", "An error occurred while processing your request.")]
        public async Task CompiledPagesRenderInTheLayout(string path, string text)
        {
            string page = await client.GetStringAsync(path);
            Assert.Contains(text, page);
            // The navigation link comes from the shared layout, so its presence shows that the
            // page rendered inside it.
            Assert.Contains("<a href=\"/OrchestraConnection\">", page);
        }
    }
}
