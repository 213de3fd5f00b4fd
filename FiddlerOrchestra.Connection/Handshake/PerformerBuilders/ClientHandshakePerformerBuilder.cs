/*
 * Collects the client's handshake steps in order. The internal constructor supplies the first
 * step, and each With method appends one and returns the builder. Build wraps a copy of the list
 * in a composite that runs the steps in turn. Client and server must add matching steps in the
 * same order, since each send pairs with the peer step's receive.
 */
using FiddlerOrchestra.Connection.Encryption;
using FiddlerOrchestra.Connection.Handshake.Performers;
using System.Collections.Generic;

namespace FiddlerOrchestra.Connection.Handshake.PerformerBuilders
{
    public class ClientHandshakePerformerBuilder
    {
        private readonly List<IHandshakePerformer> steps = new List<IHandshakePerformer>();

        internal ClientHandshakePerformerBuilder(IHandshakePerformer firstStep)
        {
            this.steps.Add(firstStep);
        }

        public ClientHandshakePerformerBuilder WithAesGcmEncryptionHandshake(IAesGcmEncryptionEngine encryptionEngine)
        {
            this.steps.Add(new AesGcmClientHandshakePerformer(encryptionEngine));
            return this;
        }

        public ClientHandshakePerformerBuilder WithProtocolVersionHandshake()
        {
            this.steps.Add(new ProtocolVersionHandshakePerformer());
            return this;
        }

        public IHandshakePerformer Build()
        {
            return new CompositeHandshakePerformer(this.steps.ToArray());
        }
    }
}
