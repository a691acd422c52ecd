using System;
using System.Runtime.Serialization;

namespace CommandServiceClient.Exceptions
{
    /// <summary>
    /// Exception thrown when a server model is expected and not found.
    /// </summary>
    public class ServerModelMissingException : Exception
    {
        /// <summary>
        /// Intializes a new instance of the ServerModelMissingException class.
        /// </summary>
        public ServerModelMissingException(string errMsg, Exception innerException) : base(errMsg, innerException)
        {
        }

        /// <summary>
        /// Intializes a new instance of the ServerModelMissingException class.
        /// </summary>
        public ServerModelMissingException() : base() { }

        /// <summary>
        /// Intializes a new instance of the ServerModelMissingException class.
        /// </summary>
        public ServerModelMissingException(string message) : base(message) { }

        /// <summary>
        /// Intializes a new instance of the ServerModelMissingException class.
        /// </summary>
        protected ServerModelMissingException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
