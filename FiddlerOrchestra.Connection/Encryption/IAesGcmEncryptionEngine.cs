namespace FiddlerOrchestra.Connection.Encryption
{
    public interface IAesGcmEncryptionEngine : IEncryptionEngine
    {
        /// <summary>
        /// The sender part of every nonce this engine makes (8 bytes). Setting it restarts the
        /// nonce counter; a client engine gets it from the server in the AES-GCM handshake.
        /// </summary>
        byte[] DeviceId { get; set; }
    }
}
