using System;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// This exception will be used for showing errors encountered when using the application
    /// </summary>
    public class GenericLTSRAssistantException : Exception
    {
        /// <summary>
        /// Without a message, Message falls back to the framework's default text.
        /// </summary>
        public GenericLTSRAssistantException() { }

        public GenericLTSRAssistantException(string message)
            : base(message) { }

        /// <summary>
        /// Keeps the cause as InnerException, which preserves its stack trace.
        /// </summary>
        public GenericLTSRAssistantException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
