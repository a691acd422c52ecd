/*
 * Retry policy that extends PatientOperationRetryAlgo to also retry exceptions that
 * DataStorageExceptionHandlerUtility classifies as model-lock busy. Its token-based constructors
 * pass no callback wrapper to the base.
 */
namespace DataStorageClient
{
    using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
    using DataStorageServices;
    using System;

    internal class ModelLockBusyRetryAlgo : PatientOperationRetryAlgo
    {
        public ModelLockBusyRetryAlgo(ServiceModelSessionToken sessionToken, string accessDescription)
            : this(sessionToken, accessDescription, null)
        {
        }

        public ModelLockBusyRetryAlgo(ServiceModelSessionToken sessionToken, string accessDescription, IRetryAlgorithm baseRetryAlgo)
            : base(sessionToken, accessDescription, baseRetryAlgo, null)
        {
        }

        public ModelLockBusyRetryAlgo(PatientOperationRetryAlgo innerPatientOperationRetryAlgo)
            : base(innerPatientOperationRetryAlgo)
        {
        }

        protected override bool shouldRetryForException(Exception e)
        {
            // Checked before the base rules, so a lock-busy exception is retried whatever the base
            // would decide.
            if (DataStorageExceptionHandlerUtility.IsModelLockBusyException(e))
            {
                return true;
            }
            return base.shouldRetryForException(e);
        }
    }
}
