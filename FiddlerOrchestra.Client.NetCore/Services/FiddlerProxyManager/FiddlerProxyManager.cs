namespace FiddlerOrchestra.Client.NetCore.Services.FiddlerProxyManager
{
    using System.Collections.Generic;
    using System.Linq;
    using Fiddler;

    internal class FiddlerProxyManager : IFiddlerProxyManager
    {
        private readonly List<Proxy> proxies = new List<Proxy>();

        public void Add(Proxy proxy)
        {
            lock (proxies)
            {
                proxies.Add(proxy);
            }
        }

        public void Remove(Proxy proxy)
        {
            lock (proxies)
            {
                proxies.Remove(proxy);
            }
        }

        public void EnsureWorkingProxyIfAny()
        {
            lock (proxies)
            {
                // A global proxy that is still added and listening is kept; otherwise any listening
                // endpoint takes its place, or none is left.
                if (!proxies.Contains(FiddlerApplication.oProxy) || !FiddlerApplication.oProxy.IsListening)
                {
                    FiddlerApplication.oProxy = proxies.FirstOrDefault(proxy => proxy.IsListening);
                }
            }
        }
    }
}
