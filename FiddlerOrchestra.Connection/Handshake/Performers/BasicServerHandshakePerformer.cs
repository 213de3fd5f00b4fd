/*
 * Server half of the system information exchange: it sends its own information first, then reads
 * the client's reply and stores it on the connection, which must be a TcpConnection for that cast.
 */
using FiddlerOrchestra.Connection.Handshake;
using FiddlerOrchestra.Connection.Transport;
using System;
using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection.Handshake.Performers
{
    /// <summary>
    /// Sends its own system information, then takes the client's as RemoteSystemInformation.
    /// </summary>
    public class BasicServerHandshakePerformer : IHandshakePerformer
    {
        private readonly ISystemInformation systemInformation;

        public BasicServerHandshakePerformer(ISystemInformation systemInformation = null)
        {
            this.systemInformation = systemInformation;
        }

        public async Task<HandshakeResult> PerformHandshake(IConnection connection)
        {
            // SendAsync returns false when the connection has already ended or the write threw.
            if (!await connection.SendAsync(SystemInformation.ToBytes(this.systemInformation)).ConfigureAwait(false))
            {
                return HandshakeResult.CreateErrorResult();
            }

            var reply = await connection.ReceiveAsync().ConfigureAwait(false);
            // Null covers a clean close, a dropped stream and a failed decrypt; an empty reply is
            // valid and stores null.
            if (reply == null)
            {
                return HandshakeResult.CreateErrorResult();
            }

            ((TcpConnection)connection).RemoteSystemInformation = SystemInformation.FromBytes(reply);
            return HandshakeResult.FromSussessfulResult(Guid.Empty, "System information exchanged");
        }
    }
}
