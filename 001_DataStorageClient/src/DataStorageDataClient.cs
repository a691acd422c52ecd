/*
 * Exposes static calls to the data storage service: each public method forwards its arguments to
 * the matching DataStorageDataClientImplementation method through a Retry object. When that call
 * throws, the exception goes through a handler chain, and the method returns a fallback value such
 * as false, null, 0, a new VersionNumber, ModelIdentity.InvalidModelIdentity or
 * DataFormatVersion.UnknownNewest. Calls written as Retry.FuncWith… use the lazily built shared
 * instance. File transfers, GetSize and the save calls build a per-call host failover Retry from
 * the token's ModelIdentity. Unlock, IsDataLocked and CommitSave run their call inside a using
 * block of PatientOperationRetry paired with a model lock contention algorithm. Lock, unlock and
 * admin-lock operations first try their own filters, then fall through to handleException, which
 * tries a fixed sequence of handlers before HandleServiceDataException.
 */
namespace DataStorageClient
{
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.Management;
    using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
    using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
    using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
    using System.ServiceModel;
    using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
    using System.IO;
    using DataStorageClient.Exceptions;

    public static class DataStorageDataClient
    {
        /// <summary>
        /// Backing field for the Retry property; it stays null until the first get, and assigning
        /// null through the setter makes the next get build a new instance.
        /// </summary>
        private static Retry m_retryObj;

        /// <summary>
        /// Shared Retry used by every call written as Retry.FuncWith…; it is created on first use
        /// with GeneralRetryAlgo(1) and false, and the setter lets callers swap in another instance
        /// for all later calls.
        /// </summary>
        private static Retry Retry
        {
            get
            {
                if (null == m_retryObj)
                {
                    m_retryObj = new Retry(new GeneralRetryAlgo(1), false);
                }
                return m_retryObj;
            }
            set
            {
                m_retryObj = value;
            }
        }

        /// <summary>
        /// Tries each handler in a fixed order and stops at the first one that reports the
        /// exception as handled, so an exception matching several handlers only reaches the
        /// earliest. The token is narrowed to ServiceModelSessionToken (null otherwise, or when
        /// callers pass null), and only the model-missing handler receives it.
        /// </summary>
        internal static void handleException(Exception e, ServiceSessionToken sessionToken)
        {
            ServiceModelSessionToken st = null;
            if (sessionToken != null && sessionToken is ServiceModelSessionToken)
                st = sessionToken as ServiceModelSessionToken;

            // Rethrown before any handler sees it, so this exception type always escapes to the
            // caller of the public method instead of producing a fallback return value.
            if (e is ServerCommandSkippedException)
                throw e;
            if (DataStorageExceptionHandlerUtility.HandleServiceCommunicationException(e))
                return;
            if (DataStorageExceptionHandlerUtility.HandleModelMissingException(e, st))
                return;
            if (DataStorageExceptionHandlerUtility.HandleModelCorruptedException(e))
                return;
            if (DataStorageExceptionHandlerUtility.HandleModelLockAbortedException(e))
                return;
            if (DataStorageExceptionHandlerUtility.HandleModelIncompatibleOldVersionException(e))
                return;
            if (DataStorageExceptionHandlerUtility.HandleAuthorizationException(e))
                return;
            if (DataStorageExceptionHandlerUtility.HandleIncompatibleOverwritten(e))
                return;
            if (DataStorageExceptionHandlerUtility.HandleServerLowDiskSpaceException(e))
                return;

            // Fallback for any exception none of the earlier handlers claimed.
            DataStorageExceptionHandlerUtility.HandleServiceDataException(e);
        }

        /// <summary>
        /// Builds a host failover Retry from sessionToken.ModelIdentity on every call; a null token
        /// causes a NullReferenceException inside the try, which is then routed through
        /// handleException like a service error.
        /// </summary>
        public static bool DeleteFile(ServiceModelSessionToken sessionToken, String strFileToDelete)
        {
            try
            {
                Retry newRetry = new Retry(new HostFailoverRetryAlgo(sessionToken.ModelIdentity), false);
                // The generic arguments list the return type first, then the parameter types;
                // together they select the DeleteFile overload whose signature matches.
                return newRetry.FuncWith2Params<bool, ServiceModelSessionToken, String> (DataStorageDataClientImplementation.DeleteFile, sessionToken, strFileToDelete);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
                return false;
            }

        }

