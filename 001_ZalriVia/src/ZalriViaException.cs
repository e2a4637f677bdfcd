namespace ZalriVia
{
    /// Represents ZalriVia errors.
    public class ZalriViaException : System.Exception
    {
        /// The ZalriVia specific cause of exception.
        public readonly string Message;
        /// Constructs an exception object.
        public ZalriViaException(string message)
        {
            // This field hides Exception.Message. The base Message keeps its default text, so
            // callers must read the field through this type.
            Message = message;
        }
    }
}
