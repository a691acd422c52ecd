/*
 * Base exception for server permission failures, deriving directly from Exception so one catch
 * clause can handle it and its subclasses.
 */
namespace DataStorageClient.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    public class ServerPermissionException : Exception
    {
        public ServerPermissionException(string errMsg, Exception innerException) : base(errMsg, innerException)
        {
        }

        public ServerPermissionException()
        {
        }

        public ServerPermissionException(string message) : base(message)
        {
        }

        /// <summary>
        /// Restores the exception from serialized data.
        /// </summary>
        protected ServerPermissionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
