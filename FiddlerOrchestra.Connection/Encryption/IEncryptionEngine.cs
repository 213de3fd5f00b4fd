namespace FiddlerOrchestra.Connection.Encryption
{
    public interface IEncryptionEngine
    {
        byte[] KeyBytes { get; set; }

        /// <summary>
        /// Gives the bytes that go into one frame in place of the message.
        /// </summary>
        byte[] Encrypt(byte[] message);

        /// <summary>
        /// Reverses Encrypt; null if the bytes fail authentication under KeyBytes.
        /// </summary>
        byte[] Decrypt(byte[] encryptedMessage);
    }
}
