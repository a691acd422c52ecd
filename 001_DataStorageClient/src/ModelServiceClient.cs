/*
 * Sends model server operations to ModelServiceClientImplementation, and every call goes through
 * one Retry object that each instance builds in its constructor. Most read, write and statistics
 * calls run inside a using block. That block creates a PatientOperationRetry or HostFailoverRetry
 * from mRetry and a retry algorithm, and disposes it when the call returns or throws. A
 * ModelDataAccessToken comes from BeginReadData (as an out value) or from BeginWriteData. The
 * later read, end, write, abort and commit calls take that token type. The permission calls and
 * EndReadData use mRetry with no extra scope.
 */
using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model;
using Autodesk.Revit.RS.ServerSideUtilities;
using DataStorageClient.Exceptions;
using System;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
using System.ServiceModel;
using System.Security.Cryptography;
using DataStorageServices;

namespace DataStorageClient
{
	/// <summary>
	/// Communicates with the Model Server.
	/// </summary>
	public class ModelServiceClient
	{
	    /// <summary>
	    /// Leaves mCentralLockedCallBackWrapper null, so BeginReadData and BeginWriteData pass a
	    /// null callback to their contention algorithms.
	    /// </summary>
	    public ModelServiceClient()
		{
            // The one Retry object that every method of this instance uses for its server call.
            mRetry = new Retry(new GeneralRetryAlgo(1), true);
		}

        /// <summary>
        /// Keeps the callback so BeginReadData and BeginWriteData can pass it to
        /// ModelAccessContentionRetryAlgo.
        /// </summary>
        public ModelServiceClient(CentralLockedCallBackWrapper centralLockedCallBackWrapper)
        {
            mCentralLockedCallBackWrapper = centralLockedCallBackWrapper;
            mRetry = new Retry(new GeneralRetryAlgo(1), true);
        }

        /// <summary>
        /// The contention algorithm gets the session token, the text "BeginReadData" as its access
        /// description, and the stored callback. The scope object is never used inside the block,
        /// but its lifetime brackets the call. The implementation call fills both out parameters
        /// through mRetry.
        /// </summary>
        public List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>> BeginReadData(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion, out ModelDataAccessToken dataAccessToken, out bool bPossibleConflictsExist)
        {
            using (PatientOperationRetry lOperationRetry = new PatientOperationRetry(mRetry, new ModelAccessContentionRetryAlgo(serviceModelSessionToken, "BeginReadData", mCentralLockedCallBackWrapper)))
            {
                return mRetry.RetGenericListFourDiffParamIIOO<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>, ServiceModelSessionToken, ModelVersion, ModelDataAccessToken, bool>(ModelServiceClientImplementation.BeginReadData,
                    serviceModelSessionToken, localModelVersion, out dataAccessToken, out bPossibleConflictsExist);
            }
        }

        public void ReadData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceInfo resourceInfoToRead, string strLocalDataFile)
        {
            // Reads the token's ModelIdentity before any server call, so a null session token
            // throws NullReferenceException here. The same holds in every method that builds a
            // HostFailoverRetryAlgo.
            using (HostFailoverRetry hostFailoverRetry = new HostFailoverRetry(mRetry, new HostFailoverRetryAlgo(serviceModelSessionToken.ModelIdentity)))
            {
                mRetry.ActWith4Params<ServiceModelSessionToken, ModelDataAccessToken, ModelDataResourceInfo, String>(ModelServiceClientImplementation.ReadData, serviceModelSessionToken, dataAccessToken, resourceInfoToRead, strLocalDataFile);
            }
        }