        public static bool UploadFile(ServiceModelSessionToken sessionToken, String strLocalSrcFile, String strServerDestFile)
        {
            try
            {
                Retry newRetry = new Retry(new HostFailoverRetryAlgo(sessionToken.ModelIdentity), false);
                return newRetry.FuncWith3Params<bool, ServiceModelSessionToken, String, String> (DataStorageDataClientImplementation.UploadFile, sessionToken, strLocalSrcFile, strServerDestFile);
            }
            catch (Exception e)
            {
                // Only the file name part is tested, case-insensitively, so
                // "Data\elementpermissions_1.dat" goes to the permissions client's handler, while
                // "ElementPermissions\model.dat" has file name "model.dat" and goes to
                // handleException.
                if (Path.GetFileName(strServerDestFile).StartsWith("ElementPermissions", StringComparison.InvariantCultureIgnoreCase))
                {
                    DataStoragePermissionsClient.handleException(e, sessionToken);
                }
                else
                {
                    handleException(e, sessionToken);
                }

                return false;
            }

        }

        public static bool DownloadFile(ServiceModelSessionToken sessionToken, String strServerSrcFile, String strLocalDestFile, EpisodeGuid creationDate)
        {
            try
            {
                Retry newRetry = new Retry(new HostFailoverRetryAlgo(sessionToken.ModelIdentity), false);
                return newRetry.FuncWith4Params<bool, ServiceModelSessionToken, String, String, EpisodeGuid> (DataStorageDataClientImplementation.DownloadFile, sessionToken, strServerSrcFile, strLocalDestFile, creationDate);
            }
            catch (Exception e)
            {
                // Same routing as UploadFile, keyed on the server source file name rather than the
                // destination.
                if (Path.GetFileName(strServerSrcFile).StartsWith("ElementPermissions", StringComparison.InvariantCultureIgnoreCase))
                {
                    DataStoragePermissionsClient.handleException(e, sessionToken);
                }
                else
                {
                    handleException(e, sessionToken);
                }
                return false;
            }
        }

        /// <summary>
        /// Unlike DownloadFile, there is no permissions-file routing here; every failure goes
        /// through handleException with the token.
        /// </summary>
        public static bool DownloadFileWithPrivateProxy(ServiceModelSessionToken token, String sourceFile, String destFile, EpisodeGuid creationDate)
        {
            try
            {
                Retry newRetry = new Retry(new HostFailoverRetryAlgo(token.ModelIdentity), false);
                return newRetry.FuncWith4Params<bool, ServiceModelSessionToken, String, String, EpisodeGuid> (DataStorageDataClientImplementation.DownloadFileWithPrivateProxy, token, sourceFile, destFile, creationDate);
            }
            catch (Exception e)
            {
                handleException(e, token);
                return false;
            }
        }

        /// <summary>
        /// Both out lists are nulled before the call, because C# needs them assigned on every path.
        /// They are nulled again in the catch so that a caller never sees lists the failed call may
        /// have partly assigned.
        /// </summary>
        public static bool ListSubFoldersAndModels(ServiceSessionToken sessionToken, String targetNode, string relativeFolderPath, out ArrayList subFolderList, out ArrayList modelList)
        {
            subFolderList = null;
            modelList = null;

            try
            {
                // Assigning the method group to this delegate type selects the overload of
                // DataStorageDataClientImplementation.ListSubFoldersAndModels that takes three
                // inputs and fills two ArrayList outputs.
                Retry.delBoolSTTUUiiioo<ServiceSessionToken, string, ArrayList> listSubFoldersAndModelsImplementation = DataStorageDataClientImplementation.ListSubFoldersAndModels;

                return Retry.RetBoolThreeDiffParamIIIOO<ServiceSessionToken, string, ArrayList>(listSubFoldersAndModelsImplementation, sessionToken, targetNode, relativeFolderPath, out subFolderList, out modelList);
            }
            catch (Exception e)
            {
                subFolderList = null;
                modelList = null;
                handleException(e, sessionToken);
                return false;
            }
        }

