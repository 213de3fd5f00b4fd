namespace FiddlerOrchestra.Client.NetCore.Services.FiddlerSessionStateEventHandlers
{
    using System.Collections.Generic;
    using System.Linq;
    using ConnectionManagers;
    using Fiddler;
    using Microsoft.AspNetCore.Hosting.Server;
    using Microsoft.AspNetCore.Hosting.Server.Features;

    /// <summary>
    /// Hooks the send chains to the engine's events once, when created; the filter of the
    /// console's own traffic holds its addresses only while the connection asks for it.
    /// </summary>
    internal class FiddlerSessionStateEventSubscriber
    {
        public FiddlerSessionStateEventSubscriber(IClientConnectionManager clientConnectionManager, IServer server)
        {
            // Enumerated anew for every session, so the flag is read live.
            IEnumerable<string> filteredServerAddresses = (server.Features.Get<IServerAddressesFeature>()?.Addresses ?? new string[0])
                .Where(address => clientConnectionManager.FilterOrchestraTraffic);

            var beforeRequest = new SessionStateEventHandlerBuilder();
            beforeRequest.AddOrchestraTrafficFilterFor(filteredServerAddresses);
            beforeRequest.AddBeforeRequestSender(clientConnectionManager);
            FiddlerApplication.BeforeRequest += beforeRequest.Build().Handle;

            var afterSessionComplete = new SessionStateEventHandlerBuilder();
            afterSessionComplete.AddOrchestraTrafficFilterFor(filteredServerAddresses);
            afterSessionComplete.AddAfterSessionCompleteSender(clientConnectionManager);
            FiddlerApplication.AfterSessionComplete += afterSessionComplete.Build().Handle;
        }
    }
}
