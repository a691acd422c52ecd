using System;
using System.Runtime.Serialization;

namespace CommandServiceClient.Exceptions
{
    /// <summary>
    /// Exception thrown when unrecoverable data issues are encountered.
    /// </summary>
    public class ServerDataException : Exception
    {
        /// <summary>
        /// Intializes a new instance of the ServerDataException class.
        /// </summary>
        public ServerDataException(string errMsg, Exception innerException) : base(errMsg, innerException)
        {
        }

        /// <summary>
        /// Intializes a new instance of the ServerDataException class.
        /// </summary>
        public ServerDataException() : base() { }

        /// <summary>
        /// Intializes a new instance of the ServerDataException class.
        /// </summary>
        public ServerDataException(string message) : base(message) { }

        /// <summary>
        /// Intializes a new instance of the ServerDataException class.
        /// </summary>
        protected ServerDataException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
