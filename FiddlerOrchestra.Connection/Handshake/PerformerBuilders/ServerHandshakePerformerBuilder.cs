/*
 * Collects the server's handshake steps in order, the first from the internal constructor and the
 * rest from chained With calls. Build wraps a copy of the list in a composite that runs the steps
 * in turn. The acceptor reuses that one performer for every client, so its AES-GCM step shares one
 * device id generator among all connections.
 */
using FiddlerOrchestra.Connection.Encryption;
using FiddlerOrchestra.Connection.Handshake.Performers;
using System.Collections.Generic;

namespace FiddlerOrchestra.Connection.Handshake.PerformerBuilders
{
    public class ServerHandshakePerformerBuilder
    {
        private readonly List<IHandshakePerformer> steps = new List<IHandshakePerformer>();

        internal ServerHandshakePerformerBuilder(IHandshakePerformer firstStep)
        {
            this.steps.Add(firstStep);
        }

        public ServerHandshakePerformerBuilder WithAesGcmEncryptionHandshake(IDeviceIdGenerator deviceIdGenerator)
        {
            this.steps.Add(new AesGcmServerHandshakePerformer(deviceIdGenerator));
            return this;
        }

        public ServerHandshakePerformerBuilder WithProtocolVersionHandshake()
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
