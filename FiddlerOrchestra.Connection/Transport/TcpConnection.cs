/*
 * Carries whole messages over one TCP socket, both for handshake steps and for later traffic.
 * HandshakeAsync runs first, and its steps call SendAsync and ReceiveAsync themselves; encryption
 * starts when a step sets ActiveEngine. The status leaves Connected only once, through End, and
 * only a failed handshake rewrites it; after that, sends return false and receives return null.
 * Sends are serialized by a lock but receives are not, so only one receive may be pending at a
 * time.
 */
using FiddlerOrchestra.Connection.Encryption;
using FiddlerOrchestra.Connection.Handshake;
using FiddlerOrchestra.Utilities;
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace FiddlerOrchestra.Connection.Transport
{
    /// <summary>
    /// Every message is one frame: a four-byte big-endian length, then that many bytes. Once the
    /// AES-GCM handshake step sets ActiveEngine, those bytes are the engine's output.
    /// </summary>
    internal class TcpConnection : IConnection
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        /// <summary>
        /// Held for a whole write, so two concurrent sends cannot interleave the bytes of their
        /// frames.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private int status = (int)ConnectionStatus.Connected;

        internal TcpConnection(TcpClient client, IEncryptionEngine engine)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.Engine = engine;
        }

        public ConnectionStatus Status
        {
            get
            {
                return (ConnectionStatus)Volatile.Read(ref this.status);
            }
        }

        public ISystemInformation RemoteSystemInformation { get; internal set; }

        internal IEncryptionEngine Engine { get; private set; }

        /// <summary>
        /// Null until a handshake step sets it; while null, messages travel as given.
        /// </summary>
        internal IEncryptionEngine ActiveEngine { get; set; }

        public async Task<bool> SendAsync(byte[] message)
        {
            await this.sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (this.Status != ConnectionStatus.Connected)
                {
                    return false;
                }

                // Unencrypted, a three-byte message goes out as seven bytes: four of length, then
                // the three.
                var frame = (this.ActiveEngine == null ? message : this.ActiveEngine.Encrypt(message)).PrependWithArrayLength();
                await this.stream.WriteAsync(frame, 0, frame.Length).ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                // A write or encryption failure ends the connection as Dropped, unless it had
                // already ended.
                End(ConnectionStatus.Dropped);
                return false;
            }
            finally
            {
                this.sendLock.Release();
            }
        }

        public async Task<byte[]> ReceiveAsync()
        {
            try
            {
                // Reading the length on its own separates a close between frames, given as null,
                // from a cut inside a frame, which throws.
                var lengthBytes = await ReadAsync(ArrayUtilities.Int32SizeInBytes).ConfigureAwait(false);
                if (lengthBytes == null)
                {
                    // The peer closed between frames.
                    End(ConnectionStatus.Closed);
                    return null;
                }

                // A zero length yields an empty message; a negative one makes the buffer
                // allocation throw, which ends the connection as Dropped.
                var frame = await ReadAsync(lengthBytes.ExtractInteger(0)).ConfigureAwait(false);
                if (frame == null)
                {
                    throw new EndOfStreamException();
                }

                var message = this.ActiveEngine == null ? frame : this.ActiveEngine.Decrypt(frame);
                if (message == null)
                {
                    End(ConnectionStatus.DecryptionFailed);
                }

                // Also null after any end, including one made meanwhile by a send or a close.
                return this.Status == ConnectionStatus.Connected ? message : null;
            }
            catch (Exception)
            {
                End(ConnectionStatus.Dropped);
                return null;
            }
        }

        public Task CloseAsync()
        {
            End(ConnectionStatus.Closed);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Only the first end counts; the socket is closed with it.
        /// </summary>
        internal void End(ConnectionStatus endStatus)
        {
            // Only a Connected status is swapped, so the first reason sticks; a read pending on
            // the closed socket then fails, and its End(Dropped) changes nothing.
            if (Interlocked.CompareExchange(ref this.status, (int)endStatus, (int)ConnectionStatus.Connected) == (int)ConnectionStatus.Connected)
            {
                this.client.Close();
            }
        }

        /// <summary>
        /// Runs the handshake; on failure the connection ends as HandshakeFailed, unless a step
        /// ended it as IncompatibleProtocolVersions.
        /// </summary>
        internal async Task<IConnection> HandshakeAsync(IHandshakePerformer handshakePerformer)
        {
            HandshakeResult result;
            try
            {
                result = await handshakePerformer.PerformHandshake(this).ConfigureAwait(false);
            }
            catch (Exception)
            {
                result = HandshakeResult.CreateErrorResult();
            }

            // The status check catches a step that reported success although the connection ended
            // during it.
            if (!result.HandshakeOk || this.Status != ConnectionStatus.Connected)
            {
                var failure = this.Status == ConnectionStatus.IncompatibleProtocolVersions ? ConnectionStatus.IncompatibleProtocolVersions : ConnectionStatus.HandshakeFailed;
                // Overwrites any other end status, such as Closed or DecryptionFailed.
                Interlocked.Exchange(ref this.status, (int)failure);
                this.client.Close();
            }

            return this;
        }

        /// <summary>
        /// Null if the stream ends before the first byte; throws if it ends later.
        /// </summary>
        private async Task<byte[]> ReadAsync(int count)
        {
            // A count of zero returns an empty buffer without touching the stream.
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = await this.stream.ReadAsync(buffer, offset, count - offset).ConfigureAwait(false);
                if (read == 0)
                {
                    if (offset == 0)
                    {
                        return null;
                    }

                    throw new EndOfStreamException();
                }

                offset += read;
            }

            return buffer;
        }
    }
}