        public static ValidationStatus GetListOfModelDataFilesWithoutLocking(ServiceModelSessionToken sessionToken,
            out ArrayList modelDataFiles)
        {
            // Starts at the zero value of ValidationStatus; that value is returned whenever the
            // call throws and the handlers let control come back.
            ValidationStatus status = 0;
            modelDataFiles = null;

            try
            {
                Retry.delValStatSTio<ServiceModelSessionToken, ArrayList> getListOfModelDataFilesWithoutLockingImplementation = DataStorageDataClientImplementation.GetListOfModelDataFilesWithoutLocking;

                status = Retry.RetValidationStatusTwoDiffParamIO<ServiceModelSessionToken, ArrayList>(getListOfModelDataFilesWithoutLockingImplementation, sessionToken, out modelDataFiles);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            return status;
        }

        /// <summary>
        /// The three ModelExists overloads differ only in which inputs they send; the generic
        /// argument list on each FuncWith call picks the matching implementation overload.
        /// </summary>
        public static bool ModelExists(ServiceModelSessionToken sessionToken)
        {
            try
            {
                return Retry.FuncWith1Params<bool, ServiceModelSessionToken> (DataStorageDataClientImplementation.ModelExists, sessionToken);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
                return false;
            }
        }

        /// <summary>
        /// Takes a plain ServiceSessionToken plus node and path, so it can be used before a model
        /// token exists; handleException then passes no model token to the model-missing handler.
        /// </summary>
        public static bool ModelExists(ServiceSessionToken sessionToken, String targetNode, String strModelPath)
        {
            try
            {
                return Retry.FuncWith3Params<bool, ServiceSessionToken, String, String> (DataStorageDataClientImplementation.ModelExists, sessionToken, targetNode, strModelPath);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
                return false;
            }
        }

        public static bool ModelExists(ServiceModelSessionToken sessionToken, String targetNode)
        {
            try
            {
                return Retry.FuncWith2Params<bool, ServiceModelSessionToken, String> (DataStorageDataClientImplementation.ModelExists, sessionToken, targetNode);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
                return false;
            }

        }

        /// <summary>
        /// A FaultException&lt;ArgumentFault&gt; escaping the Retry call is read as "folder does
        /// not exist" and returns false without going through handleException; every other
        /// exception takes the normal route.
        /// </summary>
        public static bool FolderExists(ServiceSessionToken sessionToken, String targetNode, String strFolderPath)
        {
            try
            {
                return Retry.FuncWith3Params<bool, ServiceSessionToken, String, String> (DataStorageDataClientImplementation.FolderExists, sessionToken, targetNode, strFolderPath);
            }
            catch (FaultException<ArgumentFault>)
            {
                return false;
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
                return false;
            }
        }

        /// <summary>
        /// Looks for another process named "Revit" owned by the same user name as this process,
        /// comparing names after ToLower. It returns true at the first match. If neither owner can
        /// be read, both names are empty strings, so they compare equal and count as a match.
        /// </summary>
        public static bool MultipleRevitApplicationsAreOpen()
        {
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                string currentUser = ProcessUserName(currentProcess.Id).ToLower();
                // This list includes the current process when its name is "Revit", which is why
                // its own Id is skipped below.
                Process[] matchingProcesses = Process.GetProcessesByName("Revit");
                foreach (Process p in matchingProcesses)
                {
                    if (p.Id != currentProcess.Id)
                    {
                        if (ProcessUserName(p.Id).ToLower() == currentUser)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                // No token is available here, so the model-missing handler in the chain receives
                // null.
                handleException(e, null);
                return false;
            }
        }

        /// <summary>
        /// Queries WMI's Win32_Process for the given id and calls its GetOwner method; the int id
        /// only ever adds digits and possibly a minus sign to the query text. It returns the
        /// owner's user name from the first object whose call reports 0, or an empty string when no
        /// object matches or every call fails.
        /// </summary>
        private static string ProcessUserName(int processId)
        {
            string query = "Select * From Win32_Process Where ProcessID = " + processId;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            ManagementObjectCollection processList = searcher.Get();

            foreach (ManagementObject obj in processList)
            {
                // One-element argument array: InvokeMethod copies GetOwner's first out value, the
                // user name, back into args[0]; the domain is not captured, so the same user name
                // in two domains compares equal.
                string[] args = new string[] { string.Empty };
                int returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", args));
                if (returnVal == 0)
                {
                    return args[0];
                }
            }
            return "";
        }

        public static VersionNumber LatestModelVersion(ServiceModelSessionToken sessionToken)
        {
            // This instance is replaced by the service response on success; on failure the method
            // returns a fresh VersionNumber instead of reading it.
            LatestModelVersionResponseMessage response = new LatestModelVersionResponseMessage();
            LatestModelVersionRequestMessage request = new LatestModelVersionRequestMessage();
            request.SessionToken = sessionToken;

            try
            {
                response = Retry.FuncWith1Params<LatestModelVersionResponseMessage, LatestModelVersionRequestMessage> (DataStorageDataClientImplementation.LatestModelVersion, request);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
                return new VersionNumber();
            }
            return response.Version;
        }

        /// <summary>
        /// Returns a new VersionNumber, not the one from the call, whenever the call throws and
        /// handleException returns.
        /// </summary>
        public static VersionNumber LatestStreamVersion(ServiceModelSessionToken sessionToken, string strStreamName)
        {
            VersionNumber versionNumber = new VersionNumber();
            try
            {
                versionNumber = Retry.FuncWith2Params<VersionNumber, ServiceModelSessionToken, String> (DataStorageDataClientImplementation.LatestStreamVersion,
                    sessionToken, strStreamName);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
                return new VersionNumber();
            }
            return versionNumber;
        }

        /// <summary>
        /// Sends the path inside a request message over a host failover Retry; 0 is returned on
        /// failure, which a caller cannot tell apart from a zero-byte file.
        /// </summary>
        public static ulong GetSize(ServiceModelSessionToken sessionToken, string strFilePath)
        {
            try
            {
                GetSizeRequestMessage req = new GetSizeRequestMessage();
                req.SessionToken = sessionToken;
                req.strFilePath = strFilePath;

                Retry newRetry = new Retry(new HostFailoverRetryAlgo(sessionToken.ModelIdentity), false);
                GetSizeResponseMessage resp = newRetry.FuncWith1Params<GetSizeResponseMessage, GetSizeRequestMessage> (DataStorageDataClientImplementation.GetSize, req);
                return resp.size;
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
                return 0;
            }
        }

        public static bool IsValidServerModelPath(ServiceSessionToken sessionToken, String targetNode, String strModelPath)
        {
            try
            {
                return Retry.FuncWith3Params<bool, ServiceSessionToken, String, String> (DataStorageDataClientImplementation.IsValidServerModelPath, sessionToken, targetNode, strModelPath);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
                return false;
            }
        }

        /// <summary>
        /// Returns null when the call fails and the handlers return, so callers must null-check the
        /// identity.
        /// </summary>
        public static ModelIdentity IdentifyModel(ServiceSessionToken sessionToken, String targetNode, String modelPath, bool bUsedForAccess)
        {
            try
            {
                return Retry.FuncWith4Params<ModelIdentity, ServiceSessionToken, String, String, bool> (DataStorageDataClientImplementation.IdentifyModel, sessionToken, targetNode, modelPath, bUsedForAccess);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
                return null;
            }
        }

        /// <summary>
        /// Both LocateModel overloads return null on a handled failure; the second one also passes
        /// a target node.
        /// </summary>
        public static String LocateModel(ServiceModelSessionToken sessionToken)
        {
            try
            {
                return Retry.FuncWith1Params<String, ServiceModelSessionToken> (DataStorageDataClientImplementation.LocateModel, sessionToken);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
                return null;
            }
        }

        public static String LocateModel(ServiceModelSessionToken sessionToken, String targetNode)
        {
            try
            {
                return Retry.FuncWith2Params<String, ServiceModelSessionToken, String> (DataStorageDataClientImplementation.LocateModel, sessionToken, targetNode);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
                return null;
            }
        }

        /// <summary>
        /// This function handles lock data exceptions, it tries to handle the exception like admin lock, admin busy,
        /// model lock db contention, model lock db and authorization exceptions, if these exceptions are not handled successfully,
        /// then other exceptions will simply be handled by handleException.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="lockStatus">Set to ModelLockBusy on model lock db contention.</param>
        private static void handleLockDataException(Exception e, ref LockStatus lockStatus)
        {
            if (DataStorageExceptionHandlerUtility.HandleAdminLockDBException(e))
                return;
            if (DataStorageExceptionHandlerUtility.HandleAdminLockBusyException(e))
                return;
            // This check only classifies the exception; instead of being handled, contention turns
            // into LockStatus.ModelLockBusy for LockData to return in place of the zero status.
            if (DataStorageExceptionHandlerUtility.IsModelLockDBContentionException(e))
            {
                lockStatus = LockStatus.ModelLockBusy;
                return;
            }
            if (DataStorageExceptionHandlerUtility.HandleModelLockDBException(e))
                return;
            if (DataStorageExceptionHandlerUtility.HandleAuthorizationException(e))
                return;

            // Called with a null token, so the model-missing handler in handleException gets no
            // model token.
            handleException(e, null);
        }

        /// <summary>
        /// This function locks the model data. Exceptions are handled through handleLockDataException.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="lockOptions"></param>
        /// <param name="localModelVersion"></param>
        /// <param name="creationDate">To pass out the latest episode on server.</param>
        /// <returns>LockStatus of LockData.</returns>

        public static LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, ModelVersion localModelVersion, out EpisodeGuid creationDate)
        {
            LockStatus status = 0;
            // Assigned before the try so the out parameter is set on every path; after a failure
            // it may hold whatever the failed call wrote through the out argument.
            creationDate = null;

            try
            {
                Retry.delLockStatusSTUV<ServiceModelSessionToken, uint, ModelVersion, EpisodeGuid> lockDataImplementation = DataStorageDataClientImplementation.LockData;

                // Returns the service status on success; on failure the status stays zero unless
                // handleLockDataException sets ModelLockBusy.
                status = Retry.RetLockStatusFourDiffParamIIIO<ServiceModelSessionToken, uint, ModelVersion, EpisodeGuid>(lockDataImplementation, sessionToken,
                    lockOptions, localModelVersion, out creationDate);
            }
            catch (Exception e)
            {
                handleLockDataException(e, ref status);
            }

            return status;
        }

        public static LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, ModelVersion localModelVersion, out EpisodeGuid creationDate,
            string localServer)
        {
            creationDate = null;
            // A null or empty localServer falls back to the four-argument overload, so both
            // overloads give the same result in that case.
            if (string.IsNullOrEmpty(localServer))
            {
                return LockData(sessionToken, lockOptions, localModelVersion, out creationDate);
            }

            LockStatus status = 0;
            try
            {
                // Selects the implementation overload that takes localServer between lockOptions
                // and the model version.
                Retry.delLockStatusRSTUV<ServiceModelSessionToken, uint, String, ModelVersion, EpisodeGuid> lockDataImplementation = DataStorageDataClientImplementation.LockData;

                status = Retry.RetLockStatusFiveDiffParamIIIIO<ServiceModelSessionToken, uint, String, ModelVersion, EpisodeGuid>(lockDataImplementation, sessionToken,
                    lockOptions, localServer, localModelVersion, out creationDate);
            }
            catch (Exception e)
            {
                handleLockDataException(e, ref status);
            }

            return status;
        }

