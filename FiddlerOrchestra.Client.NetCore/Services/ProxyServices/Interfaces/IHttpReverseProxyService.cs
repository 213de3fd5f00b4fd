/*
 * Contract for the HTTP reverse proxy: whether it is listening, its current settings, and starting
 * or stopping it.
 */
namespace FiddlerOrchestra.Client.NetCore.Services.ProxyServices.Interfaces
{
    public interface IHttpReverseProxyService
    {
        bool IsListening { get; }

        ushort ListenPort { get; }

        ushort HostPort { get; }

        bool AllowRemoteClients { get; }

        void Start(ushort listenPort, ushort hostPort, bool allowRemoteClients);

        void Stop();
    }
}
