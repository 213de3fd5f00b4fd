/*
 * Stores and reads a per-browser-session flag that asks for the proxy to be stopped.
 */
namespace FiddlerOrchestra.Client.NetCore.Extensions
{
    using Microsoft.AspNetCore.Http;

    public static class SessionExtensions
    {
        private const string ProxyStopIsRequestedKey = "ProxyStopIsRequested";

        /// <summary>
        /// A missing key gives null, which compares unequal to 1, so no request is reported.
        /// </summary>
        public static bool ProxyStopIsRequested(this ISession session) => session.GetInt32(ProxyStopIsRequestedKey) == 1;

        /// <summary>
        /// UseProxyStopperWhenStopIsRequested stops the proxy on this session's next request.
        /// </summary>
        public static void RequestProxyStop(this ISession session) => session.SetInt32(ProxyStopIsRequestedKey, 1);

        /// <summary>
        /// Internal, so only code in this assembly can clear the request.
        /// </summary>
        internal static void ClearProxyStopRequest(this ISession session) => session.Remove(ProxyStopIsRequestedKey);
    }
}
