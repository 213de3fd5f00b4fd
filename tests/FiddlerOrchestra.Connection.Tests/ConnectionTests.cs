/*
 * Tests the encrypted connection layer and the message packers end to end over loopback TCP.
 * ConnectAsync builds an acceptor and a client with matching handshake steps. It lets each test
 * choose the keys and, through connectPort, place a relay in the path. The tests check that
 * request and response messages round-trip and that mismatched keys fail the handshake on both
 * sides. They also check that a client rejects hand-written handshake frames, that one flipped
 * byte ends the connection as DecryptionFailed, and that the unpackers throw on a corrupted
 * length.
 */
using FiddlerOrchestra.Connection;
using FiddlerOrchestra.Connection.Encryption;
using FiddlerOrchestra.Connection.Handshake;
using FiddlerOrchestra.Connection.Handshake.PerformerBuilders;
using FiddlerOrchestra.Connection.Transport;
using FiddlerOrchestra.Protocol;
using FiddlerOrchestra.Utilities;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using OS = FiddlerOrchestra.Connection.Handshake.OperatingSystem;

namespace FiddlerOrchestra.Connection.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// Each call gives a new id by writing the incremented counter into the last four bytes of
        /// an eight-byte id. On a little-endian machine, the first call gives 0,0,0,0,1,0,0,0.
        /// </summary>
        private sealed class CountingIdGenerator : IDeviceIdGenerator
        {
            private uint next;

            public byte[] GenerateId()
            {
                var id = new byte[8];
                BitConverter.GetBytes(++next).CopyTo(id, 4);
                return id;
            }
        }

        /// <summary>
        /// This is the same free-port lookup as ServicesTests.FreePort, but it returns int for the
        /// socket calls used here.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts an acceptor with serverKey the way the add-in does and connects a client with
        /// clientKey the way the console does, to connectPort (the acceptor's port if 0).
        /// </summary>
        private static async Task<(IConnectionAcceptor, IConnection server, IConnection client)> ConnectAsync(byte[] serverKey, byte[] clientKey, int port, int connectPort = 0)
        {
            // The generator's first id goes to the server engine, and the same generator is then
            // handed to the server handshake.
            var generator = new CountingIdGenerator();
            var serverEngine = EncryptionEngineFactory.Instance.CreateServerAesGcmEngine(generator.GenerateId());
            serverEngine.KeyBytes = serverKey;
            var serverPerformer = HandshakePerformerBuilder.Instance.BuildServerHandshakePerformer(new SystemInformation(OS.Windows, "controller"))
                .WithAesGcmEncryptionHandshake(generator).WithProtocolVersionHandshake().Build();
            // The acceptor listens on port, while connectPort lets a test connect somewhere else,
            // such as a relay that forwards to port.
            var acceptor = ConnectionFactory.Instance.CreateAcceptor(port, serverEngine, serverPerformer);
            Assert.True(acceptor.Start().IsSuccessful);

            var clientEngine = EncryptionEngineFactory.Instance.CreateClientAesGcmEngine(clientKey);
            var clientPerformer = HandshakePerformerBuilder.Instance.BuildClientHandshakePerformer(new SystemInformation(OS.Linux, "console"))
                .WithAesGcmEncryptionHandshake(clientEngine).WithProtocolVersionHandshake().Build();
            // The client's connect is awaited before the server side is accepted. With mismatched
            // keys, both connections are still returned, each with a failed status.
            var client = await ConnectionFactory.Instance.ConnectAsync("127.0.0.1", connectPort == 0 ? port : connectPort, clientEngine, clientPerformer);
            var server = await acceptor.AcceptAsync();
            return (acceptor, server, client);
        }

        [Fact]
        public async Task SameKeyExchangesRequestAndResponseBothWays()
        {
            // The key is freshly random, and the assert below expects it to be 32 bytes long.
            var key = KeyGeneratorFactory.Instance.GetAesGcmKeyGenerator().GenerateKey();
            var (acceptor, server, client) = await ConnectAsync(key, key, FreePort());

            Assert.Equal(32, key.Length);
            Assert.Equal(ConnectionStatus.Connected, server.Status);
            Assert.Equal(ConnectionStatus.Connected, client.Status);
            // Each side sees the other's system information: the server gets the client's device
            // name and the client gets the server's operating system.
            Assert.Equal("console", server.RemoteSystemInformation.DeviceName);
            Assert.Equal(OS.Windows, client.RemoteSystemInformation.OperatingSystem);

            var protocol = FiddlerOrchestraProtocol.Instance;
            // This sends request id 7 with header bytes and a one-byte body, and SendAsync must
            // report success.
            Assert.True(await client.SendAsync(protocol.PackRequest(7, Encoding.ASCII.GetBytes("GET / HTTP/1.1"), new byte[] { 1 })));
            var request = protocol.UnpackRequest(await server.ReceiveAsync());
            Assert.Equal(7, request.Item1);
            Assert.Equal("GET / HTTP/1.1", Encoding.ASCII.GetString(request.Item2));

            // The response reuses id 7, and its body, the third item, must arrive unchanged.
            Assert.True(await server.SendAsync(protocol.PackResponse(7, Encoding.ASCII.GetBytes("HTTP/1.1 200 OK"), new byte[] { 2, 3 })));
            var response = protocol.UnpackResponse(await client.ReceiveAsync());
            Assert.Equal(new byte[] { 2, 3 }, response.Item3);

            await client.CloseAsync();
            // Once the client closes, the server's receive yields null and its status becomes
            // Closed.
            Assert.Null(await server.ReceiveAsync());
            Assert.Equal(ConnectionStatus.Closed, server.Status);
            Assert.True(await acceptor.TryStopAsync());
            // A stopped acceptor hands out null instead of a connection.
            Assert.Null(await acceptor.AcceptAsync());
        }

        [Fact]
        public async Task WrongKeyFailsTheHandshakeOnBothSides()
        {
            var keyGenerator = KeyGeneratorFactory.Instance.GetAesGcmKeyGenerator();
            // Two independent random keys are used, so neither side can decrypt the other.
            var (acceptor, server, client) = await ConnectAsync(keyGenerator.GenerateKey(), keyGenerator.GenerateKey(), FreePort());

            Assert.Equal(ConnectionStatus.HandshakeFailed, server.Status);
            Assert.Equal(ConnectionStatus.HandshakeFailed, client.Status);
            // A connection whose handshake failed returns false from SendAsync and null from
            // ReceiveAsync.
            Assert.False(await client.SendAsync(new byte[] { 1 }));
            Assert.Null(await server.ReceiveAsync());
            await acceptor.TryStopAsync();
        }

        [Fact]
        public async Task ClientRefusesADeviceIdOfferWithoutItsOwnChallenge()
        {
            // Server frames replayed from another connection decrypt under the key, but the device
            // id they offer is already in use.
            var key = KeyGeneratorFactory.Instance.GetAesGcmKeyGenerator().GenerateKey();
            // This engine takes the server role under the correct key but is used directly, with
            // no acceptor or handshake performer.
            var replayer = EncryptionEngineFactory.Instance.CreateServerAesGcmEngine(new byte[8]);
            replayer.KeyBytes = key;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The raw listener starts accepting before the client connects, so the test can write
            // to the accepted socket by hand.
            var accepting = listener.AcceptTcpClientAsync();
            var clientEngine = EncryptionEngineFactory.Instance.CreateClientAesGcmEngine(key);
            var connecting = ConnectionFactory.Instance.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, clientEngine,
                HandshakePerformerBuilder.Instance.BuildClientHandshakePerformer(null).WithAesGcmEncryptionHandshake(clientEngine).WithProtocolVersionHandshake().Build());
            using (var socket = await accepting)
            {
                // Three length-prefixed frames are written straight to the socket in place of the
                // server's handshake: an empty one, then two encrypted under the shared key.
                var frames = new byte[0].PrependWithArrayLength().Concat(replayer.Encrypt(new byte[8 + 32]).PrependWithArrayLength())
                    .Concat(replayer.Encrypt(ArrayUtilities.GetBytes(1)).PrependWithArrayLength()).ToArray();
                await socket.GetStream().WriteAsync(frames, 0, frames.Length);
                // The frames decrypt under the key, yet the client still ends in HandshakeFailed.
                Assert.Equal(ConnectionStatus.HandshakeFailed, (await connecting).Status);
            }

            listener.Stop();
        }

        [Fact]
        public async Task TamperedFrameEndsTheConnectionAsDecryptionFailed()
        {
            // A relay between client and acceptor flips the last byte of the first chunk the
            // client sends once tampering is on.
            var key = KeyGeneratorFactory.Instance.GetAesGcmKeyGenerator().GenerateKey();
            var relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            // The flag is set only after the handshake, so handshake traffic passes untouched and
            // the first altered chunk carries the request.
            var tamper = false;
            var serverPort = FreePort();
            var relayTask = Task.Run(async () =>
            {
                using (var fromClient = await relay.AcceptTcpClientAsync())
                using (var toServer = new TcpClient())
                {
                    await toServer.ConnectAsync(IPAddress.Loopback, serverPort);
                    // Server-to-client traffic is copied unchanged in the background, so only the
                    // client-to-server direction can be altered.
                    var back = toServer.GetStream().CopyToAsync(fromClient.GetStream());
                    var buffer = new byte[65536];
                    int read;
                    while ((read = await fromClient.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        // A read of four bytes or fewer is never altered. The flag is cleared
                        // after one flip, so a single chunk changes.
                        if (tamper && read > 4)
                        {
                            // Flipping the low bit of the chunk's last byte must make AES-GCM
                            // authentication of that frame fail on the server.
                            buffer[read - 1] ^= 1;
                            tamper = false;
                        }

                        await toServer.GetStream().WriteAsync(buffer, 0, read);
                    }
                }
            });

            // The acceptor listens on serverPort while the client connects to the relay's port.
            var (acceptor, server, client) = await ConnectAsync(key, key, serverPort, ((IPEndPoint)relay.LocalEndpoint).Port);
            Assert.Equal(ConnectionStatus.Connected, client.Status);
            tamper = true;
            // The send still succeeds on the client side, and the damage shows when the server
            // decrypts.
            Assert.True(await client.SendAsync(FiddlerOrchestraProtocol.Instance.PackRequest(1, new byte[] { 65 }, new byte[0])));

            Assert.Null(await server.ReceiveAsync());
            // A frame that fails decryption ends the server side with DecryptionFailed, and its
            // receive yields null.
            Assert.Equal(ConnectionStatus.DecryptionFailed, server.Status);
            await acceptor.TryStopAsync();
            relay.Stop();
        }

        [Fact]
        public void UnpackersRejectABadLength()
        {
            var protocol = FiddlerOrchestraProtocol.Instance;
            var request = protocol.PackRequest(1, new byte[] { 1, 2 }, new byte[0]);
            // Overwriting byte 8 of a valid packed request must make UnpackRequest throw
            // ArgumentException.
            request[8] = 3;
            Assert.Throws<ArgumentException>(() => protocol.UnpackRequest(request));

            var session = protocol.PackSession(new byte[] { 1 }, new byte[0]);
            // In the same way, overwriting byte 4 of a packed session must make UnpackSession
            // throw.
            session[4] = 2;
            Assert.Throws<ArgumentException>(() => protocol.UnpackSession(session));
        }
    }
}