        /// <summary>
        /// Same filter order as the lock handler, but contention is swallowed without changing any
        /// status and there is no admin-lock-busy check, so UnlockData returns its zero status in
        /// those cases.
        /// </summary>
        private static void handleUnlockDataException(Exception e)
        {
            if (DataStorageExceptionHandlerUtility.HandleAdminLockDBException(e))
                return;
            if (DataStorageExceptionHandlerUtility.IsModelLockDBContentionException(e))
                return;
            if (DataStorageExceptionHandlerUtility.HandleModelLockDBException(e))
                return;
            if (DataStorageExceptionHandlerUtility.HandleAuthorizationException(e))
                return;

            handleException(e, null);
        }

        public static LockStatus UnlockData(ServiceModelSessionToken sessionToken)
        {
            LockStatus status = 0;

            // The call inside the using block runs on this fresh single-attempt Retry that
            // PatientOperationRetry wraps, not on the shared lazily built instance.
            Retry newRetry = new Retry(new GeneralRetryAlgo(1), false);
            // Contention retry algorithm built from the token with the "data" label, paired with
            // the fresh Retry for the duration of the using block.
            PatientOperationRetryAlgo contentionRetryAlgo = new ModelLockDBContentionRetryAlgo(sessionToken, "data");

            // PatientOperationRetry is disposed when the block exits, whether the call returns
            // normally or its exception is handled in the catch.
            using (PatientOperationRetry patientOperationRetry = new PatientOperationRetry(newRetry, contentionRetryAlgo))
            {
                try
                {
                    status = newRetry.FuncWith1Params<LockStatus, ServiceModelSessionToken>(DataStorageDataClientImplementation.UnlockData, sessionToken);
                }
                catch (Exception e)
                {
                    handleUnlockDataException(e);
                }
            }

            return status;
        }

