/*
 * Single shared entry point for making connections. CreateAcceptor builds a listening acceptor
 * that is not yet started. ConnectAsync opens one outgoing connection and runs the handshake on it
 * before returning.
 */
using FiddlerOrchestra.Connection.Encryption;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection.Transport
{
    public class ConnectionFactory
    {
        private static readonly ConnectionFactory instance = new ConnectionFactory();

        private ConnectionFactory()
        {

        }

        public static ConnectionFactory Instance
        {
            get
            {
                return instance;
            }
        }

        public IConnectionAcceptor CreateAcceptor(int port, IEncryptionEngine encryptionEngine, IHandshakePerformer handshakePerformer)
        {
            return new TcpConnectionAcceptor(port, encryptionEngine, handshakePerformer);
        }

        /// <summary>
        /// Completes after the handshake; Status tells whether it succeeded. A refused or failed
        /// TCP connect throws its SocketException.
        /// </summary>
        public async Task<IConnection> ConnectAsync(string host, int port, IEncryptionEngine encryptionEngine, IHandshakePerformer handshakePerformer)
        {
            // Until the connect succeeds, this method owns the client and closes it on failure;
            // after that, the TcpConnection owns it.
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(host, port).ConfigureAwait(false);
            }
            catch
            {
                client.Close();
                throw;
            }

            // A failed handshake does not throw; the connection comes back already ended.
            return await new TcpConnection(client, encryptionEngine).HandshakeAsync(handshakePerformer).ConfigureAwait(false);
        }
    }
}
