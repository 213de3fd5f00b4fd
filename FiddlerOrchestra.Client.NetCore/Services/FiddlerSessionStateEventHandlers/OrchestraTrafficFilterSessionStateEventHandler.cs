/*
 * A chain handler that drops sessions aimed at one of the console's own server addresses, so the
 * console's traffic is not forwarded. A match needs the same port and the same host name, ignoring
 * case, with any two loopback forms counted as the same host.
 */
namespace FiddlerOrchestra.Client.NetCore.Services.FiddlerSessionStateEventHandlers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using Fiddler;

    /// <summary>
    /// Passes on only sessions not addressed to this console's own server addresses.
    /// </summary>
    internal class OrchestraTrafficFilterSessionStateEventHandler : FiddlerSessionStateEventHandler
    {
        private readonly IEnumerable<string> serverAddresses;

        public OrchestraTrafficFilterSessionStateEventHandler(
            IEnumerable<string> serverAddresses,
            FiddlerSessionStateEventHandler nextEventHandler) : base(nextEventHandler)
        {
            this.serverAddresses = serverAddresses;
        }

        public override void Handle(Session session)
        {
            if (serverAddresses.Select(address => new Uri(address)).Any(uri => uri.Port == session.port && IsSameHost(uri.Host, session.hostname)))
            {
                // Returning without calling nextEventHandler keeps every later handler, including
                // the senders, from seeing the session.
                return;
            }

            nextEventHandler?.Handle(session);
        }

        private static bool IsSameHost(string host, string otherHost)
        {
            return string.Equals(host, otherHost, StringComparison.OrdinalIgnoreCase) || (IsLoopback(host) && IsLoopback(otherHost));
        }

        private static bool IsLoopback(string host)
        {
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                (IPAddress.TryParse(host.Trim('[', ']'), out IPAddress address) && IPAddress.IsLoopback(address));
        }
    }
}
