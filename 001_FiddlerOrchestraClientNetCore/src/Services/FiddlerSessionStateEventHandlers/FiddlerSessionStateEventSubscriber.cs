namespace FiddlerOrchestra.Client.NetCore.Services.FiddlerSessionStateEventHandlers
{
    using System;
    using System.Collections.Generic;
    using ConnectionManagers;
    using Fiddler;
    using Microsoft.AspNetCore.Hosting.Server;
    using Microsoft.AspNetCore.Hosting.Server.Features;

    /// <summary>
    /// Hooks the send chains to the engine's events once, when created; the filter of the
    /// console's own traffic is in the chain only while the connection asks for it.
    /// </summary>
    internal class FiddlerSessionStateEventSubscriber
    {
        public FiddlerSessionStateEventSubscriber(IClientConnectionManager clientConnectionManager, IServer server)
        {
            IEnumerable<string> serverAddresses = server.Features.Get<IServerAddressesFeature>()?.Addresses ?? new string[0];

            FiddlerSessionStateEventHandler filteredBeforeRequest = Build(serverAddresses, builder => builder.AddBeforeRequestSender(clientConnectionManager));
            FiddlerSessionStateEventHandler beforeRequest = Build(null, builder => builder.AddBeforeRequestSender(clientConnectionManager));
            FiddlerSessionStateEventHandler filteredAfterSessionComplete = Build(serverAddresses, builder => builder.AddAfterSessionCompleteSender(clientConnectionManager));
            FiddlerSessionStateEventHandler afterSessionComplete = Build(null, builder => builder.AddAfterSessionCompleteSender(clientConnectionManager));

            FiddlerApplication.BeforeRequest += session =>
                (clientConnectionManager.FilterOrchestraTraffic ? filteredBeforeRequest : beforeRequest).Handle(session);
            FiddlerApplication.AfterSessionComplete += session =>
                (clientConnectionManager.FilterOrchestraTraffic ? filteredAfterSessionComplete : afterSessionComplete).Handle(session);
        }

        private static FiddlerSessionStateEventHandler Build(IEnumerable<string> filteredServerAddresses, Action<SessionStateEventHandlerBuilder> addSender)
        {
            var builder = new SessionStateEventHandlerBuilder();
            if (filteredServerAddresses != null)
            {
                builder.AddOrchestraTrafficFilterFor(filteredServerAddresses);
            }

            addSender(builder);
            return builder.Build();
        }
    }
}
