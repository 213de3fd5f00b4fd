/*
 * One handshake step, used alike by client and server, that checks both ends run the same protocol
 * version; each side sends before it receives, so the same code works on either end.
 */
using FiddlerOrchestra.Connection.Transport;
using FiddlerOrchestra.Utilities;
using System;
using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection.Handshake.Performers
{
    /// <summary>
    /// Both sides send their protocol version (four bytes, big-endian) and read the peer's; on a
    /// mismatch both end the connection as IncompatibleProtocolVersions.
    /// </summary>
    public class ProtocolVersionHandshakePerformer : IHandshakePerformer
    {
        internal const int ProtocolVersion = 1;

        public async Task<HandshakeResult> PerformHandshake(IConnection connection)
        {
            if (!await connection.SendAsync(ArrayUtilities.GetBytes(ProtocolVersion)).ConfigureAwait(false))
            {
                return HandshakeResult.CreateErrorResult();
            }

            var peerVersion = await connection.ReceiveAsync().ConfigureAwait(false);
            // Any other length, say a three-byte reply, is a plain failure, which HandshakeAsync
            // records as HandshakeFailed.
            if (peerVersion == null || peerVersion.Length != ArrayUtilities.Int32SizeInBytes)
            {
                return HandshakeResult.CreateErrorResult();
            }

            // For example, a peer that sends 2 fails against 1; ending the connection here first
            // leaves IncompatibleProtocolVersions, which HandshakeAsync keeps.
            if (ArrayUtilities.GetInteger(peerVersion) != ProtocolVersion)
            {
                ((TcpConnection)connection).End(ConnectionStatus.IncompatibleProtocolVersions);
                return HandshakeResult.CreateErrorResult();
            }

            return HandshakeResult.FromSussessfulResult(Guid.Empty, "Protocol versions match");
        }
    }
}
