// Stand-in for outside code: the host program's engine start settings and their builder.
namespace Fiddler
{
    public class FiddlerCoreStartupSettings
    {
        public ushort ListenPort { get; internal set; }

        public bool DecryptSSL { get; internal set; }

        public bool AllowRemoteClients { get; internal set; }

        /// <summary>host:port of the upstream proxy, or null to go to origins directly.</summary>
        public string UpstreamGateway { get; internal set; }
    }

    public class FiddlerCoreStartupSettingsBuilder
    {
        private readonly FiddlerCoreStartupSettings oSettings = new FiddlerCoreStartupSettings();

        public FiddlerCoreStartupSettingsBuilder ListenOnPort(ushort port)
        {
            oSettings.ListenPort = port;
            return this;
        }

        public FiddlerCoreStartupSettingsBuilder DecryptSSL()
        {
            oSettings.DecryptSSL = true;
            return this;
        }

        public FiddlerCoreStartupSettingsBuilder AllowRemoteClients()
        {
            oSettings.AllowRemoteClients = true;
            return this;
        }

        public FiddlerCoreStartupSettingsBuilder SetUpstreamGatewayTo(string upstreamProxyHostAndPort)
        {
            oSettings.UpstreamGateway = string.IsNullOrEmpty(upstreamProxyHostAndPort) ? null : upstreamProxyHostAndPort;
            return this;
        }

        public FiddlerCoreStartupSettings Build()
        {
            return oSettings;
        }
    }
}
