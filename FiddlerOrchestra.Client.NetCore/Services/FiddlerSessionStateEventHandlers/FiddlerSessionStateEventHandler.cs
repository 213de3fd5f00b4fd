/*
 * Base of a chain of session handlers: each link holds the next one, which is null for the last
 * link, and each implementation of Handle receives a Fiddler session and may forward it.
 */
namespace FiddlerOrchestra.Client.NetCore.Services.FiddlerSessionStateEventHandlers
{
    using Fiddler;

    public abstract class FiddlerSessionStateEventHandler
    {
        protected readonly FiddlerSessionStateEventHandler nextEventHandler;

        protected FiddlerSessionStateEventHandler(FiddlerSessionStateEventHandler nextEventHandler)
        {
            this.nextEventHandler = nextEventHandler;
        }

        public abstract void Handle(Session session);
    }
}
