using FiddlerOrchestra.Connection.Handshake;
using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection
{
    public interface IConnection
    {
        /// <summary>
        /// Connected until the connection ends; then it tells why: Closed (either side closed it),
        /// Dropped (broken socket), HandshakeFailed, IncompatibleProtocolVersions or
        /// DecryptionFailed (a frame failed authentication).
        /// </summary>
        ConnectionStatus Status { get; }

        /// <summary>
        /// What the peer sent in the handshake; null if it sent none or the handshake ended first.
        /// </summary>
        ISystemInformation RemoteSystemInformation { get; }

        /// <summary>
        /// Sends one message as one frame. False if the connection is not Connected or the send
        /// failed (the status is then Dropped).
        /// </summary>
        Task<bool> SendAsync(byte[] message);

        /// <summary>
        /// The next message, or null once the connection is no longer usable (see Status).
        /// </summary>
        Task<byte[]> ReceiveAsync();

        /// <summary>
        /// Ends the connection; the status becomes Closed here and, on the peer, Closed too.
        /// </summary>
        Task CloseAsync();
    }
}
