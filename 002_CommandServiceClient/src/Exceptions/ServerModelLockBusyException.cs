using System;
using System.Runtime.Serialization;

namespace CommandServiceClient.Exceptions
{
    /// <summary>
    /// The exception for predeteminded common exceptions on DataStorageAccessServiceReduced channel
    /// </summary>
    public class ServerModelLockBusyException : Exception
    {
        /// <summary>
        /// Initialize the class with the specified error message and the innerexception.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The innder exception.</param>
        public ServerModelLockBusyException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        /// <summary>
        /// Initialize the class
        /// </summary>
        public ServerModelLockBusyException()
        {
        }

        /// <summary>
        /// Initialize the class with the specified error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerModelLockBusyException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// initialize the class instance from the specified serialization infromatino and the streaming context.
        /// </summary>
        /// <param name="info">The serializatio information.</param>
        /// <param name="context">The streaming context.</param>
        protected ServerModelLockBusyException(SerializationInfo info, StreamingContext context)
            : base(info, context) 
        {
        }


    }
}
