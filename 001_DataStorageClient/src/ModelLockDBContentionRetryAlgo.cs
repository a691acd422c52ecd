using System;
using Autodesk.Revit.RS.ServerSideUtilities;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Admin;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using DataStorageServices;
using DataStorageClient.Exceptions;

namespace DataStorageClient
{
    /**
 * When model has reached the limit of DB connection, the model server would enter a state to block any new request for client and raise                  
            * ServerTooBusyException. If we exit immediately, the model may lost some information which has been updated in DB but not synced to the local models. So
            * when ModelLockDBContentionException occurs, we would choose not to exit immediately, but would redo the operation.
            */
    internal class ModelLockDBContentionRetryAlgo : PatientOperationRetryAlgo
    {
        public ModelLockDBContentionRetryAlgo(ServiceModelSessionToken sessionToken, string accessDesc)
            : this(sessionToken, accessDesc, null)
        {
        }

        public ModelLockDBContentionRetryAlgo(ServiceModelSessionToken sessionToken, string accessDesc, IRetryAlgorithm baseRetryAlgo)
            :base(sessionToken, accessDesc, baseRetryAlgo, null)
        {
        }

        public ModelLockDBContentionRetryAlgo(PatientOperationRetryAlgo innerPatientOperationRetryAlgo) : base(innerPatientOperationRetryAlgo) { }


        /// <summary>
        /// A DB contention failure means the server is too busy, so the operation is run again and
        /// not abandoned. Any other exception follows the base rule.
        /// </summary>
        protected override bool shouldRetryForException(Exception e)
        {
            if (DataStorageExceptionHandlerUtility.IsModelLockDBContentionException(e))
            {
                return true;
            }
            return base.shouldRetryForException(e);
        }
    }
}
