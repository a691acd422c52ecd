/*
 * Client exception for a missing central model, tagged with the WCF fault type it corresponds to.
 * The constructors only forward to CentralModelException, and the protected one supports
 * serialization.
 */
using System;
using System.ServiceModel;
using System.Runtime.Serialization;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace DataStorageClient.Exceptions
{
    [FaultToExceptionMap(typeof(FaultException<ModelMissingFault>))]

    public class CentralModelMissingException : CentralModelException
    {
        public CentralModelMissingException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        {
        }

        public CentralModelMissingException()
        {
        }

        public CentralModelMissingException(string message)
            : base(message)
        {
        }

        protected CentralModelMissingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Returns fixed text, whatever message the exception was built with.
        /// </summary>
        public override string GetErrorDesciption()
        {
            return "The central model is missing.";
        }
    }
}
