using FiddlerOrchestra.Connection.Encryption;
using FiddlerOrchestra.Connection.Transport;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection.Handshake.Performers
{
    /// <summary>
    /// Takes the client's challenge (16 bytes, in clear); from then on the connection is encrypted
    /// with its engine. Sends [client device id, 8 bytes][client challenge][server challenge, 16
    /// bytes], and the client must answer with the server challenge. The client takes its device id
    /// only from a frame that decrypts under the key and carries its own fresh challenge, so nobody
    /// on the way can hand it an id that is already in use. A wrong key fails the decryption on the
    /// first encrypted frame, so neither side gets past this step.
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
            var clientChallenge = await connection.ReceiveAsync().ConfigureAwait(false);
            if (clientChallenge == null || clientChallenge.Length != ChallengeSize)
            {
                return HandshakeResult.CreateErrorResult();
            }

            var tcpConnection = (TcpConnection)connection;
            tcpConnection.ActiveEngine = tcpConnection.Engine;
            var challenge = CreateChallenge();
            if (!await connection.SendAsync(this.deviceIdGenerator.GenerateId().Concat(clientChallenge).Concat(challenge).ToArray()).ConfigureAwait(false))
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

        internal static byte[] CreateChallenge()
        {
            return AesGcmKeyGenerator.RandomBytes(ChallengeSize);
        }
    }
}
