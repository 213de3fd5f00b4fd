/*
 * Contract for running a handshake asynchronously over a connection and reporting a
 * HandshakeResult.
 */
using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection
{
    public interface IHandshakePerformer
    {
        Task<HandshakeResult> PerformHandshake(IConnection connection);
    }
}
