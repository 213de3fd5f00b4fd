// Stand-in for outside code: the engine settings of the host program's configuration class,
// as the proxy was last started.
namespace Fiddler
{
    public static partial class CONFIG
    {
        [CodeDescription("Port the proxy was last started on.")]
        public static int ListenPort = 8888;

        [CodeDescription("True when the proxy was last started to decrypt HTTPS traffic.")]
        public static bool bMITM_HTTPS;

        [CodeDescription("True when the proxy was last started to accept remote clients.")]
        public static bool bAllowRemoteConnections;
    }
}
