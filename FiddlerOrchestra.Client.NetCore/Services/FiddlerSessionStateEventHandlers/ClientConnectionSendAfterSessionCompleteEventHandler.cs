/*
 * A handler in the session-state chain that sends a completed session's response headers and body
 * over the client connection while one is open, then passes the session on.
 */
namespace FiddlerOrchestra.Client.NetCore.Services.FiddlerSessionStateEventHandlers
{
    using ConnectionManagers;
    using Fiddler;

    /// <summary>
    /// Sends the session's response while connected.
    /// </summary>
    internal class ClientConnectionSendAfterSessionCompleteEventHandler : ClientConnectionSendEventHandler
    {
        public ClientConnectionSendAfterSessionCompleteEventHandler(
            IClientConnectionManager clientConnectionManager,
            FiddlerSessionStateEventHandler nextEventHandler) : base(clientConnectionManager, nextEventHandler)
        {
        }

        public override void Handle(Session session)
        {
            // The response goes out under session.id, the same id the request handler used.
            // SessionSender is null unless connected, so nothing is sent then.
            clientConnectionManager.SessionSender?.SendResponse(
                session.id,
                session.oResponse.headers.ToByteArray(true, true),
                session.responseBodyBytes);
            // The chain continues whether or not anything was sent.
            nextEventHandler?.Handle(session);
        }
    }
}
