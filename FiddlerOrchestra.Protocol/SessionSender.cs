/*
 * Sends packed request and response messages through one queue that is drained by a single
 * background worker, so messages reach the connection one at a time in the order they were queued.
 * The worker is started by the first call to Send. Requests also record the smallest session id
 * sent so far. A response is queued only when its session id is at least that value, so none is
 * sent before a request with an equal or lower id has been queued.
 */
using FiddlerOrchestra.Connection;
using System.Collections.Concurrent;
using System.Threading;

namespace FiddlerOrchestra.Protocol
{
    public class SessionSender
    {
        private IConnection connection;
        private BlockingCollection<byte[]> sendQueue;
        private bool isSynchronousSenderStarted;
        private object synchronousSenderStartLocker;
        /// <summary>
        /// Smallest session id among requests passed to SendRequest; null until the first one, and
        /// guarded by firstSentRequestIdLocker.
        /// </summary>
        private int? firstSentRequestId;
        private ReaderWriterLockSlim firstSentRequestIdLocker;

        public SessionSender(IConnection connection)
        {
            this.connection = connection;
            this.sendQueue = new BlockingCollection<byte[]>();
            this.isSynchronousSenderStarted = false;
            this.synchronousSenderStartLocker = new object();
            this.firstSentRequestId = null;
            this.firstSentRequestIdLocker = new ReaderWriterLockSlim();
        }

        public void SendRequest(int sessionId, byte[] requestHeaders, byte[] requestBody)
        {
            var message = FiddlerOrchestraProtocol.Instance.PackRequest(sessionId, requestHeaders, requestBody);
            Send(message);

            // The first check takes only the shared read lock, so concurrent senders don't block
            // each other when the stored id is already lower.
            bool shouldUpdateFirstSentRequestId = false;
            firstSentRequestIdLocker.EnterReadLock();
            try
            {
                shouldUpdateFirstSentRequestId = ShouldUpdateFirstSentRequestId(sessionId);
            }
            finally
            {
                firstSentRequestIdLocker.ExitReadLock();
            }

            if (shouldUpdateFirstSentRequestId)
            {
                firstSentRequestIdLocker.EnterWriteLock();
                try
                {
                    // Checked again under the write lock because another thread may have stored a
                    // lower id in the meantime. Example: stored 10, threads with 7 and 5 both pass
                    // the read check, and whichever writes second still leaves 5.
                    if (ShouldUpdateFirstSentRequestId(sessionId))
                    {
                        firstSentRequestId = sessionId;
                    }
                }
                finally
                {
                    firstSentRequestIdLocker.ExitWriteLock();
                }
            }
        }

        public void SendResponse(int sessionId, byte[] responseHeaders, byte[] responseBody)
        {
            bool shouldSend = false;
            firstSentRequestIdLocker.EnterReadLock();
            try
            {
                // Responses that arrive before any request, or whose id is below the first sent
                // request, are dropped rather than queued.
                shouldSend = firstSentRequestId != null && sessionId >= firstSentRequestId;
            }
            finally
            {
                firstSentRequestIdLocker.ExitReadLock();
            }

            if (shouldSend)
            {
                var message = FiddlerOrchestraProtocol.Instance.PackResponse(sessionId, responseHeaders, responseBody);
                Send(message);
            }
        }

        private void Send(byte[] buffer)
        {
            // The unlocked test skips the lock once the worker runs; the locked test makes sure
            // only one worker starts when several threads send first.
            if (!isSynchronousSenderStarted)
            {
                lock (synchronousSenderStartLocker)
                {
                    if (!isSynchronousSenderStarted)
                    {
                        StartSynchronousSender();
                    }
                }
            }

            sendQueue.Add(buffer);
        }

        private bool ShouldUpdateFirstSentRequestId(int sessionId)
        {
            return firstSentRequestId == null || sessionId < firstSentRequestId;
        }

        private void StartSynchronousSender()
        {
            isSynchronousSenderStarted = true;
            ThreadPool.QueueUserWorkItem(async state =>
            {
                byte[] buffer;
                do
                {
                    // Take blocks until an item is queued. The worker stops when the connection is
                    // not Connected or SendAsync returns false, and since the flag is never
                    // cleared here, later Send calls only enqueue.
                    buffer = sendQueue.Take();
                    if (connection.Status != ConnectionStatus.Connected)
                    {
                        return;
                    }
                }
                while (await connection.SendAsync(buffer));
            });
        }
    }
}