        public static LockStatus UnlockData(ServiceModelSessionToken sessionToken, string localServer)
        {
            // A null or empty localServer gives exactly the behaviour of the single-argument
            // UnlockData.
            if (string.IsNullOrEmpty(localServer))
            {
                return UnlockData(sessionToken);
            }

            LockStatus status = 0;

            Retry newRetry = new Retry(new GeneralRetryAlgo(1), false);
            PatientOperationRetryAlgo contentionRetryAlgo = new ModelLockDBContentionRetryAlgo(sessionToken, "data");

            using (PatientOperationRetry patientOperationRetry = new PatientOperationRetry(newRetry, contentionRetryAlgo))
            {
                try
                {
                    status = newRetry.FuncWith2Params<LockStatus, ServiceModelSessionToken, string>(DataStorageDataClientImplementation.UnlockData, sessionToken,
                        localServer);
                }
                catch (Exception e)
                {
                    handleUnlockDataException(e);
                }
            }

            return status;
        }

        /// <summary>
        /// Answers false both when the data is not locked and when an admin lock DB, contention or
        /// model lock DB exception is recognised, so false does not prove the data is free.
        /// </summary>
        public static bool IsDataLocked(ServiceModelSessionToken sessionToken)
        {
            Retry newRetry = new Retry(new GeneralRetryAlgo(1), false);
            PatientOperationRetryAlgo contentionRetryAlgo = new ModelLockDBContentionRetryAlgo(sessionToken, "data");

            using (PatientOperationRetry patientOperationRetry = new PatientOperationRetry(newRetry, contentionRetryAlgo))
            {
                try
                {
                    return newRetry.FuncWith1Params<bool, ServiceModelSessionToken> (DataStorageDataClientImplementation.IsDataLocked, sessionToken);
                }
                catch (Exception e)
                {
                    if (DataStorageExceptionHandlerUtility.HandleAdminLockDBException(e))
                        return false;
                    if (DataStorageExceptionHandlerUtility.IsModelLockDBContentionException(e))
                        return false;
                    if (DataStorageExceptionHandlerUtility.HandleModelLockDBException(e))
                        return false;
                    handleException(e, sessionToken);
                    return false;
                }
            }
        }

