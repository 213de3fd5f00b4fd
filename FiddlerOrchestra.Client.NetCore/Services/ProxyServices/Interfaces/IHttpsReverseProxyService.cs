/*
 * Contract for the HTTPS reverse proxy: whether it is listening, its settings including the target
 * host name, and starting or stopping it.
 */
namespace FiddlerOrchestra.Client.NetCore.Services.ProxyServices.Interfaces
{
    public interface IHttpsReverseProxyService
    {
        bool IsListening { get; }

        ushort ListenPort { get; }

        string HostName { get; }

        ushort HostPort { get; }

        bool AllowRemoteClients { get; }

        void Start(ushort listenPort, string hostName, ushort hostPort, bool allowRemoteClients);

        void Stop();
    }
}
