/*
 * Exception for a request to a server resource the caller may not access, derived from
 * ServiceException rather than CentralModelException.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using JalranixServers = Autodesk.Revit.RS.Common.ClientServer.DataContract;

namespace DataStorageClient.Exceptions
{
    /// <summary>
    /// Pairs this type with FaultException of UnauthorizedResourceFault from the Authorization data
    /// contracts.
    /// </summary>
    [FaultToExceptionMap(typeof(FaultException<JalranixServers.Authorization.UnauthorizedResourceFault>))]
    public class UnauthorizedResourceException : ServiceException
    {
        #region constructor
        public UnauthorizedResourceException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public UnauthorizedResourceException()
        {
        }

        public UnauthorizedResourceException(string message)
            : base(message)
        {
        }

        protected UnauthorizedResourceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        #endregion

        #region Internal method
        /// <summary>
        /// Returns constant user-facing text for every instance, independent of the message given
        /// to a constructor.
        /// </summary>
        public override string GetErrorDesciption()
        {
            return "You are unauthorized to access this resource on the server.";
        }
        #endregion
    }
}