        public static bool IsModelLockedByAdmin(ServiceModelSessionToken sessionToken, out bool isLockedForReadOnly)
        {
            // Set before the try so the out parameter holds false whenever the call fails.
            isLockedForReadOnly = false;
            try
            {
                IsModelLockedByAdminRequestMessage request = new IsModelLockedByAdminRequestMessage();
                request.SessionToken = sessionToken;

                IsModelLockedByAdminResponseMessage response = Retry.FuncWith1Params<IsModelLockedByAdminResponseMessage, IsModelLockedByAdminRequestMessage> (DataStorageDataClientImplementation.IsModelLockedByAdmin, request);

                // On success both flags come from the same response, so the read-only flag matches
                // the admin lock answer.
                isLockedForReadOnly = response.bLockedForReadOnly;

                return response.bModelLockedByAdmin;
            }
            catch (Exception e)
            {
                // The admin lock DB handler gets the first chance; only exceptions it does not
                // claim go on to handleException.
                if (!DataStorageExceptionHandlerUtility.HandleAdminLockDBException(e))
                    handleException(e, sessionToken);

                return false;
            }
        }

        /// <summary>
        /// Timeouts and unreachable endpoints are treated as "not alive" and skip handleException
        /// entirely, so the communication handler in the chain never sees them here.
        /// </summary>
        public static bool IsServiceAlive(ServiceSessionToken sessionToken, String targetNode)
        {
            bool isAlive = false;
            try
            {
                isAlive = Retry.FuncWith2Params<bool, ServiceSessionToken, String> (DataStorageDataClientImplementation.IsServiceAlive, sessionToken, targetNode);
            }
            catch (TimeoutException)
            {
            }
            catch (EndpointNotFoundException)
            {
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }

            return isAlive;
        }

