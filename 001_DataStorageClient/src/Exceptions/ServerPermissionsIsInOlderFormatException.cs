/*
 * Thrown by HandlePermissionsRelatedException for PermissionsIsInOlderFormatFault, with the
 * fault's message and the fault as inner exception. Because it derives from
 * ServerPermissionException, handlers of the base type catch it too.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
    public class ServerPermissionsIsInOlderFormatException : ServerPermissionException
    {
        public ServerPermissionsIsInOlderFormatException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public ServerPermissionsIsInOlderFormatException()
        {
        }

        public ServerPermissionsIsInOlderFormatException(string message)
            : base(message)
        {
        }

        protected ServerPermissionsIsInOlderFormatException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
