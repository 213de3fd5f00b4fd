/*
 * Checks that SessionSender drops a response whose session number is below that of the first
 * request it sent. A fake connection keeps each outgoing message in a blocking queue, and the
 * queue is then read back in order with the protocol's parsers.
 */
using FiddlerOrchestra.Connection.Handshake;
using FiddlerOrchestra.Protocol;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Xunit;

namespace FiddlerOrchestra.Connection.Tests
{
    public class SessionSenderTests
    {
        /// <summary>
        /// Fake IConnection that always reports Connected, never receives anything and accepts
        /// every send, keeping each message so the test can inspect what the sender wrote.
        /// </summary>
        private sealed class RecordingConnection : IConnection
        {
            public readonly BlockingCollection<byte[]> Sent = new BlockingCollection<byte[]>();

            public ConnectionStatus Status => ConnectionStatus.Connected;

            public ISystemInformation RemoteSystemInformation => null;

            public Task<bool> SendAsync(byte[] message)
            {
                Sent.Add(message);
                return Task.FromResult(true);
            }

            public Task<byte[]> ReceiveAsync() => Task.FromResult<byte[]>(null);

            public Task CloseAsync() => Task.CompletedTask;
        }

        [Fact]
        public void NoResponseIsSentForASessionBelowTheFirstSentRequest()
        {
            var connection = new RecordingConnection();
            var sender = new SessionSender(connection);

            // Request 5 goes first, so the response for session 3 falls below it and only the
            // response for 5 should follow the request.
            sender.SendRequest(5, new byte[] { 1 }, new byte[0]);
            sender.SendResponse(3, new byte[] { 2 }, new byte[0]);
            sender.SendResponse(5, new byte[] { 3 }, new byte[0]);

            // The sender keeps order, so a response for session 3 would come second.
            var protocol = FiddlerOrchestraProtocol.Instance;
            // Each take waits up to five seconds, so messages written after the calls return are
            // still caught; a timeout fails the assertion.
            Assert.True(connection.Sent.TryTake(out var first, 5000));
            Assert.True(connection.Sent.TryTake(out var second, 5000));
            Assert.Equal(MessageType.Request, protocol.GetMessageType(first));
            Assert.Equal(5, protocol.UnpackResponse(second).Item1);
        }
    }
}
