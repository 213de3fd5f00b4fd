/*
 * Encrypts and decrypts messages with AES-GCM under KeyBytes. The nonce is built from a per-device
 * id and a message counter. DeviceId must be set before the first Encrypt, and setting it restarts
 * the counter. Each output carries its own nonce, so Decrypt needs only the key and the message.
 * Decrypt reports short input and authentication failure the same way, by returning null.
 */
using FiddlerOrchestra.Utilities;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Threading;

namespace FiddlerOrchestra.Connection.Encryption
{
    /// <summary>
    /// AES-GCM with a 128-bit tag. Output is [nonce][ciphertext][tag]; the 12-byte nonce is the
    /// 8-byte DeviceId followed by a big-endian 4-byte counter that starts at 1 and never wraps
    /// (Encrypt throws after uint.MaxValue messages).
    /// </summary>
    internal class AesGcmEncryptionEngine : IAesGcmEncryptionEngine
    {
        internal const int DeviceIdSize = 8;
        /// <summary>
        /// 8 + 4 = 12 bytes, the nonce size GCM handles directly.
        /// </summary>
        internal const int NonceSize = DeviceIdSize + 4;
        internal const int TagSize = 16;

        private byte[] deviceId;
        /// <summary>
        /// A long lets the increment go past uint.MaxValue and be detected instead of silently
        /// reusing a nonce.
        /// </summary>
        private long counter;

        public byte[] KeyBytes { get; set; }

        public byte[] DeviceId
        {
            get
            {
                return this.deviceId;
            }

            set
            {
                if (value == null || value.Length != DeviceIdSize)
                {
                    throw new ArgumentException(string.Format("A device id must have {0} bytes", DeviceIdSize));
                }

                this.deviceId = value;
                // Resetting means the next Encrypt under the new id uses counter 1.
                Interlocked.Exchange(ref this.counter, 0);
            }
        }

        public byte[] Encrypt(byte[] message)
        {
            // Interlocked.Increment returns the new value, so concurrent callers never share a
            // counter and the first message gets 1.
            var currentCounter = Interlocked.Increment(ref this.counter);
            // The check comes after the increment, so once the limit is passed every later call
            // throws as well.
            if (this.deviceId == null || currentCounter > uint.MaxValue)
            {
                throw new InvalidOperationException("No nonce left for this device id");
            }

            // For a 100-byte message the result is 12 + 100 + 16 = 128 bytes.
            var result = new byte[NonceSize + message.Length + TagSize];
            Array.Copy(this.deviceId, result, DeviceIdSize);
            // The double cast keeps the low 32 bits, so 4294967295 becomes -1 with all bits set,
            // and only the four counter bytes are copied.
            Array.Copy(ArrayUtilities.GetBytes((int)(uint)currentCounter), 0, result, DeviceIdSize, NonceSize - DeviceIdSize);
            // The cipher reads its nonce from the first 12 bytes of result, which were just
            // written.
            var cipher = CreateCipher(true, result);
            var length = cipher.ProcessBytes(message, 0, message.Length, result, NonceSize);
            // DoFinal writes the 16-byte tag right after the ciphertext.
            cipher.DoFinal(result, NonceSize + length);
            return result;
        }

        public byte[] Decrypt(byte[] encryptedMessage)
        {
            // Anything shorter than 28 bytes cannot hold a nonce and a tag. Exactly 28 bytes
            // decrypts to an empty message.
            if (encryptedMessage.Length < NonceSize + TagSize)
            {
                return null;
            }

            var cipher = CreateCipher(false, encryptedMessage);
            var result = new byte[encryptedMessage.Length - NonceSize - TagSize];
            try
            {
                // The input passed from offset 12 includes the tag, which DoFinal checks.
                var length = cipher.ProcessBytes(encryptedMessage, NonceSize, encryptedMessage.Length - NonceSize, result, 0);
                cipher.DoFinal(result, length);
            }
            catch (InvalidCipherTextException)
            {
                // A tag mismatch gives null, the same as too-short input.
                return null;
            }

            return result;
        }

        private GcmBlockCipher CreateCipher(bool forEncryption, byte[] bufferStartingWithNonce)
        {
            var nonce = new byte[NonceSize];
            Array.Copy(bufferStartingWithNonce, nonce, NonceSize);
            var cipher = new GcmBlockCipher(AesUtilities.CreateEngine());
            // The tag length is given in bits: 16 * 8 = 128.
            cipher.Init(forEncryption, new AeadParameters(new KeyParameter(this.KeyBytes), TagSize * 8, nonce));
            return cipher;
        }
    }
}
