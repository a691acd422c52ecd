/*
 * Wraps a remote model service for a client in static calls: it streams model data resources into
 * local files, uploads changed resources, commits or aborts a write, gathers server statistics and
 * runs permission operations. Each call first picks a channel to the model's host node: a buffered
 * proxy, a streamed proxy, or a routed proxy that passes through an accelerator node. The secured
 * variant of each proxy is used whenever accessServerSecured reports true. Reads go through
 * BeginReadData (resource list and access token), ReadData per resource, then EndReadData; writes
 * go through BeginWriteData, WriteData per resource, then CommitWriteData or AbortWriteData, all
 * with the same token. Permission calls estimate their request size from cached serialized sizes
 * of sample records, and a large or unreliable request switches from the buffered proxy to the
 * streamed one.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Runtime.Serialization;
using ServiceProxy = Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model.IModelService;

// client proxy for the Model RPC server.
using Autodesk.Revit.RS.Common.ClientServer.Proxy;

// data contracts
using Autodesk.Revit.RS.Common.ClientServer.DataContract;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using System.Text;

namespace DataStorageClient
{
    /// <summary>
    /// Holds no per-call state; the only shared state is the two lazily measured record sizes, kept
    /// for the life of the process.
    /// </summary>
    public static class ModelServiceClientImplementation
    {
        /// <summary>
        /// 65536 * 10 = 655360 bytes, which is 640 × 1024. GetPermissionProxy compares size
        /// estimates against it: above this, the streamed proxy is used instead of the buffered
        /// one.
        /// </summary>
        public const long safeBufferSize = 65536 * 10; // 640 KB
        /// <summary>
        /// Serialized byte size of one sample workset permission record; zero means it has not been
        /// measured yet, and GetWorksetPermissionRecordSize fills it on first use.
        /// </summary>
        private static long worksetPermissionRecordSize = 0;
        /// <summary>
        /// Same as the workset size, but for one element permission record; filled by
        /// GetElementPermissionRecordSize.
        /// </summary>
        private static long elementPermissionRecordSize = 0;

        // Model level operations
        public static List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>> BeginReadData(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion, out ModelDataAccessToken dataAccessToken, out bool bPossibleConflictsExist)
        {
            // The buffered proxy goes straight to the host node and is taken from the cache by
            // default. The reply is a plain list plus two out values, not a stream.
            var proxy = GetBufferedProxy(serviceModelSessionToken);
            ServiceProxy serviceProxy = proxy.Proxy;

            // The service fills dataAccessToken and bPossibleConflictsExist. The caller passes
            // that token to ReadData and EndReadData.
            return serviceProxy.BeginReadData(serviceModelSessionToken, localModelVersion, out dataAccessToken, out bPossibleConflictsExist, true);
        }

        /// <summary>
        /// Downloads one resource named by resourceInfoToRead into strLocalDataFile, using the
        /// token from BeginReadData.
        /// </summary>
        public static void ReadData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceInfo resourceInfoToRead, string strLocalDataFile)
        {
            // Make sure the directory chain exists
            string dirName = Path.GetDirectoryName(strLocalDataFile);

            // A bare file name such as "model.dat" gives an empty directory name, and
            // Directory.CreateDirectory throws on an empty path, so that case is skipped.
            if (!String.IsNullOrEmpty(dirName))
            {
                // Creates every missing directory in the chain; directories that already exist are
                // left alone.
                Directory.CreateDirectory(dirName);
            }

            // FileMode.Create truncates any existing file, so a failed download can leave a
            // partial or empty file behind.
            using (var fileStream = new FileStream(strLocalDataFile, FileMode.Create, FileAccess.Write))
            {
                var readDataRequestMessage = new ReadDataRequestMessage
                {
                    SessionToken = serviceModelSessionToken,
                    DataAccessToken = dataAccessToken,
                    ResourceInfoToRead = resourceInfoToRead,
                };

                // The reply body is a stream, so a streamed or routed proxy is used here rather
                // than the buffered one used by BeginReadData and EndReadData.
                var proxy = GetRoutedProxy(serviceModelSessionToken);
                ServiceProxy serviceProxy = proxy.Proxy;
                // Disposing the response message releases the server stream once the copy ends.
                using (var readDataResponseMessage = serviceProxy.ReadData(readDataRequestMessage))
                {
                    // Copies until the server stream reports its end; the file holds exactly the
                    // bytes received.
                    readDataResponseMessage.Stream.CopyTo(fileStream);
                }

                // The ->ReadData() scope brace must be closed before we call CommitReadData()
                // to ensure that the underlying stream and channel is closed first.                
                fileStream.Close();
            }
        }

        /// <summary>
        /// EndReadData shall be called after the client finished reading data from the server.
        /// </summary>
        /// <param name="serviceModelSessionToken"></param>
        /// <param name="dataAccessToken"></param>
        /// <returns></returns>
        public static void EndReadData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken)
        {
            // Uses the buffered host proxy, the same path as BeginReadData.
            var proxy = GetBufferedProxy(serviceModelSessionToken);
            ServiceProxy serviceProxy = proxy.Proxy;

            serviceProxy.EndReadData(serviceModelSessionToken, dataAccessToken);
        }

        /// <summary>
        /// Call this function to obtain a data access token first. This token will be needed when you call the WriteData() function
        /// </summary>
        /// <param name="serviceModelSessionToken"></param>    
        /// <param name="localModelVersion"></param>
        /// <returns></returns>
        public static ModelDataAccessToken BeginWriteData(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion)
        {
            // Write calls from here on go through the routed or streamed path. The returned token
            // ties the later WriteData, CommitWriteData and AbortWriteData calls together.
            var proxy = GetRoutedProxy(serviceModelSessionToken);
            ServiceProxy serviceProxy = proxy.Proxy;

            return serviceProxy.BeginWriteData(serviceModelSessionToken, localModelVersion);
        }

        /// <summary>
        /// Uploads or deletes one resource under the write token. For a Delete action,
        /// strLocalDataFile is never opened, so it may be missing.
        /// </summary>
        public static void WriteData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceId resourceIdToWrite,
                                     ModelDataResourceWriteAction modelDataResourceWriteAction, string strLocalDataFile, string modelDataResourceFileName)
        {
            // A Delete sends an empty MemoryStream, so ContentLength is 0. Any other action opens
            // the local file read-only, and File.Open with FileMode.Open throws if the file does
            // not exist.
            using (Stream dataStream = (modelDataResourceWriteAction == ModelDataResourceWriteAction.Delete) ? new MemoryStream() : File.Open(strLocalDataFile, FileMode.Open, FileAccess.Read))
            {
                // ContentLength is read from the stream when the message is built; for a file this
                // is its length at open time.
                var writeDataRequestMessage = new WriteDataRequestMessage
                {
                    SessionToken = serviceModelSessionToken,
                    DataAccessToken = dataAccessToken,
                    ResourceIdToWrite = resourceIdToWrite,
                    ResourceWriteAction = modelDataResourceWriteAction,
                    ModelDataResourceFileName = modelDataResourceFileName,
                    Stream = dataStream,
                    ContentLength = dataStream.Length,
                };

                // Uses the same routed-or-streamed path as BeginWriteData, since the body is a
                // stream.
                var proxy = GetRoutedProxy(serviceModelSessionToken);
                ServiceProxy serviceProxy = proxy.Proxy;
                serviceProxy.WriteData(writeDataRequestMessage);

                dataStream.Close();
            }
        }

        /// <summary>
        /// Sends only the session and the write token, through the same routed path as the writes
        /// it ends.
        /// </summary>
        public static void AbortWriteData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken)
        {
            var proxy = GetRoutedProxy(serviceModelSessionToken);

            var abortWriteDataRequestMessage = new AbortWriteDataRequestMessage
            {
                SessionToken = serviceModelSessionToken,
                DataAccessToken = dataAccessToken
            };

            ServiceProxy serviceProxy = proxy.Proxy;
            serviceProxy.AbortWriteData(abortWriteDataRequestMessage);
        }

        /// <summary>
        /// Ends a write sequence by sending the token, the client's new model version and a
        /// comment.
        /// </summary>
        public static ModelIdentity CommitWriteData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken,
                                                        ModelVersion newModelVersion, string strComment)
        {
            var proxy = GetRoutedProxy(serviceModelSessionToken);

            var commitWriteDataRequestMessage = new CommitWriteDataRequestMessage()
            {
                SessionToken = serviceModelSessionToken,
                DataAccessToken = dataAccessToken,
                LocalNewModelVersion = newModelVersion,
                Comment = strComment
            };

            ServiceProxy serviceProxy = proxy.Proxy;
            // Only the ModelIdentity of the reply is returned; the rest of the response message is
            // dropped.
            return serviceProxy.CommitWriteData(commitWriteDataRequestMessage).ModelIdentity;
        }

        public static ServerStatisticsResponseMessage GatherServerStatistics(ServiceModelSessionToken serviceModelSessionToken,
                                                                             bool forceCollection, bool clearLog)
        {
            // Asks for an uncached buffered proxy and disposes it when the call returns; the other
            // methods here never dispose their proxies. The request carries no session token, only
            // the two flags.
            using (var proxy = GetBufferedProxy(serviceModelSessionToken, false))
            {
                var serverStatisticsRequestMessage = new ServerStatisticsRequestMessage()
                {
                    ForceCollection = forceCollection,
                    ClearLog = clearLog
                };

                ServiceProxy serviceProxy = proxy.Proxy;
                return serviceProxy.GatherServerStatistics(serverStatisticsRequestMessage);
            }
        }

        /// <summary>
        /// Relinquish permissions and get permissions updates.
        /// </summary>
        public static PermissionsUpdateData RelinquishPermissions(ServiceModelSessionToken serviceModelSessionToken,
            ModelVersion localModelVersion, PermissionsTransactionId basePermTransactionId,
            RelinquishPermissionsOperationData relinquishPermissionsData)
        {
            // The size estimate is computed before any network call and decides whether the
            // buffered or the streamed proxy is used.
            var proxy = GetPermissionProxy(serviceModelSessionToken, basePermTransactionId, EstimateRelinquishPermissionDataSize(relinquishPermissionsData));
            ServiceProxy serviceProxy = proxy.Proxy;

            var requestMessage = new RelinquishPermissionsRequestMessage
            {
                SessionToken = serviceModelSessionToken,
                LocalModelVersion = localModelVersion,
                BasePermTransactionId = basePermTransactionId,
                RelinquishPermissionsData = relinquishPermissionsData
            };

            // The permission updates come back as a binary stream that must be decoded locally.
            var response = serviceProxy.RelinquishPermissions(requestMessage);
            var permissionsUpdateData = new PermissionsUpdateData();

            // The reader decodes strings as UTF-16 (Encoding.Unicode), so the stream has to be
            // written in that encoding for deserialize to read it correctly.
            using (var reader = new BinaryReader(response.PermissionsUpdatesData, System.Text.Encoding.Unicode))
            {
                // deserialize reads the update data from the stream in the record layout expected
                // by PermissionsUpdateData.
                permissionsUpdateData.deserialize(reader);
                reader.Close();
                response.PermissionsUpdatesData.Close();
            }

            return permissionsUpdateData;
        }

        /// <summary>
        /// Checkout and relinquish worksets and get permissions updates.
        /// </summary>
        public static PermissionsWorksetsUpdateData CheckoutAndRelinquishWorksets(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion,
                                                                                  PermissionsTransactionId basePermTransactionId, CheckoutAndRelinquishWorksetsData worksetsData)
        {
            // The estimate counts both checked-out and relinquished worksets plus kept element
            // permissions; see EstimateCheckoutAndRelinquishWorksetsDataSize.
            var proxy = GetPermissionProxy(serviceModelSessionToken, basePermTransactionId, EstimateCheckoutAndRelinquishWorksetsDataSize(worksetsData));
            ServiceProxy serviceProxy = proxy.Proxy;

            var requestMessage = new CheckoutAndRelinquishWorksetsRequestMessage
            {
                SessionToken = serviceModelSessionToken,
                LocalModelVersion = localModelVersion,
                BasePermTransactionId = basePermTransactionId,
                WorksetsData = worksetsData
            };

            var response = serviceProxy.CheckoutAndRelinquishWorksets(requestMessage);
            var permissionsUpdateData = new PermissionsWorksetsUpdateData();

            // Same UTF-16 binary decoding as in RelinquishPermissions, but into
            // PermissionsWorksetsUpdateData.
            using (var reader = new BinaryReader(response.PermissionsWorksetsUpdateData, System.Text.Encoding.Unicode))
            {
                permissionsUpdateData.deserialize(reader);
                reader.Close();
                response.PermissionsWorksetsUpdateData.Close();
            }

            return permissionsUpdateData;
        }

        /// <summary>
        /// Grant/deny/retract editing requests.
        /// </summary>
        public static PermissionsRequestsUpdateData GrantDenyRetractEditingRequests(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion,
                                                                                    PermissionsTransactionId basePermTransactionId, EditingRequestsData requestsData)
        {
            // Only the number of elements to grant feeds the estimate, so denials and retractions
            // never push this call onto the streamed proxy.
            var proxy = GetPermissionProxy(serviceModelSessionToken, basePermTransactionId, EstimateGrantDenyRetractEditingRequestsDataSize(requestsData));
            ServiceProxy serviceProxy = proxy.Proxy;

            var requestMessage = new GrantDenyRetractEditingRequestsRequestMessage
            {
                SessionToken = serviceModelSessionToken,
                LocalModelVersion = localModelVersion,
                BasePermTransactionId = basePermTransactionId,
                RequestsData = requestsData
            };

            var response = serviceProxy.GrantDenyRetractEditingRequests(requestMessage);
            var permissionsUpdateData = new PermissionsRequestsUpdateData();

            // Same UTF-16 binary decoding, into PermissionsRequestsUpdateData.
            using (var reader = new BinaryReader(response.PermissionsRequestsUpdateData, System.Text.Encoding.Unicode))
            {
                permissionsUpdateData.deserialize(reader);
                reader.Close();
                response.PermissionsRequestsUpdateData.Close();
            }

            return permissionsUpdateData;
        }

        /// <summary>
        /// Chooses between a direct streamed proxy and a proxy routed through the accelerator node.
        /// For example, via "" goes direct; via "SRV1" with target "srv1" goes direct, because the
        /// comparison ignores case; via "ACC" with target "HOST" is routed.
        /// </summary>
        private static IClientProxy<ServiceProxy> GetRoutedProxy(ServiceModelSessionToken serviceModelSessionToken, bool useCache = true)
        {
            // Both node names are resolved from the session token; a blank accelerator name means
            // no intermediate node.
            string viaNode = ServerInfo.RevitServerAcceleratorNode(serviceModelSessionToken, false);
            string targetNode = ServerInfo.RevitServerHostNode(serviceModelSessionToken, false);

            if (string.IsNullOrWhiteSpace(viaNode) || viaNode.Equals(targetNode, StringComparison.CurrentCultureIgnoreCase))
            {
                return GetStreamedProxy(serviceModelSessionToken, useCache);
            }
            else
            {
                // Calls the string overload below, not this method again.
                return GetRoutedProxy(viaNode, targetNode, useCache);
            }
        }

        /// <summary>
        /// Streamed proxy to the host node, secured or not according to the current server setting.
        /// </summary>
        private static IClientProxy<ServiceProxy> GetStreamedProxy(ServiceModelSessionToken serviceModelSessionToken, bool useCache = true)
        {
            string serverNode = ServerInfo.RevitServerHostNode(serviceModelSessionToken, false);

            // The security check runs on every call, so each proxy request follows the current
            // setting.
            if (DataStorageServices.RevitDBService.accessServerSecured() == false)
                return ProxyProvider.Instance.GetStreamedProxy<ServiceProxy>(serverNode, useCache);
            else
                return ProxyProvider.Instance.GetSecuredStreamedProxy<ServiceProxy>(serverNode, useCache);
        }

        /// <summary>
        /// Buffered counterpart of GetStreamedProxy; it also targets the host node directly.
        /// </summary>
        private static IClientProxy<ServiceProxy> GetBufferedProxy(ServiceModelSessionToken serviceModelSessionToken, bool useCache = true)
        {
            string serverNode = ServerInfo.RevitServerHostNode(serviceModelSessionToken, false);

            if (DataStorageServices.RevitDBService.accessServerSecured() == false)
                return ProxyProvider.Instance.GetBufferedProxy<ServiceProxy>(serverNode, useCache);
            else
                return ProxyProvider.Instance.GetSecuredBufferedProxy<ServiceProxy>(serverNode, useCache);
        }

        /// <summary>
        /// The local service contract is the entry point on viaNode, which forwards model service
        /// calls to targetNode.
        /// </summary>
        private static IClientProxy<ServiceProxy> GetRoutedProxy(string viaNode, string targetNode, bool useCache = true)
        {
            if (DataStorageServices.RevitDBService.accessServerSecured() == false)
                return ProxyProvider.Instance.GetRoutedProxy<Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local.ILocalService, ServiceProxy>(viaNode, targetNode, useCache);
            else
                return ProxyProvider.Instance.GetSecuredRoutedProxy<Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local.ILocalService, ServiceProxy>(viaNode, targetNode, useCache);
        }

        // Comparing with Streamed proxy, with transport level security, buffered proxy does NOT introduce significant performance gain. On the contrary, when a large amount of permissions
        // information is trapped in a single http request, buffered proxy could trigger the maximum http stream error thrown from the underneath https.sys kernel driver. 
        // In addition, to reduce the complexity of the system configuratation, we have to keep Streamed proxy for future possible large amount of http data transfer work.
        // Please refer to REVIT-81613 and REVIT-77192 for more information.
        private static IClientProxy<ServiceProxy> GetPermissionProxy(ServiceModelSessionToken serviceModelSessionToken, PermissionsTransactionId permTransactionId,
                                                                     long estimateDataSize, bool useCache = true)
        {
            // Both arguments are checked before any proxy is chosen, so a null input fails with
            // ArgumentNullException.
            if (serviceModelSessionToken == null)
            {
                throw new ArgumentNullException("serviceModelSessionToken");
            }
            if (permTransactionId == null)
            {
                throw new ArgumentNullException("permTransactionId");
            }
            // A base transaction that has no permissions identity or whose transaction id is
            // missing or invalid goes to the streamed proxy, whatever the size estimate.
            if (permTransactionId.PermssionsIdentity == null || permTransactionId.TransactionId == null || permTransactionId.TransactionId.isValid() == false)
            {
                DataStorageClientUtils.LogMessage("Using streamed proxy instead of buffered because of invalid local permissions cache.");
                return GetStreamedProxy(serviceModelSessionToken, useCache);
            }
            // For example, if an element record measured 500 bytes, 1400 elements would give
            // 700000 bytes, above 655360, so the streamed proxy would be used; 1300 elements
            // (650000 bytes) would stay buffered.
            if (estimateDataSize > safeBufferSize)
            {
                DataStorageClientUtils.LogMessage(string.Format("Using streamed proxy instead of buffered because of large amount of permissions: {0}",
                                                                estimateDataSize));
                return GetStreamedProxy(serviceModelSessionToken, useCache);
            }

            // The buffered proxy is chosen only for a valid base transaction with an estimate of
            // at most safeBufferSize.
            return GetBufferedProxy(serviceModelSessionToken, useCache);
        }

        /// <summary>
        /// Estimate = workset record size × worksets to relinquish + element record size ×
        /// (elements to relinquish + elements whose permissions are kept).
        /// </summary>
        private static long EstimateRelinquishPermissionDataSize(RelinquishPermissionsOperationData relinquishPermissionsData)
        {
            return GetWorksetPermissionRecordSize() * relinquishPermissionsData.WorksetsToRelinquishCount +
                   GetElementPermissionRecordSize() * (relinquishPermissionsData.ElementsToRelinquishCount + relinquishPermissionsData.ElementsToKeepPermissions.Count);
        }

        /// <summary>
        /// Estimate = workset record size × (worksets to check out + worksets to relinquish) +
        /// element record size × elements whose permissions are kept.
        /// </summary>
        private static long EstimateCheckoutAndRelinquishWorksetsDataSize(CheckoutAndRelinquishWorksetsData checkoutAndRelinquishWorksetsData)
        {
            return GetWorksetPermissionRecordSize() * (checkoutAndRelinquishWorksetsData.WorksetsToCheckout.Count + checkoutAndRelinquishWorksetsData.WorksetsToRelinquish.Count) +
                   GetElementPermissionRecordSize() * checkoutAndRelinquishWorksetsData.ElementsToKeepPermissions.Count;
        }

        /// <summary>
        /// Only the grant count is weighed; all other parts of the request count as zero bytes.
        /// </summary>
        private static long EstimateGrantDenyRetractEditingRequestsDataSize(EditingRequestsData editingRequestsData)
        {
            return GetElementPermissionRecordSize() * editingRequestsData.ElemCountToGrant;
        }

        /// <summary>
        /// Measured once and then reused. Because a serialized record is never zero bytes long, the
        /// zero check is true only before the first measurement.
        /// </summary>
        private static long GetWorksetPermissionRecordSize()
        {
            if (worksetPermissionRecordSize == 0)
            {
                // A sample record with an invalid id and default info; real records may serialize
                // to a different length, so the result is an estimate.
                PermissionRecord worksetPermRecord = new PermissionRecord(WorksetPermissionId.Invalid, new WorksetPermissionInfo());
                worksetPermissionRecordSize = GetSerializedSize(worksetPermRecord);
            }

            return worksetPermissionRecordSize;
        }

        /// <summary>
        /// Element counterpart of GetWorksetPermissionRecordSize, using the same
        /// zero-means-unmeasured rule.
        /// </summary>
        private static long GetElementPermissionRecordSize()
        {
            if (elementPermissionRecordSize == 0)
            {
                // A default element id with extended info stands for one element permission entry.
                PermissionRecord elemPermRecord = new PermissionRecord(new ElementPermissionId(), new ElementPermissionInfoExt());
                elementPermissionRecordSize = GetSerializedSize(elemPermRecord);
            }

            return elementPermissionRecordSize;
        }

        /// <summary>
        /// Returns the length in bytes of the XML that DataContractSerializer writes for one
        /// record.
        /// </summary>
        private static long GetSerializedSize(PermissionRecord permissionRecord)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The serializer is built for the declared PermissionRecord type each time; only
                // the first call per record kind reaches here.
                DataContractSerializer serializer = new DataContractSerializer(typeof(PermissionRecord));
                serializer.WriteObject(memoryStream, permissionRecord);
                // Read before the stream is disposed, so it is the full length of what was
                // written.
                return memoryStream.Length;
            }
        }
    }
}
