/*
 * Client-side exception for a server that is low on disk space. Its FaultToExceptionMap attribute
 * pairs it with FaultException<ServerLowDiskSpaceFault>, so ServiceException's fault map can
 * rethrow that fault as this type.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.System;

namespace DataStorageClient.Exceptions
{
    [FaultToExceptionMap(typeof(FaultException<ServerLowDiskSpaceFault>))]
    public class ServerLowDiskSpaceException : ServiceException
    {
        public ServerLowDiskSpaceException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {

        }

        public ServerLowDiskSpaceException()
        {

        }

        public ServerLowDiskSpaceException(string message) : base(message) { }

        protected ServerLowDiskSpaceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Replaces the base class's generic server-error text with a low-disk-space message for
        /// the user.
        /// </summary>
        public override string GetErrorDesciption()
        {
            return "The disk space is running low on server, please contact the server administrator.";
        }
    }
}
