using System;
using System.Linq;
using System.Runtime.Serialization;

namespace CommandServiceClient.Exceptions
{
    /// <summary>
    /// The exception for predeteminded common exceptions on DataStorageAccessServiceReduced channel
    /// </summary>
    public class ServerCommunicationException : Exception
    {
        /// <summary>
        /// Initialize the class with the specified error message and the innerexception.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The innder exception.</param>
        public ServerCommunicationException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        /// <summary>
        /// Initialize the class
        /// </summary>
        public ServerCommunicationException()
        {
        }

        /// <summary>
        /// Initialize the class with the specified error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerCommunicationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// initialize the class instance from the specified serialization infromatino and the streaming context.
        /// </summary>
        /// <param name="info">The serializatio information.</param>
        /// <param name="context">The streaming context.</param>
        protected ServerCommunicationException(SerializationInfo info, StreamingContext context)
            : base(info, context) 
        {
        }


    }
}
