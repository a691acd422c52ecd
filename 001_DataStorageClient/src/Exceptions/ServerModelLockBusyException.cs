using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
    /// <summary>
    ///  Exception that indicates that a model lock is already taken. 
    /// </summary>
    ///  This exception should always be caught within 
    ///  the service.
    public class ServerModelLockBusyException : ServerModelException
    {
        /// <summary>
        /// A ServerModelException, so handlers for model errors also catch a busy lock.
        /// </summary>
        public ServerModelLockBusyException(String errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public ServerModelLockBusyException()  // Standard constructor
        {
        }

        public ServerModelLockBusyException(string message)  // Standard constructor
            : base(message)
        {
        }

        /// <summary>
        ///  Standard Exception constructor for serialization support.
        ///  This .ctor must be implemented and accessible for all derived 
        ///  Exceptions that implement ISerializable.
        /// </summary>
        /// <remarks
        ///  On serialization (vital for remoting ), the type of exception is
        ///  preserved.  This .ctor guarantees that an exception retains it's
        ///  full state across the wire.
        /// </remarks>
        protected ServerModelLockBusyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

    }

}
