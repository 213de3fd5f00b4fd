namespace FiddlerOrchestra.Connection.Encryption
{
    public class EncryptionEngineFactory
    {
        private static readonly EncryptionEngineFactory instance = new EncryptionEngineFactory();

        private EncryptionEngineFactory()
        {

        }

        public static EncryptionEngineFactory Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// The caller sets KeyBytes afterwards. One server engine serves every accepted connection,
        /// so its nonce counter is shared by them.
        /// </summary>
        public IAesGcmEncryptionEngine CreateServerAesGcmEngine(byte[] deviceId)
        {
            return new AesGcmEncryptionEngine { DeviceId = deviceId };
        }

        /// <summary>
        /// The device id comes from the server during the AES-GCM handshake.
        /// </summary>
        public IAesGcmEncryptionEngine CreateClientAesGcmEngine(byte[] key)
        {
            return new AesGcmEncryptionEngine { KeyBytes = key };
        }
    }
}
