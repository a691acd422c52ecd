using System;
using System.Collections;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.IO;

using RS = Autodesk.Revit.RS;
using Autodesk.Revit.RS.Common;
using Autodesk.Revit.RS.Common.ClientServer;
using Autodesk.Revit.RS.Common.ClientServer.Helper;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model;

using Autodesk.Social.Services.Files.ServiceContracts.Client.Internals;
using CommandServiceClient.Exceptions;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Local;
using System.ServiceModel.Description;
using System.Security.Cryptography;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using DataStorageClient;

namespace CommandServiceClient
{
    public static class DataStorageDataClientImplementation
    {
        /// <summary>
        /// Submits request to Commandservice to download a file.
        /// </summary>
        /// <param name="token">session token to uniquely identify the login session for the user and model</param>
        /// <param name="sourceFile">metavis model file name</param>
        /// <param name="targetFile">target location on the current machine to download requested file</param>
        /// <param name="acceleratorNode">accelerator machine</param>
        /// <param name="hostNode">host machine</param>
        /// <returns>true for success false for failure</returns>
        public static bool DownloadFile(ServiceSessionToken token, string sourceFile, string targetFile, string acceleratorNode,
                                               string hostNode)
        {
            bool retVal = false;
            try
            {
                
                IClientProxy<IModelService> cp = null;
                // In failover the request is routed to the host itself (host, host) so it bypasses
                // the accelerator; otherwise it goes through the accelerator to the host.
                if(ServerInfo.ConnectionState == ServerInfo.ConnectionStateEnum.Failover)
                    cp = ProxyProvider.Instance.GetRoutedProxy<ILocalService, IModelService>(hostNode, hostNode);
                else
                    cp = ProxyProvider.Instance.GetRoutedProxy<ILocalService, IModelService>(acceleratorNode, hostNode);

                IModelService proxy = cp.Proxy;

                // The session token rides inside the file name after a "|" separator, so the
                // single string passed in FileDownloadMessage carries both. For example
                // "model.rvt" becomes "model.rvt|" followed by token.ToString().
                sourceFile = sourceFile + "|" + token.ToString();

                retVal = performDownload(ref proxy, sourceFile, targetFile);
            }
            catch (Exception e)
            {
                // Logs the message only and rethrows unchanged, so callers still see the original
                // exception type and stack for fault mapping.
                DataStorageClientUtils.LogMessage(e.Message);
                throw;
            }

            // Only reached when performDownload returns, and that path always yields true. Every
            // failure surfaces as an exception, not as false.
            return retVal;
        }

