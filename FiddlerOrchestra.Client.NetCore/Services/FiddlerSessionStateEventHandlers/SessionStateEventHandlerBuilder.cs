/*
 * Collects handler factories and turns them into a linked chain of session handlers, each created
 * with a reference to the handler after it. Handlers end up in the chain in the order they were
 * added, and none is constructed until Build runs.
 */
namespace FiddlerOrchestra.Client.NetCore.Services.FiddlerSessionStateEventHandlers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ConnectionManagers;

    public class SessionStateEventHandlerBuilder
    {
        /// <summary>
        /// Each entry creates one handler from its successor; a stack lets Build wire the chain
        /// starting from its tail.
        /// </summary>
        private readonly Stack<Func<FiddlerSessionStateEventHandler,FiddlerSessionStateEventHandler>> HandlersStack = new Stack<Func<FiddlerSessionStateEventHandler, FiddlerSessionStateEventHandler>>();

        public void AddOrchestraTrafficFilterFor(IEnumerable<string> serverAddresses)
        {
            HandlersStack.Push((nextEventHandler) => new OrchestraTrafficFilterSessionStateEventHandler(serverAddresses, nextEventHandler));
        }

        public void AddBeforeRequestSender(IClientConnectionManager clientConnectionManager)
        {
            HandlersStack.Push(nextEventHandler => new ClientConnectionSendBeforeRequestEventHandler(clientConnectionManager, nextEventHandler));
        }

        public void AddAfterSessionCompleteSender(IClientConnectionManager clientConnectionManager)
        {
            HandlersStack.Push(nextEventHandler => new ClientConnectionSendAfterSessionCompleteEventHandler(clientConnectionManager, nextEventHandler));
        }

        public FiddlerSessionStateEventHandler Build()
        {
            FiddlerSessionStateEventHandler nextHandler = null;
            while (HandlersStack.Any())
            {
                // E.g. adding filter, then before-request, then after-session pops after-session
                // with null first, then wraps it, and returns the filter as head; an empty stack
                // returns null, and Build leaves the stack empty.
                nextHandler = HandlersStack.Pop()(nextHandler);
            }

            return nextHandler;
        }
    }
}
