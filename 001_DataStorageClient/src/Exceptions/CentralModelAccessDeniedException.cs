/*
 * Exception for a central model whose access was refused. It follows the pattern of the other
 * central model exceptions: four standard constructors, a fault mapping and a fixed description.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using JalranixServers = Autodesk.Revit.RS.Common.ClientServer.DataContract;
using ModelAccess = Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;

namespace DataStorageClient.Exceptions
{
    /// <summary>
    /// Pairs this type with FaultException of ModelAccessDeniedFault from the ModelAccess data
    /// contracts.
    /// </summary>
    [FaultToExceptionMap(typeof(FaultException<ModelAccess.ModelAccessDeniedFault>))]
    public class CentralModelAccessDeniedException : CentralModelException
    {
        #region constructor

        public CentralModelAccessDeniedException(string errMsg, Exception innerException)
          : base(errMsg, innerException)
        {
        }

        public CentralModelAccessDeniedException()
        {
        }

        public CentralModelAccessDeniedException(string message)
          : base(message)
        {
        }

        protected CentralModelAccessDeniedException(SerializationInfo info, StreamingContext context)
          : base(info, context)
        {
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Returns the same constant text for every instance, whatever message was given to a
        /// constructor.
        /// </summary>
        public override string GetErrorDesciption()
        {
            return "Access to the central model was denied. A possible reason is because the model was under maintenance.";
        }
        #endregion
    }
}
