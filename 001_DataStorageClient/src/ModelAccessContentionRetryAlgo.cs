/*
 * Retry policy that extends PatientOperationRetryAlgo to also retry when the service reports model
 * access contention, leaving every other exception to the base class. Constructors only forward to
 * the base, either with a session token, access description, optional wrapped algorithm and
 * callback wrapper, or by wrapping an existing patient algorithm.
 */
namespace DataStorageClient
{
    using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
    using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
    using DataStorageServices;
    using System;
    using System.ServiceModel;

    internal class ModelAccessContentionRetryAlgo : PatientOperationRetryAlgo
    {
        /// <summary>
        /// Passes null as the wrapped base algorithm.
        /// </summary>
        public ModelAccessContentionRetryAlgo(ServiceModelSessionToken sessionToken, string accessDesc, CentralLockedCallBackWrapper centralLockedCallBackWrapper) : this(sessionToken, accessDesc, null, centralLockedCallBackWrapper)
        {
        }

        public ModelAccessContentionRetryAlgo(ServiceModelSessionToken sessionToken, string accessDesc, IRetryAlgorithm baseRetryAlgo, CentralLockedCallBackWrapper centralLockedCallBackWrapper) : base(sessionToken, accessDesc, baseRetryAlgo, centralLockedCallBackWrapper)
        {
        }

        public ModelAccessContentionRetryAlgo(PatientOperationRetryAlgo innerPatientOperationRetryAlgo) : base(innerPatientOperationRetryAlgo)
        {
        }

        protected override bool shouldRetryForException(Exception e)
        {
            // Matches only a WCF fault whose detail is ModelAccessContentionFault; other faults
            // fall through to the base check.
            if (e is FaultException<ModelAccessContentionFault>)
            {
                return true;
            }
            return base.shouldRetryForException(e);
        }
    }
}
