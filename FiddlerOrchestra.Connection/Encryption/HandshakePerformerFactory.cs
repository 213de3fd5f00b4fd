/*
 * Hands out handshake performers from one shared factory object, so callers choose a basic or
 * AES-GCM variant for the server or client side without constructing the performer types
 * themselves.
 */
using FiddlerOrchestra.Connection.Handshake.Performers;
using System;

namespace FiddlerOrchestra.Connection.Encryption
{
    public class HandshakePerformerFactory
    {
        /// <summary>
        /// Created on the first read of Instance and then reused for every later read.
        /// </summary>
        private static HandshakePerformerFactory instance;

        private HandshakePerformerFactory()
        {

        }

        public static HandshakePerformerFactory Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new HandshakePerformerFactory();
                }

                return instance;
            }
        }

        public IHandshakePerformer CreateBasicServerHandshakePerformer()
        {
            return new BasicServerHandshakePerformer();
        }

        public IHandshakePerformer CreateBasicClientHandshakePerformer()
        {
            return new BasicClientHandshakePerformer();
        }

        public IHandshakePerformer CreateAesGcmServerHandshakePerformer(IDeviceIdGenerator deviceIdGenerator)
        {
            return new AesGcmServerHandshakePerformer(deviceIdGenerator);
        }

        public IHandshakePerformer CreateAesGcmClientHandshakePerformer(IEncryptionEngine encryptionEngine)
        {
            // The client AES-GCM performer needs the narrower engine interface, so a general
            // engine that lacks it is rejected here instead of being passed on.
            if (encryptionEngine is IAesGcmEncryptionEngine)
            {
                return new AesGcmClientHandshakePerformer(encryptionEngine as IAesGcmEncryptionEngine);
            }
            else
            {
                // A null engine also fails the type check above and ends up here.
                throw new ArgumentException(
                    string.Format("The supplied {0} is not AES-GCM encryption engine.", encryptionEngine));
            }
        }
    }
}
