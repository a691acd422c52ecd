using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using CommandServiceClient.Exceptions;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Updates;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using Autodesk.Revit.RS.Common.ClientServer.Proxy.Local.Service;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using DataStorageClient;

namespace CommandServiceClient
{
    /// <summary>
    /// Provides a methods for data storage service clients that are calling DataStorageDataClient.
    /// </summary>
    static public class DataStorageToolClient
    {
        #region Retry Object

        static private Retry m_retryObj = null;

        static private Retry Retry
        {
            [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "It's ok to perform expensive operations in static methods or when they are wrapped in a lazy instantiation.")]
            get
            {
                // this call should never fail. 
                if (m_retryObj == null)
                {
                    m_retryObj = new Retry(new GeneralRetryAlgo(1));
                }
                return m_retryObj;
            }
            set
            {
                m_retryObj = value;
            }
        }
        #endregion

        /// <summary>
        /// Locks the Data
        /// </summary>
        /// <param name="centralModelPath">The central model path.</param>
        /// <param name="modelIdentity">The model identity.</param>
        /// <param name="strUserName">Name of the STR user.</param>
        /// <param name="strServerName">Name of the STR server.</param>
        /// <returns></returns>
        static private LockStatus LockData(ModelPath centralModelPath, ModelIdentity modelIdentity, string strUserName, string strServerName)
        {
            // we want the result of the  call to be populated inside the retry lambda.
            // hence, declaring it outside.
            LockStatus status = new LockStatus();

            // maximum number of attempts = 5.
            int maxAttempts = 5;

            // represents the number of attempts currently made.
            int curAttempt = 0;
            // The lock is requested under a session token made once here, so every retry presents
            // the same token and session id.
            uint lockFlags = 129u;
            var sst = createServiceModelSessionToken(modelIdentity, centralModelPath, strUserName, System.Environment.MachineName);
            do
            {
                // Up to five attempts with a 10 second pause before each retry, so a model that
                // stays busy delays the caller by about 40 seconds before giving up.
                if (curAttempt > 0)
                {
                    // sleep for 10 seconds before retrying
                    Thread.Sleep(1000 * 1 * 10);
                }
                // Only a BusyWrite result leads to another attempt. Any other status, success or
                // failure, ends the loop at once.
                try // catch any exception in this retry loop
                {
                    // call the actual service.
                    status = DataStorageDataClient.LockData(sst, lockFlags, strServerName);
                }
                catch (Exception e)
                {
                    DataStorageClientUtils.LogMessage(sst.ToString());
                    DataStorageClientUtils.LogMessage(e.Message);
                    // throw the exception on the last attempt or status not busy
                    if (curAttempt == maxAttempts - 1 || status != LockStatus.BusyWrite)
                    {
                        DataStorageClientUtils.LogMessage("Failed to lock data for: " + centralModelPath.ToString() + " using user name: " + strUserName + " and local server: " + strServerName);
                        throw;
                    }
                }
                if (status != LockStatus.BusyWrite)
                {
                    break;
                }
            } while (++curAttempt < maxAttempts); // increment current attempt after each run

            // Callers decide what to do from the returned status. This method only logs and never
            // throws for a non-success status.
            switch (status)
            {
                case LockStatus.Success: // we are done
                case LockStatus.IgnoredAlreadyLocked: // we are done
                    break;
                default:
                    DataStorageClientUtils.LogMessage("Failed to lock data for: " + centralModelPath.ToString() + " using user name: " + strUserName + " and local server: " + strServerName);
                    break;
            }
            return status;
        }

