/*
 * Exception for an invalid model data access token, with the four standard exception constructors.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using JalranixServers = Autodesk.Revit.RS.Common.ClientServer.DataContract;
using ModelAccess = Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;

namespace DataStorageClient.Exceptions
{
    /// <summary>
    /// Pairs this type with FaultException of ModelDataAccessTokenInvalidFault. Unlike its sibling
    /// central model exceptions, it does not override GetErrorDesciption, so its description comes
    /// from CentralModelException.
    /// </summary>
    [FaultToExceptionMap(typeof(FaultException<ModelAccess.ModelDataAccessTokenInvalidFault>))]
    public class CentralModelDataAccessTokenInvalidException : CentralModelException
    {
        #region constructor

        public CentralModelDataAccessTokenInvalidException(string errMsg, Exception innerException)
          : base(errMsg, innerException)
        {
        }

        public CentralModelDataAccessTokenInvalidException()
        {
        }

        public CentralModelDataAccessTokenInvalidException(string message)
          : base(message)
        {
        }

        /// <summary>
        /// Serialization constructor for rebuilding the exception from SerializationInfo.
        /// </summary>
        protected CentralModelDataAccessTokenInvalidException(SerializationInfo info, StreamingContext context)
          : base(info, context)
        {
        }
        #endregion
    }
}