        /// <summary>
        /// Streams the server's file into targetFile, overwriting any existing file. Returns true
        /// on completion and throws on a null stream or any I/O failure.
        /// </summary>
        private static bool performDownload(ref IModelService proxy, string sourceFile, string targetFile)
        {
            // Disposing the message closes the underlying response stream even if reading or
            // writing throws part way.
            using (FileDownloadMessageStream message = proxy.DownloadFile(new FileDownloadMessage(sourceFile)))
            {
                if (message.Stream == null)
                {
                    // A null stream is treated as a communication failure, so
                    // IsServiceCommunicationException classifies it like other channel errors.
                    throw new CommunicationException("Null stream returned");
                }
                else
                {
                    string targetDir = Path.GetDirectoryName(targetFile);
                    // GetDirectoryName returns null or empty for a bare file name or a root path.
                    // Creation is skipped then, and the file lands relative to the working
                    // directory.
                    if (!String.IsNullOrEmpty(targetDir))
                    {
                        // CreateDirectory does nothing when the folder already exists, and it
                        // creates any missing parent folders.
                        Directory.CreateDirectory(targetDir);
                    }

                    DateTime currentTime = DateTime.Now;
                    // The format produces a timestamp with millisecond precision, for example
                    // "3/7/2012 14:05:09:042", so the start of a download can be matched against
                    // other log lines.
                    DataStorageClientUtils.LogMessage(String.Format("Time: {0}:{1:d3} Beginning to download: {2}", currentTime.ToString("M/d/yyyy HH:mm:ss"), currentTime.Millisecond, sourceFile));

                    // FileMode.Create truncates an existing target. If the download fails midway,
                    // a partial file is left behind.
                    using (FileStream filestream = File.Open(targetFile, FileMode.Create, FileAccess.Write))
                    {
                        int numBytesRead = 0;
                        do
                        {
                            byte[] dataBuffer = new byte[16 * 1024];
                            // Read may return fewer bytes than requested. Only zero marks the end
                            // of the stream, so the loop keeps going until then and writes exactly
                            // numBytesRead each pass.
                            numBytesRead = message.Stream.Read(dataBuffer, 0, dataBuffer.Length);

                            if (numBytesRead > 0)
                            {
                                filestream.Write(dataBuffer, 0, numBytesRead);
                            }
                        }
                        while (numBytesRead > 0);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Submits a request to Revit Server's Central Server to get the list of model and data files.
        /// </summary>
        public static ValidationStatus GetListOfModelDataFilesWithoutLocking(ServiceModelSessionToken sessionToken, out ArrayList modelDataFiles, string hostNode)
        {
            ValidationStatus status = ValidationStatus.Success;
            modelDataFiles = null;
            // A buffered proxy goes straight to the host node, unlike the download and liveness
            // calls, which are routed. The same pattern applies to the queries below.
            IClientProxy<IModelService> harvestserviceProxy = ProxyProvider.Instance.GetBufferedProxy<IModelService>(hostNode);
            IModelService proxy = harvestserviceProxy.Proxy;
            // modelDataFiles stays null if the call throws before the out value is assigned.
            status = proxy.GetListOfModelDataFilesWithoutLocking(sessionToken, out modelDataFiles);
            return status;
        }

        /// <summary>
        /// Submits request to Central Server to check if model exists
        /// </summary>
        /// <param name="sessionToken">session token to uniquely identify the login session for the user and model</param>
        /// <returns>true for exists false for not</returns>
        public static bool ModelExists(ServiceModelSessionToken sessionToken, string hostNode)
        {
            bool retVal = false;

            IClientProxy<IModelService> harvestserviceProxy = ProxyProvider.Instance.GetBufferedProxy<IModelService>(hostNode);
            IModelService proxy = harvestserviceProxy.Proxy;
            retVal = proxy.ModelExists(sessionToken);

            return retVal;
        }

        /// <summary>
        /// Submits request to Central Server to check if the requested model exists in the given folder
        /// </summary>
        /// <param name="sessionToken">session token to uniquely identify the login session for the user and model</param>
        /// <returns>true for exists false for not</returns>
        public static bool ModelExists(ServiceSessionToken sessionToken, string strModelPath, string hostNode)
        {
            bool retVal = false;

            IClientProxy<IModelService> harvestserviceProxy = ProxyProvider.Instance.GetBufferedProxy<IModelService>(hostNode);
            IModelService proxy = harvestserviceProxy.Proxy;
            retVal = proxy.ModelExists(sessionToken, strModelPath);

            return retVal;
        }
        /// <summary>
        /// Submits request to Central Server to check if the requested folder exists
        /// </summary>
        /// <param name="sessionToken">session token to uniquely identify the login session for the user and model</param>
        /// <param name="strFolderPath">folder path</param>
        /// <param name="hostNode">host machine</param>
        /// <returns>true for exists false for not</returns>
        public static bool FolderExists(ServiceSessionToken sessionToken, string strFolderPath, string hostNode)
        {
            bool retVal = false;

            IClientProxy<IModelService> harvestserviceProxy = ProxyProvider.Instance.GetBufferedProxy<IModelService>(hostNode);
            IModelService proxy = harvestserviceProxy.Proxy;
            retVal = proxy.FolderExists(sessionToken, strFolderPath);

            return retVal;
        }

        /// <summary>
        /// Submits request to Central Server to check if the given model path is a valid server model path
        /// </summary>
        /// <param name="sessionToken">session token to uniquely identify the login session for the user and model</param>
        /// <returns>true for valid false for not</returns>
        public static bool IsValidServerModelPath(ServiceSessionToken sessionToken, string strModelPath, string hostNode)
        {
            bool retVal = false;

            IClientProxy<IModelService> harvestserviceProxy = ProxyProvider.Instance.GetBufferedProxy<IModelService>(hostNode);
            IModelService proxy = harvestserviceProxy.Proxy;
            retVal = proxy.IsValidServerModelPath(sessionToken, strModelPath);

            return retVal;
        }

        /// <summary>
        /// Submits request to Central Server to identify a model
        /// </summary>
        /// <param name="sessionToken">session token to uniquely identify the login session for the user and model</param>
        /// <param name="modelPath">model path to identify model</param>
        /// <param name="bUsedForAccess">indicates if it's need to update access time</param>
        public static ModelIdentity IdentifyModel(ServiceSessionToken sessionToken, string modelPath, bool bUsedForAccess, string hostNode)
        {
            ModelIdentity retVal;

            IClientProxy<IModelService> harvestserviceProxy = ProxyProvider.Instance.GetBufferedProxy<IModelService>(hostNode);
            IModelService proxy = harvestserviceProxy.Proxy;
            retVal = proxy.IdentifyModel(sessionToken, modelPath, bUsedForAccess);

            return retVal;
        }
        /// <summary>
        /// Submits request to Central Server to locate a model
        /// </summary>
        /// <param name="sessionToken">session token to uniquely identify the login session for the user and model</param>
        /// <param name="modelIdentity">model identity to locate the model</param>
        public static string LocateModel(ServiceSessionToken sessionToken, ModelIdentity modelIdentity, string hostNode)
        {
            IClientProxy<IModelService> harvestserviceProxy = ProxyProvider.Instance.GetBufferedProxy<IModelService>(hostNode);
            IModelService proxy = harvestserviceProxy.Proxy;
            return proxy.LocateModel(sessionToken, modelIdentity);
        }

        /// <summary>
        /// Submits request to Central Service to lock the model with specified options
        /// </summary>
        public static LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, string hostNode)
        {
            LockStatus retVal;
            IClientProxy<IModelService> harvestserviceProxy = ProxyProvider.Instance.GetBufferedProxy<IModelService>(hostNode);
            IModelService proxy = harvestserviceProxy.Proxy;
            // The third argument is always true here. Callers cannot choose a different value.
            retVal = proxy.LockData(sessionToken, lockOptions, true);
            return retVal;
        }
        /// <summary>
        /// Submits request to Central Server to unlock the model
        /// </summary>
        /// <param name="sessionToken">session token to uniquely identify the login session for the user and model</param>
        /// <returns>the resulting lock status</returns>
        public static LockStatus UnlockData(ServiceModelSessionToken sessionToken, string hostNode)
        {
            LockStatus retVal;
            IClientProxy<IModelService> harvestserviceProxy = ProxyProvider.Instance.GetBufferedProxy<IModelService>(hostNode);
            IModelService proxy = harvestserviceProxy.Proxy;
            retVal = proxy.UnlockData(sessionToken);
            return retVal;
        }
        /// <summary>
        /// Submits request to Central Server to check if the model is locked. It checks both data lock and permission lock
        /// </summary>
        /// <param name="sessionToken">session token to uniquely identify the login session for the user and model</param>
        /// <returns>true for locked false otherwise</returns>
        public static bool IsDataLocked(ServiceModelSessionToken sessionToken, string hostNode)
        {
            bool retVal;
            IClientProxy<IModelService> harvestserviceProxy = ProxyProvider.Instance.GetBufferedProxy<IModelService>(hostNode);
            IModelService proxy = harvestserviceProxy.Proxy;
            retVal = proxy.IsDataLocked(sessionToken);
            return retVal;
        }
        /// <summary>
        /// Submits a request to Central Server to check if the model (both data lock and permission lock) are locked by admin 
        /// for given Admin lock ID or any other admin lock ID.
        /// </summary>
        /// <param name="request">Message containing modelpath, sessionid and admin lock id.</param>
        /// <returns>the response message from the server</returns>
        public static IsModelLockedByAdminResponseMessage IsModelLockedByAdmin(IsModelLockedByAdminMessage request, string hostNode)
        {
            IsModelLockedByAdminResponseMessage retVal;
            IClientProxy<IModelService> harvestserviceProxy = ProxyProvider.Instance.GetBufferedProxy<IModelService>(hostNode);
            IModelService proxy = harvestserviceProxy.Proxy;
            retVal = proxy.IsModelLockedByAdmin(request);
            return retVal;
        }
        /// <summary>
        /// Submits a request to local server to check if central server is alive
        /// </summary>
        public static bool IsServiceAlive(ServiceSessionToken sessionToken, string acceleratorNode, string hostNode)
        {
            bool retVal = false;
            IClientProxy<IModelService> cp = null;
            // Uses the same routing rule as DownloadFile: direct to the host in failover,
            // otherwise through the accelerator. The check therefore tests the path that downloads
            // would use.
            if(ServerInfo.ConnectionState == ServerInfo.ConnectionStateEnum.Failover)
                cp = ProxyProvider.Instance.GetRoutedProxy<ILocalService, IModelService>(hostNode, hostNode);
            else           
                cp = ProxyProvider.Instance.GetRoutedProxy<ILocalService, IModelService>(acceleratorNode, hostNode);

            IModelService proxy = cp.Proxy;
            retVal = proxy.IsServiceAlive(sessionToken);

            return retVal;
        }

        /// <summary>
        /// Submits a request to Central Server to get the max model path,
        /// and that is used to check if the model path is too long.
        /// </summary>
        public static int GetMaxModelPathLength(ServiceSessionToken sessionToken, string hostNode)
        {
            IClientProxy<IModelService> harvestserviceProxy = ProxyProvider.Instance.GetBufferedProxy<IModelService>(hostNode);
            IModelService proxy = harvestserviceProxy.Proxy;
            return proxy.GetMaxModelPathLength(sessionToken);
        }


        /// <summary>
        /// Returns the data format version of the model to user
        /// </summary>
        public static DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken, string hostNode)
        {
            // UnSet is only an initial value. It is overwritten by whatever the server returns, or
            // the method throws before returning.
            DataFormatVersion formatVersion = DataFormatVersion.UnSet;
            IClientProxy<IModelService> harvestserviceProxy = ProxyProvider.Instance.GetBufferedProxy<IModelService>(hostNode);
            IModelService proxy = harvestserviceProxy.Proxy;
            formatVersion = proxy.ModelDataFormatVersion(sessionToken);
            return formatVersion;

        }



    }
}
