/*
 * Exception for a central model that another client is accessing, with the four standard exception
 * constructors and a fixed description.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using JalranixServers = Autodesk.Revit.RS.Common.ClientServer.DataContract;

namespace DataStorageClient.Exceptions
{
    /// <summary>
    /// Pairs this type with the WCF fault type FaultException of ModelAccessContentionFault.
    /// </summary>
    [FaultToExceptionMap(typeof(FaultException<JalranixServers.ModelAccess.ModelAccessContentionFault>))]
    public class CentralModelAccessContentionException : CentralModelException
    {
        #region constructor
        public CentralModelAccessContentionException(string errMsg, Exception innerException)
          : base(errMsg, innerException)
        {
        }

        public CentralModelAccessContentionException()
        {
        }

        public CentralModelAccessContentionException(string message)
          : base(message)
        {
        }

        protected CentralModelAccessContentionException(SerializationInfo info, StreamingContext context)
          : base(info, context)
        {
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Overrides the base description with constant text, ignoring any message or inner
        /// exception given to a constructor.
        /// </summary>
        public override string GetErrorDesciption()
        {
            return "The central model is being accessed by another client.";
        }
        #endregion
    }
}
