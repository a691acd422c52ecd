/*
 * Defines an exception, derived from CentralModelException, that is paired with the service fault
 * for an expired model data access token.
 */
namespace DataStorageClient.Exceptions
{
    using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
    using System;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// The attribute pairs this type with FaultException&lt;ModelDataAccessTokenExpiredFault&gt;;
    /// the pairing is recorded only as metadata on the class.
    /// </summary>
    [FaultToExceptionMap(typeof(FaultException<ModelDataAccessTokenExpiredFault>))]
    public class CentralModelDataAccessTokenExpiredException : CentralModelException
    {
        public CentralModelDataAccessTokenExpiredException(string errMsg, Exception innerException) : base(errMsg, innerException)
        {
        }

        public CentralModelDataAccessTokenExpiredException()
        {
        }

        public CentralModelDataAccessTokenExpiredException(string message) : base(message)
        {
        }

        /// <summary>
        /// Serialization constructor that rebuilds the exception from SerializationInfo.
        /// </summary>
        protected CentralModelDataAccessTokenExpiredException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
