/*
 * Maps each connection status to a short lower-case phrase for display in the console.
 */
namespace FiddlerOrchestra.Client.NetCore.Extensions
{
    using Connection;

    public static class ConnectionStatusExtensions
    {
        public static string ToFriendlyString(this ConnectionStatus connectionStatus)
        {
            switch (connectionStatus)
            {
                case ConnectionStatus.Connected:
                    return "connected";
                case ConnectionStatus.Closed:
                    return "not connected";
                case ConnectionStatus.Dropped:
                    return "connection dropped";
                case ConnectionStatus.HandshakeFailed:
                    return "handshake failed (wrong private key?)";
                case ConnectionStatus.IncompatibleProtocolVersions:
                    return "incompatible protocol versions";
                case ConnectionStatus.DecryptionFailed:
                    return "decryption failed";
                // Any value without a case, including a number cast to the enum, falls back to
                // ToString.
                default:
                    return connectionStatus.ToString();
            }
        }
    }
}
