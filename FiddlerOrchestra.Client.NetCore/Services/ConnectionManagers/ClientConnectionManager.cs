/*
 * Owns the one connection from this client to an Orchestra controller. Connect builds an AES-GCM
 * engine from a Base64 key, performs the handshakes, stores the address and filter flag, and
 * starts a background reader. Status is read from the live connection. SessionSender is exposed
 * only while connected, so the session event handlers send nothing at other times.
 */
namespace FiddlerOrchestra.Client.NetCore.Services.ConnectionManagers
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using Connection;
    using Connection.Encryption;
    using Connection.Handshake;
    using Connection.Handshake.PerformerBuilders;
    using Connection.Transport;
    using Extensions;
    using Protocol;
    using OperatingSystem = Connection.Handshake.OperatingSystem;

    internal class ClientConnectionManager : IClientConnectionManager
    {
        /// <summary>
        /// Kept after a failure, a drop or a close, so ConnectionStatus can report why it is not
        /// connected.
        /// </summary>
        private IConnection connection;
        private SessionSender sessionSender;

        public ConnectionStatus ConnectionStatus => connection?.Status ?? ConnectionStatus.Closed;

        public string ConnectionIp { get; private set; }

        public ushort ConnectionPort { get; private set; }

        public bool FilterOrchestraTraffic { get; private set; }

        /// <summary>
        /// Returning null when not connected lets callers skip sending with ?. instead of checking
        /// status.
        /// </summary>
        public SessionSender SessionSender => ConnectionStatus == ConnectionStatus.Connected ? sessionSender : null;

        public void Connect(string ip, ushort port, string privateKey, bool filterOrchestraTraffic)
        {
            if (ConnectionStatus == ConnectionStatus.Connected)
            {
                // Only a live connection blocks Connect. After a drop or a failed handshake a new
                // attempt replaces the old connection.
                throw new InvalidOperationException("Calling Connect twice without calling Disconnect is not permitted.");
            }

            // Invalid Base64 throws here, before any network activity and before the stored
            // address changes.
            var encryptionEngine = EncryptionEngineFactory.Instance.CreateClientAesGcmEngine(Convert.FromBase64String(privateKey));
            var systemInformation = new SystemInformation(GetOperatingSystem(), Environment.MachineName);
            // The handshakes are chained encryption first, then protocol version.
            var handshakePerformer = HandshakePerformerBuilder.Instance.BuildClientHandshakePerformer(systemInformation)
                .WithAesGcmEncryptionHandshake(encryptionEngine)
                .WithProtocolVersionHandshake()
                .Build();

            // Kept even when the handshake fails, so the status shows why.
            connection = ConnectionFactory.Instance.ConnectAsync(ip, port, encryptionEngine, handshakePerformer).GetAwaiter().GetResult();
            // Stored before the status check, so Index shows the attempted address even when the
            // attempt failed.
            ConnectionIp = ip;
            ConnectionPort = port;
            FilterOrchestraTraffic = filterOrchestraTraffic;

            if (connection.Status != ConnectionStatus.Connected)
            {
                throw new InvalidOperationException($"Could not connect to {ip}:{port}: {connection.Status.ToFriendlyString()}.");
            }

            // A sender is built only for a connection that reached Connected.
            sessionSender = new SessionSender(connection);

            // The controller sends nothing; reading until the end lets the status follow a drop.
            IConnection receivingConnection = connection;
            // Runs on the thread pool without being awaited. It reads from the captured local, so
            // a later Connect that replaces the field does not change which connection this loop
            // drains. The loop ends when ReceiveAsync returns null.
            Task.Run(async () =>
            {
                while (await receivingConnection.ReceiveAsync() != null)
                {
                }
            });
        }

        public void Disconnect()
        {
            if (ConnectionStatus != ConnectionStatus.Connected)
            {
                throw new InvalidOperationException("Calling Disconnect without being connected is not permitted.");
            }

            // Blocks until the close completes. The connection object is kept, so its status can
            // still be read afterwards.
            connection.CloseAsync().GetAwaiter().GetResult();
        }

        private static OperatingSystem GetOperatingSystem()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return OperatingSystem.Windows;
            }

            // Every platform other than Windows and macOS is reported as Linux.
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OperatingSystem.MacOS : OperatingSystem.Linux;
        }
    }
}
