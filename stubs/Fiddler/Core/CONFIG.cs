// Stand-in for outside code: the engine settings of the host program's configuration class,
// as the proxy was last started, and the encoding of header text.
using System.Text;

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

        [CodeDescription("Encoding of HTTP header text.")]
        public static Encoding oHeaderEncoding = Encoding.UTF8;
    }
}
