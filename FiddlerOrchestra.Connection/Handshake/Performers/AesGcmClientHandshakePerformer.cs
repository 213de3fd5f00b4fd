/*
 * Client half of the AES-GCM handshake step, which needs a TcpConnection because it switches the
 * engine through a cast. It sends a challenge in the clear, turns on encryption, and expects one
 * reply holding a device id, the echo of that challenge and challengeSize further bytes. It keeps
 * the id and sends those further bytes back, now encrypted.
 */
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
            var challenge = AesGcmServerHandshakePerformer.CreateChallenge();
            if (!await connection.SendAsync(challenge).ConfigureAwait(false))
            {
                return HandshakeResult.CreateErrorResult();
            }

            ((TcpConnection)connection).ActiveEngine = this.encryptionEngine;
            // The engine is already active, so this reply is decrypted; a reply that fails to
            // decrypt ends the connection and comes back null.
            var offer = await connection.ReceiveAsync().ConfigureAwait(false);
            const int idSize = AesGcmEncryptionEngine.DeviceIdSize, challengeSize = AesGcmServerHandshakePerformer.ChallengeSize;
            // Any length other than one id plus two challenges, or an echo that differs from what
            // was sent, fails the step.
            if (offer == null || offer.Length != idSize + 2 * challengeSize || !offer.Skip(idSize).Take(challengeSize).SequenceEqual(challenge))
            {
                return HandshakeResult.CreateErrorResult();
            }

            this.encryptionEngine.DeviceId = offer.Take(idSize).ToArray();
            if (!await connection.SendAsync(offer.Skip(idSize + challengeSize).ToArray()).ConfigureAwait(false))
            {
                return HandshakeResult.CreateErrorResult();
            }

            return HandshakeResult.FromSussessfulResult(Guid.Empty, "Key possession proven");
        }
    }
}
