namespace ZalriVia
{
    /// Represents ZalriVia errors.
    public class ZalriViaException : System.Exception
    {
        /// The ZalriVia specific cause of exception.
        public readonly string Message;
        /// Constructs an exception object.
        public ZalriViaException(string message)
            : base(message)
        {
            // This field hides Exception.Message, which holds the same text.
            Message = message;
        }
    }
}
