using FiddlerOrchestra.Connection.Handshake;
using FiddlerOrchestra.Connection.Transport;
using System;
using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection.Handshake.Performers
{
    /// <summary>
    /// Sends [session id, 16 bytes][own system information], then takes the client's system
    /// information as RemoteSystemInformation.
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
            var sessionId = Guid.NewGuid();
            var sessionIdBytes = sessionId.ToByteArray();
            var ownInformation = SystemInformation.ToBytes(this.systemInformation);
            var message = new byte[sessionIdBytes.Length + ownInformation.Length];
            Array.Copy(sessionIdBytes, message, sessionIdBytes.Length);
            Array.Copy(ownInformation, 0, message, sessionIdBytes.Length, ownInformation.Length);
            if (!await connection.SendAsync(message).ConfigureAwait(false))
            {
                return HandshakeResult.CreateErrorResult();
            }

            var reply = await connection.ReceiveAsync().ConfigureAwait(false);
            if (reply == null)
            {
                return HandshakeResult.CreateErrorResult();
            }

            ((TcpConnection)connection).RemoteSystemInformation = SystemInformation.FromBytes(reply, 0);
            return HandshakeResult.FromSussessfulResult(sessionId, "System information exchanged");
        }
    }
}
