/*
 * Accepts TCP clients for the server side. Start opens the listener and a background loop. Each
 * client's handshake runs as its own task, which queues the finished connection and releases one
 * permit on acceptedCount; AcceptAsync waits on that permit before dequeuing. When the loop ends
 * it releases one extra permit, which every waiting caller passes on, so all of them get null.
 * Connections whose handshake failed are queued as well, already ended, so callers check Status.
 */
using FiddlerOrchestra.Connection.Encryption;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection.Transport
{
    /// <summary>
    /// Listens on every interface. Handshakes run side by side, so a slow client holds up no
    /// other; AcceptAsync hands out connections in the order their handshakes end.
    /// </summary>
    internal class TcpConnectionAcceptor : IConnectionAcceptor
    {
        private readonly TcpListener listener;
        private readonly IEncryptionEngine encryptionEngine;
        private readonly IHandshakePerformer handshakePerformer;
        private readonly ConcurrentQueue<IConnection> accepted = new ConcurrentQueue<IConnection>();
        private readonly SemaphoreSlim acceptedCount = new SemaphoreSlim(0);
        /// <summary>
        /// Already complete before Start, so TryStopAsync on an acceptor that never started awaits
        /// nothing.
        /// </summary>
        private Task acceptLoop = Task.FromResult(true);

        internal TcpConnectionAcceptor(int port, IEncryptionEngine encryptionEngine, IHandshakePerformer handshakePerformer)
        {
            this.listener = new TcpListener(IPAddress.Any, port);
            this.encryptionEngine = encryptionEngine;
            this.handshakePerformer = handshakePerformer;
        }

        public AcceptorStartResult Start()
        {
            try
            {
                this.listener.Start();
            }
            catch (SocketException e)
            {
                // Only socket errors, such as a port already in use, become a failed result; other
                // exceptions propagate.
                return new AcceptorStartResult(false, e.Message);
            }

            this.acceptLoop = AcceptLoopAsync();
            // The port is read back from the listener, so asking for port 0 reports the port
            // actually bound.
            return new AcceptorStartResult(true, string.Format("Listening on port {0}", ((IPEndPoint)this.listener.LocalEndpoint).Port));
        }

        public async Task<IConnection> AcceptAsync()
        {
            await this.acceptedCount.WaitAsync().ConfigureAwait(false);
            IConnection connection;
            // A handshake that finishes after the stop can still be queued and handed out here.
            if (this.accepted.TryDequeue(out connection))
            {
                return connection;
            }

            // Stopped: pass the signal on to the next caller.
            this.acceptedCount.Release();
            return null;
        }

        public async Task<bool> TryStopAsync()
        {
            try
            {
                this.listener.Stop();
                // Waits only for the loop, not for handshakes still running.
                await this.acceptLoop.ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await this.listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Stopped (or the listener broke): AcceptAsync now gives null.
                    this.acceptedCount.Release();
                    return;
                }

                // Not awaited, so the next client is accepted at once; the task handles its own
                // exceptions.
                var ignored = HandshakeAndQueueAsync(client);
            }
        }

        private async Task HandshakeAndQueueAsync(TcpClient client)
        {
            try
            {
                this.accepted.Enqueue(await new TcpConnection(client, this.encryptionEngine).HandshakeAsync(this.handshakePerformer).ConfigureAwait(false));
                this.acceptedCount.Release();
            }
            catch (Exception)
            {
                // Nothing is queued or released when building or handshaking throws, so permits
                // and queue stay matched.
                client.Close();
            }
        }
    }
}
