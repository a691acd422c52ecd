/*
 * HandlePermissionsRelatedException throws this for PermissionsIsReconstructedFault, keeping the
 * fault message and the fault as inner exception. As a ServerPermissionException subclass, it is
 * also caught wherever the base type is.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
    public class ServerPermissionsIsReconstructedException : ServerPermissionException
    {
        public ServerPermissionsIsReconstructedException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public ServerPermissionsIsReconstructedException()
        {
        }

        public ServerPermissionsIsReconstructedException(string message)
            : base(message)
        {
        }

        protected ServerPermissionsIsReconstructedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
