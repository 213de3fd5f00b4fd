using FiddlerOrchestra.Connection.Handshake.Performers;

namespace FiddlerOrchestra.Connection.Handshake.PerformerBuilders
{
    /// <summary>
    /// Starts a chain with the basic step (system information); the steps run in the order they
    /// are added. Server and client must add the same steps in the same order.
    /// </summary>
    public class HandshakePerformerBuilder
    {
        private static readonly HandshakePerformerBuilder instance = new HandshakePerformerBuilder();

        private HandshakePerformerBuilder()
        {

        }

        public static HandshakePerformerBuilder Instance
        {
            get
            {
                return instance;
            }
        }

        public ServerHandshakePerformerBuilder BuildServerHandshakePerformer(ISystemInformation systemInformation)
        {
            return new ServerHandshakePerformerBuilder(new BasicServerHandshakePerformer(systemInformation));
        }

        public ClientHandshakePerformerBuilder BuildClientHandshakePerformer(ISystemInformation systemInformation)
        {
            return new ClientHandshakePerformerBuilder(new BasicClientHandshakePerformer(systemInformation));
        }
    }
}
