using System;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using DataStorageClient.Exceptions;

namespace DataStorageClient
{
    /// <summary>
    /// GeneralRetryAlgo that, when a call fails on communication, fails over from the accelerator
    /// to the host node and runs the general retry again.
    /// </summary>
    public class HostFailoverRetryAlgo : GeneralRetryAlgo
    {
        /// <summary>
        /// The model whose host is looked up again on failover; null when failover does not
        /// depend on a model.
        /// </summary>
        private ModelIdentity mModelIdentity;

        public HostFailoverRetryAlgo(ModelIdentity modelIdentity)
            : base(1)
        {
            mModelIdentity = modelIdentity;
        }

        /// <summary>
        /// True when the connection is already failed over, so no further failover is tried.
        /// </summary>
        protected virtual bool IsFailedOver
        {
            get { return NodeInfoManager.Instance.ConnectionState == ConnectionState.Failover; }
        }

        /// <summary>
        /// Routes later calls to the host node and drops the model's cached node info.
        /// </summary>
        protected virtual void failover()
        {
            NodeInfoManager.Instance.ConnectionState = ConnectionState.Failover;
            if (!object.ReferenceEquals(mModelIdentity, null))
            {
                NodeInfoManager.Instance.DeleteNodeInfo(mModelIdentity);
            }
        }

        public override object retryMethod(MulticastDelegate del, ref object[] argList)
        {
            try
            {
                return base.retryMethod(del, ref argList);
            }
            catch (Exception e)
            {
                // A skipped command is a CommunicationException too, but no call was made.
                if (e is ServerCommandSkippedException || IsFailedOver ||
                    !DataStorageExceptionHandlerUtility.IsServiceCommunicationException(e))
                {
                    throw;
                }
                DataStorageClientUtils.LogMessage("HostFailoverRetryAlgo: " + del.Method.Name + " failed on communication, failing over to the host node.");
                DataStoragePermissionsClient.outputExceptionMessageToJournal(e);
                failover();
            }
            return base.retryMethod(del, ref argList);
        }
    }
}
