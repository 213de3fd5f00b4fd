using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection
{
    public interface IConnectionAcceptor
    {
        AcceptorStartResult Start();

        /// <summary>
        /// The next accepted connection once its handshake has ended (Status tells whether it
        /// succeeded), or null once the acceptor is stopped.
        /// </summary>
        Task<IConnection> AcceptAsync();

        /// <summary>
        /// Stops listening; connections already accepted stay open.
        /// </summary>
        Task<bool> TryStopAsync();
    }
}