        /// <summary>
        /// Returns ModelIdentity.InvalidModelIdentity rather than null on a handled failure; admin
        /// lock DB and admin busy exceptions are claimed first and never reach handleException.
        /// </summary>
        public static ModelIdentity CreateModel(ServiceSessionToken sessionToken, String targetNode, String modelPath,
            ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion)
        {
            try
            {
                return Retry.FuncWith6Params<ModelIdentity, ServiceSessionToken, String, String, ProductReleaseVersion, DataFormatVersion, PermissionsFormatVersion> (DataStorageDataClientImplementation.CreateModel, sessionToken, targetNode, modelPath,
                    productReleaseVersion, dataFormatVersion, permissionsFormatVersion);
            }
            catch (Exception e)
            {
                if (!DataStorageExceptionHandlerUtility.HandleAdminLockDBException(e) &&
                    !DataStorageExceptionHandlerUtility.HandleAdminLockBusyException(e))
                {
                    handleException(e, sessionToken);
                }
                return ModelIdentity.InvalidModelIdentity;
            }

        }

        public static bool UpgradeModel(ServiceModelSessionToken sessionToken,
            ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion)
        {
            // Stays false when the upgrade call throws and handleException returns.
            bool retVal = false;
            try
            {
                retVal = Retry.FuncWith4Params<bool, ServiceModelSessionToken, ProductReleaseVersion, DataFormatVersion, PermissionsFormatVersion> (DataStorageDataClientImplementation.UpgradeModel, sessionToken,
                    productReleaseVersion, dataFormatVersion, permissionsFormatVersion);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            return retVal;
        }

        public static int GetMaxModelPathLength(ServiceSessionToken sessionToken, String targetNode)
        {
            // A handled failure returns 0, which callers must not read as a real length limit.
            int maxLength = 0;

            try
            {
                maxLength = Retry.FuncWith2Params<int, ServiceSessionToken, String> (DataStorageDataClientImplementation.GetMaxModelPathLength, sessionToken, targetNode);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            return maxLength;
        }

        public static bool BeginSave(ServiceModelSessionToken sessionToken, VersionNumber version, Boolean bFirstPassForCreateNewCentral)
        {
            try
            {
                // A host failover Retry for this model, so BeginSave can move to another host.
                Retry newRetry = new Retry(new HostFailoverRetryAlgo(sessionToken.ModelIdentity), false);
                return newRetry.FuncWith3Params<bool, ServiceModelSessionToken, VersionNumber, Boolean> (DataStorageDataClientImplementation.BeginSave,
                    sessionToken, version, bFirstPassForCreateNewCentral);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            // Reached only when the call threw and handleException returned.
            return false;
        }

        /// <summary>
        /// On failure this returns null unless a lock busy case is rethrown. Its contention
        /// algorithm wraps a ModelLockBusyRetryAlgo, unlike the unlock calls, which build the
        /// contention algorithm straight from the token.
        /// </summary>
        public static ModelIdentity CommitSave(ServiceModelSessionToken sessionToken, VersionNumber version, string comment, EpisodeGuid latestEpisodeGUID,
            EpisodeGuid creationDate)
        {
            ModelIdentity retModelIdentity = null;

            Retry newRetry = new Retry(new HostFailoverRetryAlgo(sessionToken.ModelIdentity), false);
            PatientOperationRetryAlgo contentionRetryAlgo = new ModelLockDBContentionRetryAlgo(new ModelLockBusyRetryAlgo(sessionToken, "data"));

            using (PatientOperationRetry patientOperationRetry = new PatientOperationRetry(newRetry, contentionRetryAlgo))
            {
                try
                {
                    retModelIdentity = newRetry.FuncWith5Params<ModelIdentity, ServiceModelSessionToken, VersionNumber, String, EpisodeGuid, EpisodeGuid> (DataStorageDataClientImplementation.CommitSave, sessionToken, version, comment,
                        latestEpisodeGUID, creationDate);
                }
                catch (Exception e)
                {
                    // Trace: a contention exception passes both admin checks and is rethrown as
                    // ServerModelLockBusyException; a model lock busy exception is not contention
                    // and is not claimed by the model lock DB handler, so it is also converted.
                    // Both keep the original as the inner exception, and anything else reaches
                    // handleException.
                    if (!DataStorageExceptionHandlerUtility.HandleAdminLockDBException(e) && !DataStorageExceptionHandlerUtility.HandleAdminLockBusyException(e))
                    {
                        if (DataStorageExceptionHandlerUtility.IsModelLockDBContentionException(e))
                        {
                            throw new ServerModelLockBusyException("Converted from model lock db contention exception", e);
                        }
                        else if (!DataStorageExceptionHandlerUtility.HandleModelLockDBException(e))
                        {
                            if (DataStorageExceptionHandlerUtility.IsModelLockBusyException(e))
                                throw new ServerModelLockBusyException("Converted from model lock busy exception", e);
                            else
                                handleException(e, sessionToken);
                        }
                    }
                }
            }

            return retModelIdentity;
        }

        public static DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken)
        {
            // UnknownNewest is the value returned when the call fails and handleException returns.
            DataFormatVersion dataFormatVersion = DataFormatVersion.UnknownNewest;
            try
            {
                dataFormatVersion = Retry.FuncWith1Params<DataFormatVersion, ServiceModelSessionToken> (DataStorageDataClientImplementation.ModelDataFormatVersion, sessionToken);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            return dataFormatVersion;
        }

        public static DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken, string localServer)
        {
            DataFormatVersion dataFormatVersion = DataFormatVersion.UnknownNewest;
            // A null or empty localServer reuses the one-argument overload; otherwise the server
            // name is passed to the two-argument implementation.
            if (string.IsNullOrEmpty(localServer))
            {
                dataFormatVersion = ModelDataFormatVersion(sessionToken);
            }
            else
            {
                try
                {
                    dataFormatVersion = Retry.FuncWith2Params<DataFormatVersion, ServiceModelSessionToken, string>(DataStorageDataClientImplementation.ModelDataFormatVersion,
                        sessionToken, localServer);
                }
                catch (Exception e)
                {
                    handleException(e, sessionToken);
                }
            }
            return dataFormatVersion;
        }

        public static bool IsHostNode(string targetNode)
        {
            // Holds the service answer; it stays false on any caught failure.
            bool HostOrCentralWorksiteExist = false;
            try
            {
                HostOrCentralWorksiteExist = Retry.FuncWith1Params<bool, string> (DataStorageDataClientImplementation.IsHostNode, targetNode);
            }
            catch (Exception e)
            {
                // Communication failures use the full handler chain with no token.
                // FaultException<ModelFault> and missing role environment variable exceptions are
                // dropped silently. All remaining exceptions go straight to
                // HandleServiceDataException and bypass the other handlers.
                if (DataStorageExceptionHandlerUtility.IsServiceCommunicationException(e))
                    handleException(e, null);
                else if (!(e is FaultException<ModelFault>) && !DataStorageExceptionHandlerUtility.IsMissingRoleEnvironmentVariableException(e))
                    DataStorageExceptionHandlerUtility.HandleServiceDataException(e);
            }
            return HostOrCentralWorksiteExist;
        }
    }
}
