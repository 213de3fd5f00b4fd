/*
 * Encodes and decodes byte messages made of a one-byte MessageType tag followed by a payload that
 * depends on the tag. Session messages carry a length-prefixed request followed by a response that
 * fills the rest of the array. Request and Response messages carry a session id, a length-prefixed
 * header block and a body that fills the rest. Each Pack method has an Unpack counterpart that
 * checks the tag and the lengths before copying the parts into new arrays. Callers reach the
 * methods through the shared Instance, because the constructor is private.
 */
using FiddlerOrchestra.Utilities;
using System;

namespace FiddlerOrchestra.Protocol
{
    /// <summary>
    /// Stored as the first byte of every packed message; the values follow declaration order, so
    /// Session is 0, Request 1 and Response 2.
    /// </summary>
    public enum MessageType : byte
    {
        Session,
        Request,
        Response
    }

    public class FiddlerOrchestraProtocol
    {
        private static FiddlerOrchestraProtocol instance;

        private FiddlerOrchestraProtocol()
        {

        }

        /// <summary>
        /// Created on first access and returned again on every later access.
        /// </summary>
        public static FiddlerOrchestraProtocol Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new FiddlerOrchestraProtocol();
                }

                return instance;
            }
        }

        /// <summary>
        /// Reads only the tag byte, so an empty array throws, and any other byte value is cast
        /// without checking that it names a member.
        /// </summary>
        public MessageType GetMessageType(byte[] message)
        {
            return (MessageType)message[0];
        }

        /// <summary>
        /// Layout is tag, then the request as produced by PrependWithArrayLength, then the response
        /// with no length of its own, which is why UnpackSession treats everything after the
        /// request as the response.
        /// </summary>
        public byte[] PackSession(byte[] request, byte[] response)
        {
            var prependedRequest = request.PrependWithArrayLength();
            var messageSession = new byte[1 + prependedRequest.Length + response.Length];
            messageSession[0] = (byte)MessageType.Session;
            Array.Copy(prependedRequest, 0, messageSession, 1, prependedRequest.Length);
            Array.Copy(response, 0, messageSession, 1 + prependedRequest.Length, response.Length);
            return messageSession;
        }

        public Tuple<byte[], byte[]> UnpackSession(byte[] message)
        {
            if (GetMessageType(message) != MessageType.Session)
            {
                throw new ArgumentException("The provided message does not contain Session");
            }

            // Makes sure the length field can be read before ExtractInteger is called at offset 1.
            if (message.Length < 1 + ArrayUtilities.Int32SizeInBytes)
            {
                throw new ArgumentException("The provided message is too short to contain Session");
            }

            var requestLength = message.ExtractInteger(1);
            // Rejects negative lengths and lengths longer than the bytes that follow the field, so
            // both copies below stay in bounds.
            if (requestLength < 0 || requestLength > message.Length - 1 - ArrayUtilities.Int32SizeInBytes)
            {
                throw new ArgumentException("The provided message contains an invalid request length");
            }

            var request = new byte[requestLength];
            // Example with an Int32 size of 4: a 20-byte message whose length field says 5 gives a
            // request at offsets 5 to 9 and a response of 20 - 5 - 4 - 1 = 10 bytes at offsets 10
            // to 19.
            var response = new byte[message.Length - requestLength - ArrayUtilities.Int32SizeInBytes - 1];
            Array.Copy(message, 1 + ArrayUtilities.Int32SizeInBytes, request, destinationIndex: 0, length: requestLength);
            Array.Copy(message, 1 + ArrayUtilities.Int32SizeInBytes + requestLength, response, destinationIndex: 0, length: response.Length);

            return new Tuple<byte[], byte[]>(request, response);
        }

        public byte[] PackRequest(int sessionId, byte[] requestHeaders, byte[] requestBody)
        {
            return PackHttpMessage(MessageType.Request, sessionId, requestHeaders, requestBody);
        }

        public Tuple<int, byte[], byte[]> UnpackRequest(byte[] message)
        {
            return UnpackHttpMessage(MessageType.Request, message);
        }

        public byte[] PackResponse(int sessionId, byte[] responseHeaders, byte[] responseBody)
        {
            return PackHttpMessage(MessageType.Response, sessionId, responseHeaders, responseBody);
        }

        public Tuple<int, byte[], byte[]> UnpackResponse(byte[] message)
        {
            return UnpackHttpMessage(MessageType.Response, message);
        }

        /// <summary>
        /// Layout is tag, session id, then the headers with their length prefix, then the body
        /// filling the rest; Request and Response messages differ only in the tag.
        /// </summary>
        private byte[] PackHttpMessage(MessageType messageType, int sessionId, byte[] headers, byte[] body)
        {
            var messageWithHeadersLength = headers.PrependWithArrayLength();
            var message = new byte[1 + ArrayUtilities.Int32SizeInBytes + messageWithHeadersLength.Length + body.Length];
            message[0] = (byte)messageType;
            var sessionIdData = ArrayUtilities.GetBytes(sessionId);
            Array.Copy(sessionIdData, 0, message, 1, sessionIdData.Length);
            Array.Copy(messageWithHeadersLength, 0, message, 1 + ArrayUtilities.Int32SizeInBytes, messageWithHeadersLength.Length);
            Array.Copy(body, 0, message, 1 + ArrayUtilities.Int32SizeInBytes + messageWithHeadersLength.Length, body.Length);
            return message;
        }

        public Tuple<int, byte[], byte[]> UnpackHttpMessage(MessageType messageType, byte[] message)
        {
            if (GetMessageType(message) != messageType)
            {
                throw new ArgumentException($"The provided {nameof(message)} does not contain {messageType}");
            }

            // Offset where the headers begin, after the tag, the session id and the headers length
            // field.
            var messageDataIndex = 1 + ArrayUtilities.Int32SizeInBytes + ArrayUtilities.Int32SizeInBytes;
            if (message.Length < messageDataIndex)
            {
                throw new ArgumentException($"The provided {nameof(message)} is too short to contain {messageType}");
            }

            var sessionId = message.ExtractInteger(1);
            var headersLength = message.ExtractInteger(1 + ArrayUtilities.Int32SizeInBytes);
            // A headers length equal to the remaining bytes is accepted and leaves an empty body.
            if (headersLength < 0 || headersLength > message.Length - messageDataIndex)
            {
                throw new ArgumentException($"The provided {nameof(message)} contains an invalid headers length");
            }

            var messageHeaders = new byte[headersLength];
            // Example with an Int32 size of 4: headers start at 9, so a 30-byte message with
            // headersLength 6 yields headers at 9 to 14 and a 30 - 6 - 9 = 15 byte body at 15 to
            // 29.
            var messageBody = new byte[message.Length - headersLength - messageDataIndex];
            Array.Copy(message, messageDataIndex, messageHeaders, destinationIndex: 0, length: headersLength);
            Array.Copy(message, messageDataIndex + headersLength, messageBody, destinationIndex: 0, length: messageBody.Length);
            return new Tuple<int, byte[], byte[]>(sessionId, messageHeaders, messageBody);
        }
    }
}
