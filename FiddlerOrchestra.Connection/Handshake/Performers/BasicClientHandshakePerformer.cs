/*
 * Client half of the system information exchange: it reads the server's bytes first, stores them
 * as the connection's RemoteSystemInformation, then answers with its own. Reading first mirrors
 * the server, which sends first, so the two sides never both wait to receive.
 */
using FiddlerOrchestra.Connection.Handshake;
using FiddlerOrchestra.Connection.Transport;
using System;
using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection.Handshake.Performers
{
    /// <summary>
    /// The other half of BasicServerHandshakePerformer: takes the server's system information,
    /// then sends its own.
    /// </summary>
    public class BasicClientHandshakePerformer : IHandshakePerformer
    {
        private readonly ISystemInformation systemInformation;

        /// <summary>
        /// With no information, zero bytes are sent, which the peer turns back into null.
        /// </summary>
        public BasicClientHandshakePerformer(ISystemInformation systemInformation = null)
        {
            this.systemInformation = systemInformation;
        }

        public async Task<HandshakeResult> PerformHandshake(IConnection connection)
        {
            var message = await connection.ReceiveAsync().ConfigureAwait(false);
            // An empty message is not null: it means the server had no information, and it yields
            // a null RemoteSystemInformation.
            if (message == null)
            {
                return HandshakeResult.CreateErrorResult();
            }

            ((TcpConnection)connection).RemoteSystemInformation = SystemInformation.FromBytes(message);
            if (!await connection.SendAsync(SystemInformation.ToBytes(this.systemInformation)).ConfigureAwait(false))
            {
                return HandshakeResult.CreateErrorResult();
            }

            return HandshakeResult.FromSussessfulResult(Guid.Empty, "System information exchanged");
        }
    }
}
