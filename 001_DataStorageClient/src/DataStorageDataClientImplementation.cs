/*
 * Forwards model storage operations to a remote IModelService: each public method gets a proxy and
 * then makes one service call, or one download or upload, through it. Routed proxies follow the
 * session token: they connect straight to the model's host, or go through the configured
 * accelerator when there is one. Buffered proxies go straight to a named node, and streamed
 * proxies straight to a node. Every proxy helper chooses the secured or plain variant from the
 * RevitDBService setting each time it is called. The class holds no state, so host and accelerator
 * nodes are looked up again on every call.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Logging;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.TransactionalSafety;
using Autodesk.Revit.RS.Common.ClientServer.DataContract;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Social.Services.Files.ServiceContracts.Client.Internals;

namespace DataStorageClient
{
    /// <summary>
    /// Has no fields. Proxies ask for caching by default, so whether two calls share a connection
    /// is decided by ProxyProvider, not here.
    /// </summary>
    public static class DataStorageDataClientImplementation
    {
         #region Delete A File

        /// <summary>
        /// Goes through the routed proxy, so the delete reaches the host through the accelerator
        /// when one is configured. It returns true whenever the service call returns; a failure
        /// comes back as an exception, never as false.
        /// </summary>
        public static bool DeleteFile(ServiceModelSessionToken sessionToken, string strFileToDelete)
        {
            var proxy = GetRoutedProxy(sessionToken);
            IModelService clientProxy = proxy.Proxy;
            clientProxy.DeleteFile(sessionToken, strFileToDelete);
            return true;
        }
#endregion

        #region Upload A File
        /// <summary>
        /// Opens the local source read-only before any proxy is made, so a missing local file
        /// throws without contacting a server.
        /// </summary>
        public static bool UploadFile(ServiceModelSessionToken sessionToken, String strLocalSrcFile, string strServerDestFile)
        {    
            string fileName;

            using (var stream = File.Open(strLocalSrcFile, FileMode.Open, FileAccess.Read))
            {
                // Only the last part of the server path is sent; for example "Folder\Sub\A.rvt"
                // gives "A.rvt", and the folder part plays no role in the request.
                fileName = Path.GetFileName( strServerDestFile );

                // The upload is keyed by that name and scoped by the model identity GUID in the
                // token, so the token must carry a model identity. The attribute dictionary is
                // empty, and the declared length is the full size of the local file.
                var uploadMessage = new SynchronousFileUploadRequestMessage{SessionToken = sessionToken,
               ApplicationId = fileName,
               ScopingId = sessionToken.ModelIdentity.IdentityGUID.GUID.ToString(),
               Attributes = new Dictionary<string, object>(),
               ContentLength = stream.Length,
               Stream = stream };

                var proxy = GetRoutedProxy(sessionToken);
                IModelService clientProxy = proxy.Proxy;
                
                DataStorageClientUtils.LogMessage("About to upload file: " + fileName);
                // The call runs inside the using block, so the local stream stays open for the
                // whole transfer and is closed on every exit, including the early false return.
                var response = clientProxy.SynchronousUpload(uploadMessage);

                // A null or empty file id in the response is reported as false rather than thrown;
                // any exception from the call still propagates.
                if (string.IsNullOrEmpty(response.FileId))
                {
                    return false;
                }
            }

            return true;
        }
#endregion

        #region Download A File

        /// <summary>
        /// Download a remote file as a local file
        /// </summary>
        /// <param name="sessionToken">session token to identify a session</param>
        /// <param name="strServerSrcFile">file path on remote server</param>
        /// <param name="strLocalDestFile">destination local path</param>
        /// <param name="creationDate">creation date of the model episode</param>
       public static bool DownloadFile(ServiceModelSessionToken sessionToken, String strServerSrcFile, 
                                       string strLocalDestFile, EpisodeGuid creationDate)
        {
            bool retVal = false;

            // Asks for the cached routed proxy. Unlike DownloadFileWithPrivateProxy, it neither
            // turns caching off nor disposes the proxy.
            var proxy = GetRoutedProxy(sessionToken);
            IModelService clientProxy = proxy.Proxy;
            
            retVal = performDownload(ref clientProxy, sessionToken, strServerSrcFile, strLocalDestFile, creationDate);

            return retVal;
        }
#endregion


        /// <summary>
        /// Does the same download as DownloadFile, but asks for a routed proxy with caching turned
        /// off and disposes it afterwards, so this call uses its own connection.
        /// </summary>
        public static bool DownloadFileWithPrivateProxy(ServiceModelSessionToken token, string sourceFile, string targetFile,
                                                        EpisodeGuid creationDate)
        {
            bool retVal = false;

            try
            {
                // The using block disposes the private proxy even when performDownload throws.
                using (var proxy = GetRoutedProxy(token, false))
                {
                    IModelService clientProxy = proxy.Proxy;


                    retVal = performDownload(ref clientProxy, token, sourceFile, targetFile, creationDate);
                }

                return retVal;
            }
            catch (Exception ex)
            {
                // Logs only the message text, then rethrows with a bare throw, so the caller gets
                // the original exception and stack trace.
                DataStorageClientUtils.LogMessage(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Both out lists stay null unless the service reports success; on success each list is
        /// passed through ConvertToLocalTime before it is returned.
        /// </summary>
        public static bool ListSubFoldersAndModels(ServiceSessionToken sessionToken, string targetNode, string relativeFolderPath,
                                                   out ArrayList subFolderList, out ArrayList modelList)
        {
            subFolderList = null;
            modelList = null;

            ArrayList tempSubFolderList = null;
            ArrayList tempModelList = null;

            // The host check is its own remote call to the same node. If it answers false, the
            // error is logged, NodeIsNotHostException is thrown, and no listing request is sent.
            if (!IsHostNode(targetNode))
            {
                var error = string.Format("{0} is not a Revit Server Host.", targetNode);
                LogUtils.LogMessage(error);
                throw new NodeIsNotHostException(error);
            }

            var retVal = false;

            var proxy = GetBufferedProxy(targetNode);
            IModelService clientProxy = proxy.Proxy;

            // The service fills the two temporary lists through ref parameters; both start as
            // null.
            retVal = clientProxy.ListSubFoldersAndModels(sessionToken, relativeFolderPath, ref tempSubFolderList, ref tempModelList);

            if (retVal)
            {
                subFolderList = ConvertToLocalTime(tempSubFolderList);
                modelList = ConvertToLocalTime(tempModelList);
            }
            return retVal;
           
        }

        /// <summary>
        /// Resolves the host from the token on each call. The service fills the out list, and its
        /// ValidationStatus is returned unchanged.
        /// </summary>
        public static ValidationStatus GetListOfModelDataFilesWithoutLocking(ServiceModelSessionToken sessionToken, out ArrayList modelDataFiles)
        {
            ValidationStatus retVal = ValidationStatus.Unknown;
            string targetNode = ServerInfo.RevitServerHostNode(sessionToken);
            

            var proxy = GetBufferedProxy(targetNode);
            IModelService clientProxy = proxy.Proxy;
            retVal = clientProxy.GetListOfModelDataFilesWithoutLocking(sessionToken, out modelDataFiles);

            return retVal;
        }
        
        /// <summary>
        /// Looks up the host from the token and asks whether the token's model exists there.
        /// </summary>
        public static bool ModelExists(ServiceModelSessionToken sessionToken)
        {
            var retVal = false;
            
            string targetNode = ServerInfo.RevitServerHostNode(sessionToken);

            var proxy = GetBufferedProxy(targetNode);
            IModelService clientProxy = proxy.Proxy;
            retVal = clientProxy.ModelExists(sessionToken);

            return retVal;
        }


        /// <summary>
        /// Checks by model path on an explicitly named node, not by the model identity in the
        /// token.
        /// </summary>
        public static bool ModelExists(ServiceSessionToken sessionToken, string targetNode, string strModelPath)
        {
            var retVal = false;

            var proxy = GetBufferedProxy(targetNode);
            IModelService clientProxy = proxy.Proxy;

            retVal = clientProxy.ModelExists(sessionToken, strModelPath);
            return retVal;
        }

        /// <summary>
        /// Checks whether the model can be located on the target node, retrying once if the proxy cannot be created.
        /// </summary>
        /// <param name="sessionToken">The session token</param>
        /// <param name="targetNode">The target node on which to look for the model</param>
        /// <returns>True if the model was located, false otherwise</returns>
        public static bool ModelExists(ServiceModelSessionToken sessionToken, string targetNode)
        {

            string serverPath = string.Empty;
            int index = 0;
            int maxTries = 1;
            // index is incremented after the test, so with maxTries 1 the body runs at most twice.
            // The test sees 0 the first time and 1 on the retry; after a second
            // ProxyGenerationException index is 2 and the loop ends.
            while (index++ <= maxTries)
            {
                try
                {
                    // A ModelMissingFault leaves serverPath empty and falls through to the break,
                    // so a missing model returns false without a retry. Any other exception
                    // propagates to the caller.
                    serverPath = LocateModel(sessionToken, targetNode);
                }
                catch (FaultException<ModelMissingFault>)
                {
                }
                catch (ProxyGenerationException)
                {
                    // The one-second pause happens only before the retry. After the last failed
                    // attempt index is past maxTries, so continue goes straight to the loop test,
                    // which exits.
                    if (index <= maxTries)
                    {
                        Thread.Sleep(1000);
                    }
                    continue;
                }
                break;
            }


            // An empty path returns false. This happens for a missing model, for two failed proxy
            // attempts, or when the service returns an empty path.
            if (string.IsNullOrEmpty(serverPath))
            {
                return false;
            }
            return true;

        }

        /// <summary>
        /// Checks if a folder exists on a particular target Node
        /// </summary>
        /// <param name="sessionToken">The session token</param>
        /// <param name="targetNode">The target node on which to check</param>
        /// <param name="strFolderPath">The data path to the folder to check for on the node</param>
        /// <returns>True if the folder path exists on the node, false otherwise</returns>
        public static bool FolderExists(ServiceSessionToken sessionToken, string targetNode, string strFolderPath)
        {

            var retVal = false;

            // The node is named by the caller, so no host lookup from a token takes place.
            var proxy = GetBufferedProxy(targetNode);
            IModelService clientProxy = proxy.Proxy;

            retVal = clientProxy.FolderExists(sessionToken, strFolderPath);
            return retVal;

        }

        /// <summary>
        /// The request object is forwarded unchanged; only its session token is read, to pick the
        /// host node.
        /// </summary>
        public static LatestModelVersionResponseMessage LatestModelVersion(LatestModelVersionRequestMessage latestModelVersionRequest)
        {
            string targetNode = ServerInfo.RevitServerHostNode(latestModelVersionRequest.SessionToken);

            var proxy = GetBufferedProxy(targetNode);
            IModelService clientProxy = proxy.Proxy;
            var latestModelVersionResponse = clientProxy.LatestModelVersion(latestModelVersionRequest);

            return latestModelVersionResponse;
        }

        /// <summary>
        /// Returns the version number the host reports for the named stream of the token's model.
        /// </summary>
        public static VersionNumber LatestStreamVersion(ServiceModelSessionToken sessionToken, string strStreamName)
        {
            string targetNode = ServerInfo.RevitServerHostNode(sessionToken);

            var proxy = GetBufferedProxy(targetNode);
            IModelService clientProxy = proxy.Proxy;
            var versionNumber = clientProxy.LatestStreamVersion(sessionToken, strStreamName);

            return versionNumber;
        }

        /// <summary>
        /// Unlike most of the metadata queries here, this uses the routed proxy, so the request may
        /// go through the accelerator.
        /// </summary>
        public static GetSizeResponseMessage GetSize(GetSizeRequestMessage getSizeMessage)
        {
            GetSizeResponseMessage resultMessage;

            var proxy = GetRoutedProxy(getSizeMessage.SessionToken);
            IModelService clientProxy = proxy.Proxy;
           
            resultMessage = clientProxy.GetSize(getSizeMessage);

            return resultMessage;
        }

        public static bool IsValidServerModelPath(ServiceSessionToken sessionToken, string targetNode, string strModelPath)
        {
            var retVal = false;

            var proxy = GetBufferedProxy(targetNode);
            IModelService clientProxy = proxy.Proxy;
            
            // Asks the named node whether the path is a valid model path and returns the service's
            // answer unchanged.
            retVal = clientProxy.IsValidServerModelPath(sessionToken, strModelPath);
            return retVal;
        }

        /// <summary>
        /// bUsedForAccess is passed to the service as given, and the identity it returns is handed
        /// back unchanged.
        /// </summary>
        public static ModelIdentity IdentifyModel(ServiceSessionToken sessionToken, string targetNode, string modelPath, bool bUsedForAccess)
        {
            ModelIdentity modelIdentity;

            var proxy = GetBufferedProxy(targetNode);
            IModelService clientProxy = proxy.Proxy;

            modelIdentity = clientProxy.IdentifyModel(sessionToken, modelPath, bUsedForAccess);

            return modelIdentity;
        }

        /// <summary>
        /// Resolves the host with a second argument of true, then hands off to the node overload.
        /// ModelExists calls that overload directly instead.
        /// </summary>
        public static string LocateModel(ServiceModelSessionToken sessionToken)
        {
            string hostNode = ServerInfo.RevitServerHostNode(sessionToken, true);

            return LocateModel(sessionToken, hostNode);
        }

        /// <summary>
        /// Returns whatever path the node reports for the token's model; ModelExists treats an
        /// empty result as not found.
        /// </summary>
        public static string LocateModel(ServiceModelSessionToken sessionToken, String targetNode)
        {
            string strModelPath = String.Empty;

            var proxy = GetBufferedProxy(targetNode);
            IModelService clientProxy = proxy.Proxy;
            strModelPath = clientProxy.LocateModel(sessionToken);

            return strModelPath;
        }

        /// <summary>
        /// lockOptions is passed through as given, and the third service argument is always true
        /// here. creationDate is set by the service and has the same type that DownloadFile and
        /// CommitSave take.
        /// </summary>
        public static LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, ModelVersion localModelVersion, out EpisodeGuid creationDate)
        {
            LockStatus lockStatus;
            // Refresh the ServerHost in case the central file has moved.

            string serverHost = ServerInfo.RevitServerHostNode(sessionToken);
            var proxy = GetBufferedProxy(serverHost);
            IModelService clientProxy = proxy.Proxy;

            lockStatus = clientProxy.LockData(sessionToken, lockOptions, true, localModelVersion, out creationDate);

            return lockStatus;
        }

        public static LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions,
            string localServer, ModelVersion localModelVersion, out EpisodeGuid creationDate)
        {
            LockStatus lockStatus;
            // Refresh the ServerHost in case the central file has moved.

            string serverHost = ServerInfo.RevitServerHostNode(sessionToken);
            var proxy = GetBufferedProxy(serverHost);
            IModelService clientProxy = proxy.Proxy;

            lockStatus = clientProxy.LockData(sessionToken, lockOptions, true, localModelVersion, out creationDate);

            return lockStatus;
        }

        /// <summary>
        /// Returns the LockStatus the host reports after releasing the token's lock.
        /// </summary>
        public static LockStatus UnlockData(ServiceModelSessionToken sessionToken)
        {
            LockStatus lockStatus;
            // Refresh the ServerHost in case the central file has moved.
            string serverHost = ServerInfo.RevitServerHostNode(sessionToken);

            var proxy = GetBufferedProxy(serverHost);
            IModelService clientProxy = proxy.Proxy;
            lockStatus = clientProxy.UnlockData(sessionToken);

            return lockStatus;
        }

        public static LockStatus UnlockData(ServiceModelSessionToken sessionToken, String localServer)
        {
            LockStatus lockStatus;
            // Refresh the ServerHost in case the central file has moved.
            string serverHost = ServerInfo.RevitServerHostNode(sessionToken);

            var proxy = GetBufferedProxy(serverHost);
            IModelService clientProxy = proxy.Proxy;
            lockStatus = clientProxy.UnlockData(sessionToken);

            return lockStatus;
        }

        /// <summary>
        /// Asks the token's current host whether the model data is locked and returns its answer.
        /// </summary>
        public static bool IsDataLocked(ServiceModelSessionToken sessionToken)
        {
            bool retVal = false;
            // Refresh the ServerHost in case the central file has moved.
            string serverHost = ServerInfo.RevitServerHostNode(sessionToken);

            var proxy = GetBufferedProxy(serverHost);
            IModelService clientProxy = proxy.Proxy;
            retVal = clientProxy.IsDataLocked(sessionToken);

            return retVal;
        }

        /// <summary>
        /// Forwards the request object unchanged; only its session token is read, to find the host.
        /// </summary>
        public static IsModelLockedByAdminResponseMessage IsModelLockedByAdmin(IsModelLockedByAdminRequestMessage request)
        {
            // Refresh the ServerHost in case the central file has moved.
            string serverHost = ServerInfo.RevitServerHostNode(request.SessionToken);

            var proxy = GetBufferedProxy(serverHost);
            IModelService clientProxy = proxy.Proxy;
            var response = clientProxy.IsModelLockedByAdmin(request);

            return response;
        }

        /// <summary>
        /// The token is sent to the service but plays no part in routing. The accelerator is looked
        /// up with null, so it is the configured accelerator, not one tied to a model.
        /// </summary>
        public static bool IsServiceAlive(ServiceSessionToken sessionToken, String targetNode)
        {
            var retVal = false;

            string accelerator = ServerInfo.RevitServerAcceleratorNode(null);
            IClientProxy<IModelService> proxy = null;

            // only connect direct if there is no accelerator
            if (string.IsNullOrWhiteSpace(accelerator) || accelerator.Equals(targetNode, StringComparison.CurrentCultureIgnoreCase))
            {
                // Connects directly when there is no accelerator or when the target is the
                // accelerator itself. The comparison ignores case, so an accelerator "acc1" and a
                // target "ACC1" connect directly.
                proxy = GetStreamedProxy(targetNode);
            }
            else
            {
                // Otherwise the liveness probe is routed through the accelerator to the target.
                proxy = GetRoutedProxy(accelerator, targetNode);
            }

            IModelService clientProxy = proxy.Proxy;
            retVal = clientProxy.IsServiceAlive(sessionToken);

            return retVal;
        }

        /// <summary>
        /// The product, data format and permissions versions are forwarded as given; the identity
        /// the node returns for the new model is returned unchanged.
        /// </summary>
        public static ModelIdentity CreateModel(ServiceSessionToken sessionToken, String targetNode, string modelPath,
                                                ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion)
        {
            ModelIdentity modelIdentity;

            var proxy = GetBufferedProxy(targetNode);
            IModelService clientProxy = proxy.Proxy;
            modelIdentity = clientProxy.CreateModel(sessionToken, modelPath, productReleaseVersion, dataFormatVersion, permissionsFormatVersion);

            return modelIdentity;
        }


        /// <summary>
        /// Runs on the token's current host and returns the service's success flag for the upgrade
        /// to the given versions.
        /// </summary>
        public static bool UpgradeModel(ServiceModelSessionToken sessionToken, ProductReleaseVersion productReleaseVersion,
                                              DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion)
        {
            bool retVal = false;

            // Refresh the ServerHost in case the central file has moved.
            string serverHost = ServerInfo.RevitServerHostNode(sessionToken);

            var proxy = GetBufferedProxy(serverHost);
            IModelService clientProxy = proxy.Proxy;
            retVal = clientProxy.UpgradeModel(sessionToken, productReleaseVersion, dataFormatVersion, permissionsFormatVersion);

            return retVal;
        }

        /// <summary>
        /// Returns the limit the named node reports; the starting 0 is always replaced by the
        /// service result.
        /// </summary>
        public static int GetMaxModelPathLength(ServiceSessionToken sessionToken, string targetNode)
        {
            var retVal = 0;

            var proxy = GetBufferedProxy(targetNode);
            IModelService clientProxy = proxy.Proxy;
            retVal = clientProxy.GetMaxModelPathLength(sessionToken);

            return retVal;
        }

        /// <summary>
        /// First step of a save. The arguments are wrapped in a SaveRequestMessage sent over the
        /// routed proxy, and only the Result flag of the response is returned.
        /// </summary>
        public static bool BeginSave(ServiceModelSessionToken sessionToken, VersionNumber version, bool bFirstPassForCreateNewCentral)
        {
            BeginSaveResponseMessage retVal;

            var requestMsg = new SaveRequestMessage();
            requestMsg.SessionToken = sessionToken;
            requestMsg.Version = version;
            requestMsg.FirstPassForCreateNewCentral = bFirstPassForCreateNewCentral;

            var proxy = GetRoutedProxy(sessionToken);
            IModelService clientProxy = proxy.Proxy;
            retVal = clientProxy.BeginSave(requestMsg);

            return retVal.Result;
        }

        /// <summary>
        /// Second step of a save, sent over the routed proxy like BeginSave. It carries the
        /// comment, latest episode GUID and creationDate, and returns the model identity from the
        /// response.
        /// </summary>
        public static ModelIdentity CommitSave(ServiceModelSessionToken sessionToken, VersionNumber version,
                                                string comment, EpisodeGuid latestEpisodeGUID, EpisodeGuid creationDate)
        {
            var requestMsg = new CommitSaveRequestMessage();
            requestMsg.SessionToken = sessionToken;
            requestMsg.Version = version;
            requestMsg.Comment = comment;
            requestMsg.LatestEpisodeGuid = latestEpisodeGUID;
            requestMsg.CreationDate = creationDate;

            var proxy = GetRoutedProxy(sessionToken);
            IModelService clientProxy = proxy.Proxy;
            CommitSaveResponseMessage retValMsg = clientProxy.CommitSave(requestMsg);

            return retValMsg.ModelIdentity;
        }

        /// <summary>
        /// Reads the data format version of the token's model from its current host.
        /// </summary>
        public static DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken)
        {
            DataFormatVersion retVal;

            // Refresh the ServerHost in case the central file has moved.
            string serverHost = ServerInfo.RevitServerHostNode(sessionToken);

            var proxy = GetBufferedProxy(serverHost);
            IModelService clientProxy = proxy.Proxy;
            retVal = clientProxy.ModelDataFormatVersion(sessionToken);

            return retVal;
        }

        public static DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken, string localServer)
        {

            DataFormatVersion retVal = DataFormatVersion.DataFormatV2013;

            // Refresh the ServerHost in case the central file has moved.
            string serverHost = ServerInfo.RevitServerHostNode(sessionToken);

            var proxy = GetBufferedProxy(serverHost);
            IModelService clientProxy = proxy.Proxy;
            retVal = clientProxy.ModelDataFormatVersion(sessionToken);

            return retVal;
        }

        /// <summary>
        /// Asks the node itself whether it is a host; ListSubFoldersAndModels uses this as its
        /// guard.
        /// </summary>
        public static bool IsHostNode(string targetNode) 
        {
            var retVal = false;

            var proxy = GetBufferedProxy(targetNode);
            IModelService clientProxy = proxy.Proxy;
            retVal = clientProxy.IsHostNode();

            return retVal;
        }

        /// <summary>
        /// Requests the file by token, creationDate and source path, then copies the returned
        /// stream into the target file. It returns true only after the copy finishes; every failure
        /// is thrown.
        /// </summary>
        private static bool performDownload(ref IModelService proxy, ServiceSessionToken sessionToken, string sourceFile,
                                           string targetFile, EpisodeGuid creationDate)
        {
            using (var fileStream = proxy.DownloadFile(new FileDownloadRequestMessage(sessionToken,
                                                                        creationDate, sourceFile)))
            {
                // A null stream becomes a CommunicationException before any local folder or file
                // is created.
                if (fileStream.Stream == null)
                {
                    throw new CommunicationException("Null stream returned");
                }

                // make target dirs
                string targetDir = Path.GetDirectoryName(targetFile);
                // A bare file name has an empty directory part, so nothing is created. Otherwise
                // CreateDirectory makes every missing level of the path.
                if (!String.IsNullOrEmpty(targetDir))
                    Directory.CreateDirectory(targetDir);

                DateTime beginTime = DateTime.Now;

                // The log line prints the date and time to the second, then the milliseconds
                // padded to three digits, so 42 ms appears as 042.
                DataStorageClientUtils.LogMessage(string.Format("Time: {0}:{1:d3} Beginning to download: {2}", beginTime.ToString("M/d/yyyy HH:mm:ss"), beginTime.Millisecond, sourceFile));

                // FileMode.Create overwrites an existing target file, starting from an empty file.
                using (var localStream = File.Open(targetFile, FileMode.Create, FileAccess.Write))
                {
                    // Copies in 16384-byte chunks and writes only the count each Read returns. For
                    // example, a 40000-byte stream is read as 16384, 16384 and 7232 bytes, and the
                    // next Read returns 0, which ends the loop.
                    byte[] buffer = new byte[16384];
                    int length = 0;
                    do
                    {
                        length = fileStream.Stream.Read(buffer, 0, buffer.Length);
                        if (length > 0)
                        {
                            localStream.Write(buffer, 0, length);
                        }
                    } while (length > 0);
                }
                // Closes the remote stream after the local file is closed and before the response
                // object is disposed by its using block.
                fileStream.Stream.Close();
            }
            return true;
        }

        /// <summary>
        /// Each entry is a name, optionally followed by '|' and a file time. Names without '|' are
        /// copied as they are, and two-field entries have their time re-encoded. Entries that split
        /// into more than two fields are not added, so the result can be shorter than the input;
        /// order is kept.
        /// </summary>
        private static ArrayList ConvertToLocalTime(ArrayList listOfModelsOrFolders)
        {
            var convertedList = new ArrayList(listOfModelsOrFolders.Count);
            for (int i = 0; i < listOfModelsOrFolders.Count; ++i)
            {
                // The cast requires every element to be a string; any other element type throws
                // InvalidCastException.
                var s = (string) listOfModelsOrFolders[i];
                string[] fields = s.Split('|');
                if (fields.Length == 1)
                {
                    convertedList.Add(fields[0]);
                }
                else if (fields.Length == 2)
                {
                    // The second field holds a Windows file time, which counts 100-nanosecond
                    // ticks since 1601 UTC. It is read as UTC and its local clock time is
                    // re-encoded as is. At UTC+2 the stored number grows by 2 × 36,000,000,000 ticks.
                    DateTime dt = DateTime.FromFileTimeUtc(Convert.ToInt64(fields[1]));
                    convertedList.Add(fields[0] + '|' + DateTime.SpecifyKind(dt.ToLocalTime(), DateTimeKind.Utc).ToFileTimeUtc().ToString());
                }
            }
            return convertedList;
        }

        #region Create Proxies

        /// <summary>
        /// The default overload asks for a cached proxy.
        /// </summary>
        private static IClientProxy<IModelService> GetRoutedProxy(ServiceModelSessionToken serviceModelSessionToken)
        {
            return GetRoutedProxy(serviceModelSessionToken, true);
        }

        private static IClientProxy<IModelService> GetRoutedProxy(ServiceModelSessionToken serviceModelSessionToken, bool useCache)
        {
            // localhost is used for testing and there isn't an accelerator in this case.
            string accelerator = ServerInfo.RevitServerAcceleratorNode(serviceModelSessionToken);
            string hostNode = ServerInfo.RevitServerHostNode(serviceModelSessionToken);

            // The check ignores case. For example, no accelerator gives a direct streamed proxy to
            // the host, while accelerator "acc1" with host "host1" gives a proxy routed through
            // acc1.
            bool noAccelerator = string.IsNullOrWhiteSpace(accelerator) || accelerator.Equals(hostNode, StringComparison.CurrentCultureIgnoreCase);

            // only connect direct if there is no accelerator
            if (noAccelerator)
            {
                return GetStreamedProxy(hostNode, useCache);
            }

            return GetRoutedProxy(accelerator, hostNode, useCache);
        }

        private static IClientProxy<IModelService> GetStreamedProxy(string targetNode)
        {
            return GetStreamedProxy(targetNode, true);
        }

        /// <summary>
        /// Secured or plain is decided on every call, so a change to the setting takes effect on
        /// the next proxy request.
        /// </summary>
        private static IClientProxy<IModelService> GetStreamedProxy(string targetNode, bool useCache)
        {
            if (!DataStorageServices.RevitDBService.accessServerSecured())
            {
                return ProxyProvider.Instance.GetStreamedProxy<IModelService>(targetNode, useCache);
            }
            else
            {
                return ProxyProvider.Instance.GetSecuredStreamedProxy<IModelService>(targetNode, useCache);
            }
        }

        private static IClientProxy<IModelService> GetRoutedProxy(string viaNode, string targetNode)
        {
            return GetRoutedProxy(viaNode, targetNode, true);
        }

        /// <summary>
        /// The routed proxy goes through the ILocalService on viaNode to reach the IModelService on
        /// targetNode. It uses the secured variant when server access is secured.
        /// </summary>
        private static IClientProxy<IModelService> GetRoutedProxy(string viaNode, string targetNode, bool useCache)
        {
            if (!DataStorageServices.RevitDBService.accessServerSecured())
            {
                return ProxyProvider.Instance.GetRoutedProxy<ILocalService, IModelService>(viaNode, targetNode, useCache);
            }
            else
            {
                return ProxyProvider.Instance.GetSecuredRoutedProxy<ILocalService, IModelService>(viaNode, targetNode, useCache);
            }
        }

        /// <summary>
        /// This is used when the the session token is not used or if the session token is insufficient
        /// for determining the route. There isn't an accelerator in this case.
        /// </summary>
        /// <param name="targetNode">The node to connect to</param>
        /// <returns>A buffered proxy to the model service on the node</returns>
        private static IClientProxy<IModelService> GetBufferedProxy(string targetNode)
        {
            return GetBufferedProxy(targetNode, true);
        }

        /// <summary>
        /// Connects straight to the node, using the secured buffered variant when server access is
        /// secured and the plain one otherwise.
        /// </summary>
        private static IClientProxy<IModelService> GetBufferedProxy(string targetNode, bool useCache)
        {
            if (!DataStorageServices.RevitDBService.accessServerSecured())
            {
                return ProxyProvider.Instance.GetBufferedProxy<IModelService>(targetNode, useCache);
            }
            else
            {
                return ProxyProvider.Instance.GetSecuredBufferedProxy<IModelService>(targetNode, useCache);
            }

        }

        #endregion Create Proxies
    }
}
