/*
 * A handler in the session-state chain that sends a session's request headers and body over the
 * client connection before the request proceeds, then passes the session on.
 */
namespace FiddlerOrchestra.Client.NetCore.Services.FiddlerSessionStateEventHandlers
{
    using ConnectionManagers;
    using Fiddler;

    /// <summary>
    /// Sends the session's request while connected.
    /// </summary>
    internal class ClientConnectionSendBeforeRequestEventHandler : ClientConnectionSendEventHandler
    {
        public ClientConnectionSendBeforeRequestEventHandler(
            IClientConnectionManager clientConnectionManager,
            FiddlerSessionStateEventHandler nextEventHandler) : base(clientConnectionManager, nextEventHandler)
        {
        }

        public override void Handle(Session session)
        {
            // session.id ties this request to the response sent later under the same id. A null
            // SessionSender skips the send.
            clientConnectionManager.SessionSender?.SendRequest(
                session.id,
                session.oRequest.headers.ToByteArray(true, true, true),
                session.requestBodyBytes);
            // Later handlers run even when not connected.
            nextEventHandler?.Handle(session);
        }
    }
}
