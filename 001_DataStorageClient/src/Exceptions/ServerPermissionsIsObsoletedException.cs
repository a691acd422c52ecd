/*
 * Specializes ServerPermissionException for permissions reported as obsolete; since it derives
 * from that class, any catch of ServerPermissionException also catches this one.
 */
namespace DataStorageClient.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    public class ServerPermissionsIsObsoletedException : ServerPermissionException
    {
        /// <summary>
        /// Keeps the cause as the inner exception, handed unchanged to the base class.
        /// </summary>
        public ServerPermissionsIsObsoletedException(string errMsg, Exception innerException) : base(errMsg, innerException)
        {
        }

        public ServerPermissionsIsObsoletedException()
        {
        }

        public ServerPermissionsIsObsoletedException(string message) : base(message)
        {
        }

        protected ServerPermissionsIsObsoletedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
