/*
 * Produces fresh AES-256 keys, each filled by the platform's cryptographic random number
 * generator.
 */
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
            return RandomBytes(KeySize);
        }

        /// <summary>
        /// Creates and disposes a generator on every call, so no generator state is kept between
        /// calls; a count of zero yields an empty array.
        /// </summary>
        internal static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return bytes;
        }
    }
}
