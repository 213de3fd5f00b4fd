namespace FiddlerOrchestra.Connection.Encryption
{
    public interface IDeviceIdGenerator
    {
        /// <summary>
        /// A new id on every call, never repeated for one key. The AES-GCM engines need
        /// AesGcmEncryptionEngine.DeviceIdSize (8) bytes: it is the first part of every nonce.
        /// </summary>
        byte[] GenerateId();
    }
}
