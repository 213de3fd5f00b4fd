using FiddlerOrchestra.Connection.Encryption;
using FiddlerOrchestra.Connection.Transport;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection.Handshake.Performers
{
    /// <summary>
    /// Sends in clear [client device id, 8 bytes][server challenge, 16 bytes]; from then on the
    /// connection is encrypted with its engine. The client must answer with the server challenge
    /// followed by its own challenge, which the server sends back. A wrong key fails the decryption
    /// on the first encrypted frame, so neither side gets past this step.
    /// </summary>
    public class AesGcmServerHandshakePerformer : IHandshakePerformer
    {
        internal const int ChallengeSize = 16;

        private readonly IDeviceIdGenerator deviceIdGenerator;

        public AesGcmServerHandshakePerformer(IDeviceIdGenerator deviceIdGenerator)
        {
            this.deviceIdGenerator = deviceIdGenerator;
        }

        public async Task<HandshakeResult> PerformHandshake(IConnection connection)
        {
            var tcpConnection = (TcpConnection)connection;
            var challenge = CreateChallenge();
            if (!await connection.SendAsync(this.deviceIdGenerator.GenerateId().Concat(challenge).ToArray()).ConfigureAwait(false))
            {
                return HandshakeResult.CreateErrorResult();
            }

            tcpConnection.ActiveEngine = tcpConnection.Engine;
            var answer = await connection.ReceiveAsync().ConfigureAwait(false);
            if (answer == null || answer.Length != 2 * ChallengeSize || !answer.Take(ChallengeSize).SequenceEqual(challenge)
                || !await connection.SendAsync(answer.Skip(ChallengeSize).ToArray()).ConfigureAwait(false))
            {
                return HandshakeResult.CreateErrorResult();
            }

            return HandshakeResult.FromSussessfulResult(Guid.Empty, "Key possession proven");
        }

        internal static byte[] CreateChallenge()
        {
            var challenge = new byte[ChallengeSize];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(challenge);
            }

            return challenge;
        }
    }
}
