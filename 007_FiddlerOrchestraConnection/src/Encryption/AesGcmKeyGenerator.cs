using System.Security.Cryptography;

namespace FiddlerOrchestra.Connection.Encryption
{
    /// <summary>
    /// Random 32-byte (AES-256) keys.
    /// </summary>
    internal class AesGcmKeyGenerator : IKeyGenerator
    {
        internal const int KeySize = 32;

        public byte[] GenerateKey()
        {
            var key = new byte[KeySize];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }

            return key;
        }
    }
}