        /// <summary>
        /// Unlocks the data
        /// </summary>
        static private LockStatus UnlockData(ModelPath centralModelPath, ModelIdentity modelIdentity, string strUserName, string hostNode)
        {
            // we want the result of the  call to be populated inside the retry lambda.
            // hence, declaring it outside.
            LockStatus status = new LockStatus();

            // maximum number of attempts = 5.
            int maxAttempts = 5;

            // represents the number of attempts currently made.
            int curAttempt = 0;
            var sst = createServiceModelSessionToken(modelIdentity, centralModelPath, strUserName, System.Environment.MachineName);
            do
            {
                if (curAttempt > 0)
                {
                    // sleep for 10 seconds before retrying
                    Thread.Sleep(1000 * 1 * 10);
                }
                try // catch any exception in this retry loop
                {
                    // call the actual service.
                    status = DataStorageDataClient.UnlockData(sst, hostNode);
                }
                catch (Exception e)
                {
                    DataStorageClientUtils.LogMessage(sst.ToString());
                    DataStorageClientUtils.LogMessage(e.Message);
                }
                if (status == LockStatus.Released)
                {
                    break;
                }
            } while (++curAttempt < maxAttempts); // increment current attempt after each run


            // After five failed attempts the lock may still be held on the server. This is only
            // logged and the last status is returned.
            if (status != LockStatus.Released)
            {
                DataStorageClientUtils.LogMessage("Failed to unlock data for: " + centralModelPath.ToString() + " using user name: " + strUserName + " and server: " + hostNode);
            }
            return status;
        }

        /// <summary>
        /// Appended to the destination file name without its extension. C:\out\Model.rvt gives the
        /// folder C:\out\Model_backup.
        /// </summary>
        static private string backupFolderSuffix = "_backup";

