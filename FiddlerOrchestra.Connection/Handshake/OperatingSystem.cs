namespace FiddlerOrchestra.Connection.Handshake
{
    /// <summary>
    /// Sent as one byte in the handshake, so the declaration order fixes the wire values.
    /// </summary>
    public enum OperatingSystem : byte
    {
        Windows,
        Linux,
        MacOS
    }
}
