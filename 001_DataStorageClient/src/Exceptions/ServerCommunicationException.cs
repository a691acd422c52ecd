using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
    /// <summary>
    ///  Exception that indicates a networking error. 
    /// </summary>
    /// This exception is always thrown if something
    /// goes wrong in the service.
    public class ServerCommunicationException : ServiceException
    {

        /// <summary>
        /// The description of this exception to be displayed to the user
        /// </summary>
        /// <returns>The description for users</returns>
        public override string GetErrorDesciption()
        {
            // User-facing text reported for every communication failure, whatever the inner cause.
            return "The server-based central model could not be accessed because of a network communication error.";
        }

        public ServerCommunicationException(String errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public ServerCommunicationException()  // Standard constructor
        {
        }

        public ServerCommunicationException(string message)  // Standard constructor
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
        protected ServerCommunicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