        /// <summary>
        /// Create an RVT file downloading its contents from a relative path within a specified R Server.
        /// </summary>
        /// <param name="strCentralModelPath">The relative path to the model in strHostServerName.</param>
        /// <param name="strDestinationPath">The desired path to the RVT file.</param>
        /// <param name="strAcceleratorServerName">The accelerator server used for the download.</param>
        /// <param name="strHostServerName">The server holding the model stored at strCentralModelPath.</param>
        /// <param name="strUserName">Required.  The username making the call to create the RVT file.  Some of the download will be performed in a container directory located in the current user's temp directory.</param>
        /// <param name="bCreateLocal">Determines whether a local file is created.</param>
        /// <param name="bOverwrite">Determines whether or not the an existing RVT file at strDestinationPath should be overwritten.</param>
        /// <returns>True if the RVT file was successfully created at strDestinationPath.</returns>
        static public bool CreateRvtFileFromCentralModel(string strCentralModelPath, string strDestinationPath, string strAcceleratorServerName, string strHostServerName, string strUserName, bool bCreateLocal, bool bOverwrite)
        {
            // default to false
            bool rslt = false;
            // stores the interprocess mutex
            Mutex ipcMutex = null;
            // stores backup folder name related to the destination rvt
            string outputBackupFolderPath = String.Empty;
            // Order matters: the destination and user are validated before the mutex is taken, the
            // lock is taken under the mutex, and both are released as soon as the download ends,
            // before the local file is generated.
            try
            {
                // if destination path was given
                if (!String.IsNullOrEmpty(strDestinationPath))
                {
                    // compose backup folder name
                    string backupFolderName = Path.GetFileNameWithoutExtension(strDestinationPath) + backupFolderSuffix;
                    // create path combining original rvt directory path & backup folder name
                    outputBackupFolderPath = Path.Combine(Path.GetDirectoryName(strDestinationPath), backupFolderName);
                }

                // If we are not allowed to overwrite, and the file already exists, throw an exception.
                if ((!bOverwrite) && File.Exists(strDestinationPath))
                {
                    string errMsg = "Destination path: " + strDestinationPath + " already exists. Will not attempt to create the bundled file";
                    DataStorageClientUtils.LogMessage(errMsg);
                    throw new CommandServiceClient.Exceptions.DestinationPathExistsException(errMsg);
                }

                // The user name becomes part of the mutex name and the session tokens, so it is
                // required.
                if (String.IsNullOrEmpty(strUserName))
                {
                    DataStorageClientUtils.LogMessage("UserName is Null or Empty");
                    throw new ArgumentNullException("strUserName");
                }

                //get inter process mutex
                // Check if the mutex already exists and wait for it if it does.
                // Encode the server and model name together because if() two people
                // try to access the same model at the same time we don't want them
                // clobbering eachothers variable
                string modelMutexName = strUserName + "_" + strCentralModelPath.Replace('\\', ':') + '_' + strHostServerName;
                // upon creation, mutex is not held by calling thread, only upon bWait
                ipcMutex = SharedUtils.getMutexWithGivenName(modelMutexName);
                // A null result is treated as fatal. Continuing without the mutex would let two
                // processes for the same model share download state.
                if (ipcMutex == null)
                {
                    throw new Exception(string.Format("ERROR: Was unable to get mutex with name \"{0}\"", modelMutexName));
                }
                // Blocks with no timeout until any other process working on the same user, model
                // and host releases the mutex.
                ipcMutex.WaitOne();

                DataStorageClientUtils.LogMessage("Successfully acquired mutex: " + modelMutexName + " . Moving on....");

                ServiceSessionToken sstData =
                    new ServiceSessionToken(strUserName, System.Environment.MachineName, Guid.NewGuid().ToString());
                var modelIdentity = DataStorageDataClient.IdentifyModel(sstData, strCentralModelPath, false, strHostServerName);
                var lockModelIdentity = modelIdentity;
                // Older models are identified a second time with the flag set, and that identity
                // is used for locking and downloading. The first identity is still the one passed
                // when the file is generated.
                if (modelIdentity == ModelIdentity.IdentityForModelsPre2013)
                {
                    lockModelIdentity = DataStorageDataClient.IdentifyModel(sstData, strCentralModelPath, true, strHostServerName);
                }

                ModelPath centralModelPath = new ModelPath(strHostServerName, strCentralModelPath);
                // Lock the data on the server.
                LockStatus lockResult = LockData(centralModelPath, lockModelIdentity, strUserName, strHostServerName);

                // attempt to download the files from the server
                switch (lockResult)
                {
                    // If we were given exclusive access, do the file download.                    
                    case LockStatus.Success: // fall through
                    // IgnoredAlreadyLocked is treated like Success, so a lock this user already
                    // holds is reused rather than waited on.
                    case LockStatus.IgnoredAlreadyLocked:
                        string rsTmpBaseName = "RevitServerTool_ModelDataFileDownload_";
                        // The "N" format gives a GUID with no dashes, so each call gets its own
                        // folder under the user's temp directory and concurrent runs never share
                        // one.
                        string rsTmpPath = string.Format("{0}{1}", rsTmpBaseName, Guid.NewGuid().ToString("N"));

                        string tmpPath = Path.Combine(Path.GetTempPath(), rsTmpPath);
                        try
                        {
                            try
                            {
                                // downloadFiles either returns true or throws, so when execution
                                // reaches the next step rslt is true.
                                rslt = ModelFileDownloader.downloadFiles(centralModelPath, lockModelIdentity, tmpPath, strAcceleratorServerName, strHostServerName, strUserName);
                            }
                            catch (Exception exc)
                            {
                                DataStorageClientUtils.LogMessage("Failed to download data files for: " + centralModelPath.ToString() +
                                    " to: " + tmpPath + " from server: " + strHostServerName + " using username: " + strUserName);
                                DataStorageClientUtils.LogMessage(exc.Message);
                                throw;
                            }
                            finally
                            {
                                // Runs whether or not the download threw, so the server lock and
                                // the mutex are never held past the download. ipcMutex is cleared
                                // afterwards so the outer finally does not release it a second
                                // time.
                                UnlockData(centralModelPath, lockModelIdentity, strUserName, strHostServerName);
                                // Release the inter process mutex - best effort
                                ipcMutex.ReleaseMutex();
                                ipcMutex.Close();

                                // dereference
                                ipcMutex = null;
                            }

                            // Generation runs without the lock or mutex. It reads only the private
                            // temp folder.
                            if (rslt)
                            {
                                try
                                {
                                    var sst = createServiceModelSessionToken(lockModelIdentity, centralModelPath, strUserName, System.Environment.MachineName);
                                    // The format version is read with the locking identity and
                                    // passed on so the local file is built in the model's data
                                    // format.
                                    DataFormatVersion theModelVersion = DataStorageDataClient.ModelDataFormatVersion(sst, strHostServerName);
                                    // Generate the rvt file from the RS data file
                                    rslt = Autodesk.Revit.RS.Common.ClientServer.Helper.Utils.SharedUtils.GenerateRvtFileFromModelDataFolder(tmpPath, theModelVersion, strDestinationPath, bCreateLocal, bOverwrite, modelIdentity, Autodesk.Revit.RS.Common.ClientServer.Helper.Utils.ModelPathUtils.GetUserVisibleFullPathFromModelPath(centralModelPath));
                                    // remove backup folder if it exists
                                    // Note: We do this only if the command succeeded, this way
                                    // if there any problems with the model we would leave the
                                    // backup folder on the hope that the customer support can
                                    // use it to investigate
                                    if (rslt && Directory.Exists(outputBackupFolderPath))
                                    {
                                        // The old backup folder is removed only after a successful
                                        // build. On failure it stays in place and can be
                                        // inspected.
                                        Autodesk.Revit.RS.Common.ClientServer.Helper.Utils.SharedUtils.dumpFolder(outputBackupFolderPath, false);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    DataStorageClientUtils.LogMessage("Failed to create the bundled file: " + strDestinationPath +
                                        " using file downloaded at: " + tmpPath + " with overwrite set to: " + bOverwrite.ToString());
                                    DataStorageClientUtils.LogMessage(exc.Message);
                                    throw;
                                }
                            }
                        }
                        finally
                        {
                            // Dump the contents of the temp folder.
                            DataStorageClientUtils.dumpFolder(tmpPath, false);
                            // also clean the previous old directories created.
                            // qualified folder name of form
                            string rsTmpNameQualified = string.Format("{0}*", rsTmpBaseName);

                            // Cleanup runs even when the download or build failed. It also removes
                            // folders left behind by earlier runs that ended before their own
                            // cleanup.
                            string[] dirs = Directory.GetDirectories(Path.GetTempPath(), rsTmpNameQualified,
                                SearchOption.TopDirectoryOnly);
                            foreach (string dir in dirs)
                            {
                                // only for a week old temp folders. (Or if they were abandoned)
                                if ((int)(DateTime.Now - Directory.GetLastWriteTime(dir)).TotalDays > 7)
                                {
                                    DataStorageClientUtils.dumpFolder(dir, false);
                                }
                            }
                        }

                        break;
                    // Any lock status other than the two success values aborts the run before
                    // anything is downloaded. The outer finally still releases the mutex.
                    default:
                        string errMsg = "Unable to acquire a lock for the model " + centralModelPath.ToString() + ". Will not attempt to create the bundled file";
                        DataStorageClientUtils.LogMessage(errMsg);
                        throw new Exceptions.ServerModelLockBusyException(errMsg);
                }
            }
            finally
            {
                //release mutex
                if (ipcMutex != null)
                {
                    // Reached with a non-null mutex only when the inner finally did not run, for
                    // example when identification or locking threw.
                    try
                    {
                        ipcMutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                        // ApplicationException is thrown if the mutex is not owned by 
                        // this thread, ignore and keep moving.
                    }
                    ipcMutex.Close();
                }
            }
            return rslt;
        }
        /// <summary>
        /// Create a service model session token using the given information.
        /// </summary>
        /// <param name="modelIdentity"></param>
        /// <param name="modelPath"></param>
        /// <param name="userName"></param>
        /// <param name="machineName"></param>
        /// <returns></returns>
        static private ServiceModelSessionToken createServiceModelSessionToken(ModelIdentity modelIdentity,
            ModelPath modelPath,
            String userName,
            String machineName)
        {
            // Each token gets a fresh GUID as its session id, so every call made through this
            // helper is a separate session.
            ServiceModelSessionToken sstOut = new ServiceModelSessionToken(modelIdentity, userName, machineName,
                Guid.NewGuid().ToString());
            sstOut.ModelPath = modelPath;
            return sstOut;
        }

        #region SupportStructures
        /// <summary>
        /// All state is held in static fields that the worker threads read. downloadFiles sets them
        /// before any worker is started; it is synchronized, so a new call waits for the running one.
        /// </summary>
        [Serializable]
        static class ModelFileDownloader
        {
            private static ArrayList DownloadThreads;

            private static ArrayList FilesToDownload;

            #region Properties

            private static int MaxAttemptsAllowed
            {
                get { return 5; }
            }

            /// <summary>
            /// With a value of 1, each batch holds one file and files are downloaded one after
            /// another. With a value of 3, seven files would run as batches of 3, 3 and 1.
            /// </summary>
            private static int MaxThreadsAllowed
            {
                get { return 1; }
            }

            private static String AcceleratorNode { get; set; }

            private static String HostNode { get; set; }

            private static ModelIdentity SourceModelIdentity { get; set; }

            private static ModelPath SourceModelPath { get; set; }

            private static TimeSpan WaitBetweenAttempts
            {
                get { return TimeSpan.FromSeconds(10); }
            }

            private static String TargetModelDir { get; set; }

            private static String User { get; set; }

            #endregion

            #region Code

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            public static bool downloadFiles(ModelPath centralModelPath, ModelIdentity modelIdentity, String targetDir, String acceleratorServer, String hostServer, String user)
            {
                try
                {
                    // Prepare static parameters for sub-threads.
                    SourceModelPath = centralModelPath;
                    SourceModelIdentity = modelIdentity;
                    TargetModelDir = targetDir;
                    AcceleratorNode = acceleratorServer;
                    HostNode = hostServer;
                    User = user;

                    // Get list of file names to download.
                    getFileList();

                    // Process list of file names.
                    int fileCount = FilesToDownload.Count;
                    // An empty file list is not an error. No threads are started and true is
                    // returned.
                    if (fileCount > 0)
                    {
                        // Create sub-threads to download files.
                        int fileEnumer = 0;
                        int threadEnumer = 0;
                        do
                        {
                            // Create an enumerator for a group of files to download.
                            if (fileEnumer + MaxThreadsAllowed < fileCount)
                            {
                                threadEnumer = MaxThreadsAllowed;
                            }
                            else
                            {
                                // The last batch takes only the files that remain, so the range
                                // passed to GetEnumerator never runs past the end of the list.
                                threadEnumer = fileCount - fileEnumer;
                            }
                            IEnumerator filesToDownloadEnumerator = FilesToDownload.GetEnumerator(fileEnumer, threadEnumer);

                            // Build list of threads for the next group of files.
                            buildThreads(ref filesToDownloadEnumerator);

                            // Let the threads download the files.
                            doMultiThreadedDownload();

                            // Increment the file enumerator for the next set of files and threads.
                            fileEnumer += threadEnumer;
                        }
                        while (fileEnumer < fileCount);
                    }
                }
                catch (Exception)
                {
                    DataStorageClientUtils.LogMessage("Failed to download one or more data file(s) for model \"" + SourceModelPath + "\".");
                    throw;
                }
                return true;
            }

            #endregion

            #region Utilities

            private static void getFileList()
            {
                // Check for errors.
                bool errorFound = false;

                // Track tries to not infinit loop.
                int curTry = 1;
                FilesToDownload = new ArrayList();

                // String errMsg for possible expections.
                String errorMessage = "Failed to get data file list for model \"" + SourceModelPath + "\"";

                ValidationStatus status = ValidationStatus.None;    // Init to something.
                // Loops until the server reports SuccessCheckedOut. Only SuccessOpenedForReadOnly
                // is retried, and every other status throws.
                while (status != ValidationStatus.SuccessCheckedOut)
                {
                    errorFound = false;
                    // The out argument replaces FilesToDownload on every call, so only the list
                    // from the last successful call is used.
                    status = DataStorageDataClient.GetListOfModelDataFilesWithoutLocking(token(), out FilesToDownload, HostNode);
                    switch (status)
                    {
                        case ValidationStatus.SuccessOpenedForReadOnly:  // ERROR: Check return, try again.
                            DataStorageClientUtils.LogMessage("Attempt #" + curTry +
                                ": Tried to get list of files, but model \"" + SourceModelPath +
                                "\" was in use.");
                            checkTries(ref curTry, errorMessage);
                            break;
                        case ValidationStatus.MissingModel:     // ERROR: Failed, throw exception.
                            errorMessage += "; model does not exist.";
                            errorFound = true;
                            break;
                        case ValidationStatus.IssueBadData:
                            errorMessage += "; model is corrupt.";
                            errorFound = true;
                            break;
                        case ValidationStatus.SuccessCheckedOut:
                            break;
                        default:
                            errorMessage += "; reason is unknown.";
                            errorFound = true;
                            break;
                    }

                    // If an error was found, throw an exception.
                    if (errorFound)
                    {
                        DataStorageClientUtils.LogMessage(errorMessage);
                        throw new ServerDataException(errorMessage);
                    }
                }
            }

            /// <summary>
            /// attempt is checked before it is incremented. Starting from 1, calls 1 to 5 pause 10
            /// seconds each and the 6th call throws, so the file list is requested at most six
            /// times.
            /// </summary>
            private static void checkTries(ref int attempt, string message)
            {
                // Sentinel to infinit loop.
                if (attempt++ > MaxAttemptsAllowed)
                {
                    message += "; reached maximum allowed attempts (" + MaxAttemptsAllowed + ").";
                    DataStorageClientUtils.LogMessage(message);
                    throw new ServerDataException(message);
                }

                // Pause between attempts.
                Thread.Sleep((int)WaitBetweenAttempts.TotalMilliseconds);
            }

            public static void buildThreads(ref IEnumerator filesToDownloadEnumerator)
            {
                // Start fresh.
                DownloadThreads = new ArrayList();
                int ctr = 1;
                string fileName = string.Empty;

                // Checked before any thread is built, because every source stream path is derived
                // from this identity.
                if (SourceModelIdentity == null || SourceModelIdentity == ModelIdentity.InvalidModelIdentity)
                {
                    throw new ServerModelMissingException();
                }

                while (filesToDownloadEnumerator.MoveNext())
                {
                    fileName = filesToDownloadEnumerator.Current as String;

                    string sourceFile = Autodesk.Revit.RS.Common.ClientServer.Helper.Utils.ModelPathUtils.GetRelativeStreamPathWithModelIdentityFromModelIdentityAndStreamFileName(SourceModelIdentity, fileName);
                    // Only the file name is kept, so files in different server subfolders land
                    // flat in the target folder. Two with the same name would write to the same
                    // path.
                    string targetFile = Path.Combine(TargetModelDir, Path.GetFileName(fileName));
                    // Thread ids restart at 1 for every batch, so thread names repeat across
                    // batches.
                    DownloadThread thread = new DownloadThread(ctr++, sourceFile, targetFile);
                    DownloadThreads.Add(thread);
                }
            }

            public static void doMultiThreadedDownload()
            {
                // Start the threads.
                foreach (DownloadThread download in DownloadThreads)
                {
                    download.Worker.Start();
                }

                DownloadResult threadResult;
                bool error = false;
                int threadsSucceeded = 0;
                // Polls until every thread reports Success or any thread reports Failure. A single
                // failure stops the wait without waiting for the others.
                do // Wait for each thread to complete.
                {
                    threadsSucceeded = 0;
                    foreach (DownloadThread download in DownloadThreads)
                    {
                        threadResult = download.Result;
                        switch (threadResult)
                        {
                            case DownloadResult.Success:
                                threadsSucceeded++;
                                break;
                            case DownloadResult.Failure:
                                DataStorageClientUtils.LogMessage("Thread \"" + download.ThreadName + "\" failed to download file \"" + download.SourceFile + "\".");
                                error = true;
                                break;
                            case DownloadResult.Pending:
                                break;
                        }
                    }
                } while (!error && threadsSucceeded < DownloadThreads.Count);

                // Abort all threads that did not stop.
                foreach (DownloadThread download in DownloadThreads)
                {
                    // Each thread gets up to 10 more seconds to finish after polling ends, and
                    // threads still running after that are aborted.
                    if (!download.Worker.Join(10000))
                    {
                        try
                        {
                            // abort the user thread, it doesn't die, because it doesn't honor our incomplete operation.                            
                            download.Worker.Abort();
                        }
                        catch (ThreadAbortException)
                        {
                            // eat the exception - we are trying to abort the thread.
                            DataStorageClientUtils.LogMessage("Aborting thread \"" + download.ThreadName + "\".");
                        }
                    }
                }

                // throw an exception if there were any errors.
                if (error)
                {
                    string errorMessage = "Download thread failed.";
                    DataStorageClientUtils.LogMessage(errorMessage);
                    throw new ServerDataException(errorMessage);
                }
            }

            /// <summary>
            /// Builds a new session token for each call from the static fields, so each worker
            /// thread uses its own session id.
            /// </summary>
            private static ServiceModelSessionToken token()
            {
                return createServiceModelSessionToken(SourceModelIdentity, SourceModelPath, User, System.Environment.MachineName);
            }

            #endregion

            #region SupportStructures

            [Serializable]
            class DownloadThread
            {
                /// <summary>
                /// Written by the worker thread and polled by the thread that started it. Pending
                /// means the worker has not finished yet.
                /// </summary>
                public DownloadResult Result { get; private set; }

                public string SourceFile { get; private set; }

                public String ThreadName { get; private set; }

                public Thread Worker { get; private set; }

                private int Id { get; set; }

                private string TargetFile { get; set; }

                public DownloadThread(int id, string sourceFile, string targetFile)
                {
                    Id = id;
                    SourceFile = sourceFile;
                    TargetFile = targetFile;
                    Result = DownloadResult.Pending;

                    ThreadName = String.Format("RevitSrvToolDownloader_{0}", Id);
                    Worker = new Thread(doDownload) { Name = ThreadName };
                }

                private void doDownload()
                {
                    try
                    {
                        // A false return and an exception both end as Failure. The worker never
                        // lets an exception escape the thread.
                        Result = DataStorageDataClient.DownloadFile(ModelFileDownloader.token(), SourceFile, TargetFile, ModelFileDownloader.AcceleratorNode, ModelFileDownloader.HostNode) ?
                            DownloadResult.Success : DownloadResult.Failure;
                    }
                    catch (Exception e)
                    {
                        DataStorageClientUtils.LogMessage(e);
                        DataStorageClientUtils.LogMessage("Thread \"" + ThreadName + "\" terminating due to error.");
                        Result = DownloadResult.Failure;
                    }
                }
            }

            private enum DownloadResult
            {
                Pending,
                Success,
                Failure
            }

            #endregion
        }
        #endregion // SupportStructures
    }
}
