using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection.Handshake.Performers
{
    /// <summary>
    /// Runs the steps in order and stops at the first failure. A success carries the first step's
    /// result (the basic step's session id).
    /// </summary>
    internal class CompositeHandshakePerformer : IHandshakePerformer
    {
        private readonly IHandshakePerformer[] steps;

        internal CompositeHandshakePerformer(params IHandshakePerformer[] steps)
        {
            this.steps = steps;
        }

        public async Task<HandshakeResult> PerformHandshake(IConnection connection)
        {
            HandshakeResult firstResult = null;
            foreach (var step in this.steps)
            {
                var result = await step.PerformHandshake(connection).ConfigureAwait(false);
                if (!result.HandshakeOk)
                {
                    return result;
                }

                firstResult = firstResult ?? result;
            }

            return firstResult ?? HandshakeResult.CreateErrorResult();
        }
    }
}
