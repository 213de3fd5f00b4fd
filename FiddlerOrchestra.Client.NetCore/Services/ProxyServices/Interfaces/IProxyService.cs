/*
 * Contract for the forward proxy: whether it is listening, its port, decryption, remote-client and
 * upstream gateway settings, and starting or stopping it.
 */
namespace FiddlerOrchestra.Client.NetCore.Services.ProxyServices.Interfaces
{
    public interface IProxyService
    {
        bool IsListening { get; }

        ushort ListenPort { get; }

        bool DecryptSSL { get; }

        bool AllowRemoteClients { get; }

        string UpstreamGateway { get; }

        void Start(ushort listenPort, bool decryptSsl, bool allowRemoteClients, string upstreamGateway);

        void Stop();
    }
}
