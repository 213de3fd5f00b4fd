using FiddlerOrchestra.Connection.Encryption;
using FiddlerOrchestra.Connection.Transport;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection.Handshake.Performers
{
    /// <summary>
    /// The other half of AesGcmServerHandshakePerformer. The device id the server hands out
    /// becomes the engine's DeviceId, and the connection is encrypted with this engine from then on.
    /// </summary>
    public class AesGcmClientHandshakePerformer : IHandshakePerformer
    {
        private readonly IAesGcmEncryptionEngine encryptionEngine;

        public AesGcmClientHandshakePerformer(IAesGcmEncryptionEngine encryptionEngine)
        {
            this.encryptionEngine = encryptionEngine;
        }

        public async Task<HandshakeResult> PerformHandshake(IConnection connection)
        {
            var offer = await connection.ReceiveAsync().ConfigureAwait(false);
            if (offer == null || offer.Length != AesGcmEncryptionEngine.DeviceIdSize + AesGcmServerHandshakePerformer.ChallengeSize)
            {
                return HandshakeResult.CreateErrorResult();
            }

            this.encryptionEngine.DeviceId = offer.Take(AesGcmEncryptionEngine.DeviceIdSize).ToArray();
            ((TcpConnection)connection).ActiveEngine = this.encryptionEngine;
            var challenge = AesGcmServerHandshakePerformer.CreateChallenge();
            if (!await connection.SendAsync(offer.Skip(AesGcmEncryptionEngine.DeviceIdSize).Concat(challenge).ToArray()).ConfigureAwait(false))
            {
                return HandshakeResult.CreateErrorResult();
            }

            var answer = await connection.ReceiveAsync().ConfigureAwait(false);
            if (answer == null || !answer.SequenceEqual(challenge))
            {
                return HandshakeResult.CreateErrorResult();
            }

            return HandshakeResult.FromSussessfulResult(Guid.Empty, "Key possession proven");
        }
    }
}
