namespace FiddlerOrchestra.Client.NetCore.Services.FiddlerProxyManager
{
    using Fiddler;

    public interface IFiddlerProxyManager
    {
        void Add(Proxy proxy);

        void Remove(Proxy proxy);

        /// <summary>
        /// While any added endpoint still listens, the engine's global proxy points at one of them.
        /// </summary>
        void EnsureWorkingProxyIfAny();
    }
}
