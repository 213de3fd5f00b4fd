namespace FiddlerOrchestra.Client.NetCore.Services.ConnectionManagers
{
    using Connection;
    using Protocol;

    public interface IClientConnectionManager
    {
        ConnectionStatus ConnectionStatus { get; }

        string ConnectionIp { get; }

        ushort ConnectionPort { get; }

        bool FilterOrchestraTraffic { get; }

        /// <summary>
        /// The sender over the live connection; null while not connected.
        /// </summary>
        SessionSender SessionSender { get; }

        /// <summary>
        /// Throws when the key is not base64, the TCP connect fails, or the handshake does not end
        /// Connected (the message names the status).
        /// </summary>
        void Connect(string ip, ushort port, string privateKey, bool filterOrchestraTraffic);

        void Disconnect();
    }
}
