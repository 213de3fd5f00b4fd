/*
 * Result of starting an acceptor: a success flag and a message, set once by an internal
 * constructor.
 */
namespace FiddlerOrchestra.Connection
{
    public class AcceptorStartResult
    {
        internal AcceptorStartResult(bool isSuccessful, string message)
        {
            this.IsSuccessful = isSuccessful;
            this.Message = message;
        }

        public bool IsSuccessful { get; private set; }

        public string Message { get; private set; }
    }
}
