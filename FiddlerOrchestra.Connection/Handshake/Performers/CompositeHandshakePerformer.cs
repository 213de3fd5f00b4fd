/*
 * Chains handshake steps into one step: each step runs on the same connection only after the one
 * before it succeeded, and the last step's result is returned.
 */
using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection.Handshake.Performers
{
    /// <summary>
    /// Runs the steps in order and stops at the first failure.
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
            // Starting from an error result makes an empty step list count as a failed handshake.
            var result = HandshakeResult.CreateErrorResult();
            foreach (var step in this.steps)
            {
                result = await step.PerformHandshake(connection).ConfigureAwait(false);
                if (!result.HandshakeOk)
                {
                    return result;
                }
            }

            return result;
        }
    }
}
