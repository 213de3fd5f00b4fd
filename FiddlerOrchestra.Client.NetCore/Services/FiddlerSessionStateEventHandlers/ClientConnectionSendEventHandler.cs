/*
 * Shared base for chain handlers that need the client connection manager: it keeps the manager for
 * derived classes, such as the senders the builder creates, and hands the successor to the chain
 * base.
 */
namespace FiddlerOrchestra.Client.NetCore.Services.FiddlerSessionStateEventHandlers
{
    using ConnectionManagers;

    internal abstract class ClientConnectionSendEventHandler : FiddlerSessionStateEventHandler
    {
        protected readonly IClientConnectionManager clientConnectionManager;

        protected ClientConnectionSendEventHandler(
            IClientConnectionManager clientConnectionManager,
            FiddlerSessionStateEventHandler nextEventHandler) : base(nextEventHandler)
        {
            this.clientConnectionManager = clientConnectionManager;
        }
    }
}
