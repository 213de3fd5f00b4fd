/*
 * Carries the outcome of a handshake as a success flag, a session id and a message; values are set
 * only through the two static factory methods, since every constructor and setter is private.
 */
using System;

namespace FiddlerOrchestra.Connection
{
    public class HandshakeResult
    {
        private bool handshakeOk;
        private Guid sessionId;
        private string completionMessageOrErrorDescription;

        /// <summary>
        /// Used only for error results, so the fields keep their defaults: HandshakeOk is false,
        /// SessionId is Guid.Empty and the message is null.
        /// </summary>
        private HandshakeResult()
        {

        }

        /// <summary>
        /// Any result built through this constructor counts as successful, because the flag is set
        /// here and never taken as a parameter.
        /// </summary>
        private HandshakeResult(Guid sessionId, string completionMessageOrErrorDescription)
        {
            this.HandshakeOk = true;
            this.SessionId = sessionId;
            this.CompletionMessageOrErrorDescription = completionMessageOrErrorDescription;
        }

        internal bool HandshakeOk
        {
            get
            {
                return this.handshakeOk;
            }

            private set
            {
                this.handshakeOk = value;
            }
        }

        internal Guid SessionId
        {
            get
            {
                return this.sessionId;
            }

            private set
            {
                this.sessionId = value;
            }
        }

        internal string CompletionMessageOrErrorDescription
        {
            get
            {
                return this.completionMessageOrErrorDescription;
            }

            private set
            {
                this.completionMessageOrErrorDescription = value;
            }
        }

        internal static HandshakeResult FromSussessfulResult(Guid sessionId, string completionMessageOrErrorDescription)
        {
            return new HandshakeResult(sessionId, completionMessageOrErrorDescription);
        }

        /// <summary>
        /// Returns a result with no error description, so callers can only test HandshakeOk.
        /// </summary>
        internal static HandshakeResult CreateErrorResult()
        {
            return new HandshakeResult();
        }
    }
}
