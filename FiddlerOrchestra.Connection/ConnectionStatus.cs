/*
 * States a connection can be in, from connected to specific failure reasons.
 */
namespace FiddlerOrchestra.Connection
{
    public enum ConnectionStatus
    {
        Connected,
        Closed,
        Dropped,
        HandshakeFailed,
        IncompatibleProtocolVersions,
        DecryptionFailed
    }
}