        public void EndReadData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken)
        {
            // No failover or contention scope here: only the plain mRetry wraps the call.
            mRetry.ActWith2Params<ServiceModelSessionToken, ModelDataAccessToken>(ModelServiceClientImplementation.EndReadData, serviceModelSessionToken, dataAccessToken);
        }


        public ModelDataAccessToken BeginWriteData(ServiceModelSessionToken serviceModelSessionToken, ModelVersion modelVersion)
        {
            // Unlike BeginReadData, this also gives the contention algorithm a
            // HostFailoverRetryAlgo for the model, so one scope carries both kinds of handling.
            using (PatientOperationRetry lOperationRetry = new PatientOperationRetry(mRetry, new ModelAccessContentionRetryAlgo(serviceModelSessionToken, "BeginWriteData", new HostFailoverRetryAlgo(serviceModelSessionToken.ModelIdentity), mCentralLockedCallBackWrapper)))
            {
                return mRetry.FuncWith2Params<ModelDataAccessToken, ServiceModelSessionToken, ModelVersion>(ModelServiceClientImplementation.BeginWriteData, serviceModelSessionToken, modelVersion);
            }
        }

        public void WriteData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceId ResourceIdToWrite, ModelDataResourceWriteAction modelDataResourceWriteAction, string strLocalDataFile,
            string modelDataResourceFileName)
        {
            // Runs inside the same kind of host failover scope as ReadData, keyed on the session
            // token's ModelIdentity. The call passes both the local file path and a separate
            // resource file name.
            using (HostFailoverRetry hostFailoverRetry = new HostFailoverRetry(mRetry, new HostFailoverRetryAlgo(serviceModelSessionToken.ModelIdentity)))
            {
                mRetry.ActWith6Params<ServiceModelSessionToken, ModelDataAccessToken, ModelDataResourceId, ModelDataResourceWriteAction, string, string>(ModelServiceClientImplementation.WriteData, serviceModelSessionToken,
                    dataAccessToken, ResourceIdToWrite, modelDataResourceWriteAction, strLocalDataFile, modelDataResourceFileName);
            }
        }

        public void AbortWriteData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken)
        {
            // Abort runs under host failover so it can still reach the model's host if that host
            // changes.
            using (HostFailoverRetry hostFailoverRetry = new HostFailoverRetry(mRetry, new HostFailoverRetryAlgo(serviceModelSessionToken.ModelIdentity)))
            {
                mRetry.ActWith2Params<ServiceModelSessionToken, ModelDataAccessToken>(ModelServiceClientImplementation.AbortWriteData, serviceModelSessionToken, dataAccessToken);
            }
        }

        public ModelIdentity CommitWriteData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken,
            ModelVersion localNewModelVersion, string strComment)
        {
            // Returns the ModelIdentity that the implementation produces for the commit; this
            // client does not alter it.
            using (HostFailoverRetry hostFailoverRetry = new HostFailoverRetry(mRetry, new HostFailoverRetryAlgo(serviceModelSessionToken.ModelIdentity)))
            {
                return mRetry.FuncWith4Params<ModelIdentity, ServiceModelSessionToken, ModelDataAccessToken, ModelVersion, string>(ModelServiceClientImplementation.CommitWriteData,
                    serviceModelSessionToken, dataAccessToken, localNewModelVersion, strComment);
            }
        }

        public ServerStatisticsResponseMessage GatherServerStatistics(ServiceModelSessionToken serviceModelSessionToken, bool forceCollection, bool clearLog)
        {
            using (HostFailoverRetry hostFailoverRetry = new HostFailoverRetry(mRetry, new HostFailoverRetryAlgo(serviceModelSessionToken.ModelIdentity)))
            {
                // The two flags go to the server unchanged; this method does not read them.
                return mRetry.RetServerStatisticsResponseMessageParamIII<ServiceModelSessionToken, bool, bool>(ModelServiceClientImplementation.GatherServerStatistics,
                    serviceModelSessionToken, forceCollection, clearLog);
            }
        }

        public PermissionsUpdateData RelinquishPermissions(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion,
            PermissionsTransactionId basePermTransactionId, RelinquishPermissionsOperationData relinquishPermissionsData)
        {
            // The three permission operations share one pattern. Each sends the local model
            // version and a base permissions transaction id, runs through mRetry alone and returns
            // the server's update data.
            return mRetry.FuncWith4Params<PermissionsUpdateData, ServiceModelSessionToken, ModelVersion, PermissionsTransactionId, RelinquishPermissionsOperationData>(ModelServiceClientImplementation.RelinquishPermissions,
                serviceModelSessionToken, localModelVersion, basePermTransactionId, relinquishPermissionsData);
        }

        public PermissionsWorksetsUpdateData CheckoutAndRelinquishWorksets(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion,
            PermissionsTransactionId basePermTransactionId, CheckoutAndRelinquishWorksetsData worksetsData)
        {
            return mRetry.FuncWith4Params<PermissionsWorksetsUpdateData, ServiceModelSessionToken, ModelVersion, PermissionsTransactionId, CheckoutAndRelinquishWorksetsData>(ModelServiceClientImplementation.CheckoutAndRelinquishWorksets,
                serviceModelSessionToken, localModelVersion, basePermTransactionId, worksetsData);
        }

        public PermissionsRequestsUpdateData GrantDenyRetractEditingRequests(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion,
            PermissionsTransactionId basePermTransactionId, EditingRequestsData requestsData)
        {
            return mRetry.FuncWith4Params<PermissionsRequestsUpdateData, ServiceModelSessionToken, ModelVersion, PermissionsTransactionId, EditingRequestsData>(ModelServiceClientImplementation.GrantDenyRetractEditingRequests,
                serviceModelSessionToken, localModelVersion, basePermTransactionId, requestsData);
        }

        /// <summary>
        /// Shared by all calls on this instance and set only in the constructors.
        /// </summary>
        private Retry mRetry;
        /// <summary>
        /// Null when the parameterless constructor was used.
        /// </summary>
        private CentralLockedCallBackWrapper mCentralLockedCallBackWrapper;
    }
}
