/*
 * Builds a single local .rvt file from a model stored on Revit Server.
 * CreateRvtFileFromCentralModel first identifies the model and locks it on the server through
 * LockData. It then downloads the model's data files into a fresh temp folder through
 * ModelFileDownloader and unlocks the model in a finally block. Finally, it asks the server for
 * its data format version and generates the bundled file from that folder. ModelFileDownloader
 * keeps its download parameters in static properties, so its synchronized downloadFiles must set
 * them before the file list or any worker thread reads them through token(). After a locked run,
 * prefixed temp folders older than seven days are removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.DataContract;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using DataStorageClient.Exceptions;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;

namespace DataStorageClient
{
    public static class DataStorageToolClient
    {
        /// <summary>
        /// Backing field for the Retry property; stays null until the first get creates the default
        /// instance.
        /// </summary>
        private static Retry m_retryObj = null;

        // suffix used for the backup folder name
        static private string backupFolderSuffix = "_backup";

        /// <summary>
        /// A singleton object used for retry
        /// </summary>
        private static Retry Retry
        {
            get
            {
                if (m_retryObj == null)
                {
                    // only retry once incase of issue
                    m_retryObj = new Retry(new GeneralRetryAlgo(1), false);
                }
                return m_retryObj;
            }
            set
            {
                // Assigning null makes the next get build a fresh default instance with a single
                // retry.
                m_retryObj = value;
            }
        }

        /// <summary>
        /// Requests a server lock, retrying only while the server answers Busy, with a 10-second
        /// pause before each retry. The last status is returned without throwing on failure, so the
        /// caller decides what to do; creationDate comes back from the server call.
        /// </summary>
        private static LockStatus LockData(ModelLocation centralModelLoc, ModelIdentity modelIdentity,
            string strUserName, string strSSO_UserName,
            ModelVersion localModelVersion, out EpisodeGuid creationDate)
        {
            LockStatus lockStatus = LockStatus.InvalidLockStatus;
            creationDate = null;

            // Five attempts means at most four 10-second sleeps, about 40 seconds of waiting in
            // total.
            int lockAttempts = 5;

            // if lock fails, wait for some time        
            for (int loopCount = 0; loopCount < lockAttempts; loopCount++)
            {
                if (loopCount > 0)
                {
                    // wait for 10 seconds
                    Thread.Sleep(10 * 1000);
                }

                // The token is rebuilt on each attempt, so every lock request carries a new
                // session GUID.
                ServiceModelSessionToken token = createServiceModelSessionToken(modelIdentity, centralModelLoc, strUserName, strSSO_UserName, Environment.MachineName);

                try
                {
                    lockStatus = DataStorageDataClient.LockData(token, 129u, localModelVersion, out creationDate);
                }
                catch (Exception e)
                {
                    // log and re-throw
                    DataStorageClientUtils.LogMessage(token.ToString());
                    DataStorageClientUtils.LogMessage(e.Message);
                    // lockStatus still holds the previous attempt's result here. An exception on
                    // the first attempt (status InvalidLockStatus) is always rethrown. If attempt
                    // 0 returned Busy and attempt 1 throws, the status is still Busy and loopCount
                    // 1 is not 4, so the exception is swallowed and the loop retries.
                    if (loopCount == (lockAttempts - 1) || lockStatus != LockStatus.Busy)
                    {
                        DataStorageClientUtils.LogMessage("Failed to lock data for: " + centralModelLoc.ToString() + " using user name: " + strUserName);
                        throw;
                    }
                }
                                
                // Any result other than Busy ends the loop, including failures; five Busy answers
                // in a row leave the loop with Busy.
                if (lockStatus != LockStatus.Busy)
                {
                    break;
                }
            }

            // This switch only logs the failure case; it never throws.
            switch (lockStatus)
            {
                // success
                case LockStatus.SuccessfulFirstTimeLock:
                case LockStatus.AlreadyLockedBySameUser:
                    break;

                // failure
                default:
                    DataStorageClientUtils.LogMessage("Failed to lock data for: " + centralModelLoc.ToString() + " using user name: " + strUserName);
                    break;
            }

            return lockStatus;
        }

        /// <summary>
        /// Tries to release the lock up to five times, pausing 10 seconds between tries. Unlike
        /// LockData, one token is reused for every try, and exceptions never escape: they are
        /// logged, and lockStatus keeps its previous value. Failure is only logged and returned.
        /// </summary>
        private static LockStatus UnlockData(ModelLocation centralModelLoc, ModelIdentity modelIdentity, string strUserName, string strSSO_UserName)
        {
            LockStatus lockStatus = LockStatus.InvalidLockStatus;
            int lockAttempts = 5;

            // if unlock fails, wait for some time
            ServiceModelSessionToken token = createServiceModelSessionToken(modelIdentity, centralModelLoc, strUserName, strSSO_UserName, Environment.MachineName);
          
            for (int loopCount = 0; loopCount < lockAttempts; loopCount++)
            {
                if (loopCount > 0)
                {
                    // wait for 10 seconds
                    Thread.Sleep(10 * 1000);
                }

                try
                {
                    lockStatus = DataStorageDataClient.UnlockData(token);
                }
                catch (Exception e)
                {
                    // log and re-throw soon
                    DataStorageClientUtils.LogMessage(token.ToString());
                    DataStorageClientUtils.LogMessage(e.Message);
                }

                // Every status other than SuccessfulUnlock, including one left over after an
                // exception, causes another try.
                if (lockStatus == LockStatus.SuccessfulUnlock)
                {
                    break;
                }
            }

            if (lockStatus != LockStatus.SuccessfulUnlock)
            {
                DataStorageClientUtils.LogMessage("Failed to unlock data for: " + centralModelLoc.ToString() + " using user name: " + strUserName);
            }

            return lockStatus;
        }

        /// <summary>
        /// Extracts a single .rvt file containing everything from a model on Revit Server. 
        /// </summary>
        /// <param name="centralModelLoc"> Model location on Revit Server </param>
        /// <param name="strDestinationPath"> Path of the .rvt file to be created </param>
        /// <param name="strUserName"> User initiating this function </param>
        /// <param name="bOverwrite"> If true, target file should be overwritten if already exists. </param>
        /// <returns> true for success, false for failure </returns>
        public static bool CreateRvtFileFromCentralModel(ModelLocation centralModelLoc, string strDestinationPath, string strUserName, string strSSO_UserName, bool bCreateLocal, bool bOverwrite)
        {
            bool bRetVal = false;

            string backUpFolder = string.Empty;
            // For example, a destination of C:\models\Tower.rvt gives the backup folder
            // C:\models\Tower_backup. With an empty destination the folder stays empty, and
            // Directory.Exists later returns false for it.
            if (!string.IsNullOrEmpty(strDestinationPath))
            {
                string backUpFolderName = Path.GetFileNameWithoutExtension(strDestinationPath) + backupFolderSuffix;
                backUpFolder = Path.Combine(Path.GetDirectoryName(strDestinationPath), backUpFolderName);
            }

            // The existence check runs before the user name is validated and before any server
            // call, so an existing file fails fast with DestinationPathExistsException.
            if (!bOverwrite)
            {
                if (File.Exists(strDestinationPath))
                {
                    string errMsg = "Destination path: " + strDestinationPath + " already exists. Will not attempt to create the bundled file";
                    DataStorageClientUtils.LogMessage(errMsg);
                    throw new DestinationPathExistsException(errMsg);
                }
            }

            // An empty user name is also rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(strUserName))
            {
                DataStorageClientUtils.LogMessage("UserName is Null or Empty");
                throw new ArgumentNullException("strUserName");
            }
            
            // This token is not tied to a model; it is used only for the two identification calls
            // below.
            string sessionId = Guid.NewGuid().ToString();
            ServiceSessionToken tempToken = new ServiceSessionToken(strUserName, strSSO_UserName, Environment.MachineName, sessionId);

            // Identify the model by the regular method.
            ModelIdentity foundModelIdentity = DataStorageDataClient.IdentifyModel(tempToken, centralModelLoc.CentralServer,
                centralModelLoc.RelativePath, false);

            // Identification may fail because the model is old (pre-28) and IDs couldn't be written to it on upgrade, so we try to identify it the old way.
            ModelIdentity modelIdentity;
            // When the regular identification returns the pre-2013 marker, the model is identified
            // again with the last argument true. The result drives locking, downloading and
            // tokens, while GenerateRvtFileFromModelDataFolder still receives the first answer,
            // foundModelIdentity.
            if (foundModelIdentity == ModelIdentity.IdentityForModelsPre2013)
            {
                modelIdentity = DataStorageDataClient.IdentifyModel(tempToken, centralModelLoc.CentralServer, centralModelLoc.RelativePath, true);
            }
            else
            {
                modelIdentity = foundModelIdentity;
            }

            // get server lock
            EpisodeGuid creationDate;
            // Version 0 with an invalid episode GUID is passed as the local model version to the
            // lock request.
            ModelVersion latestLocalVersion = new ModelVersion(new VersionNumber(0), new ModelHistoryCheckInfo(EpisodeGuid.Invalid));
            LockStatus lockStatus = LockData(centralModelLoc, modelIdentity, strUserName, strSSO_UserName, latestLocalVersion, out creationDate);

            // Only the two success statuses proceed. Every other status, including Busy after five
            // attempts or InvalidLockStatus, reaches the default branch and throws
            // ServerModelLockBusyException.
            switch(lockStatus)
            {
                case LockStatus.SuccessfulFirstTimeLock:
                case LockStatus.AlreadyLockedBySameUser:
                {
                    // use temp directory under current user for generating the bundled file
                    string strTempDirPrefix = "Revit_ModelDataFileDownload_";
                    // The "N" format gives 32 hex digits without hyphens, so each call gets its
                    // own folder under the user's temp path; the shared prefix lets the cleanup
                    // below find older folders.
                    string strTempDirName = string.Format("{0}{1}", strTempDirPrefix, Guid.NewGuid().ToString("N"));
                    string strTempDir = Path.Combine(Path.GetTempPath(), strTempDirName);

                    try
                    {
                        // The inner finally releases the server lock as soon as downloading ends,
                        // whether it succeeded or threw. The lock therefore covers only the
                        // download, not the bundling step.
                        try
                        {                            
                            // download files
                            bRetVal = ModelFileDownloader.downloadFiles(centralModelLoc, modelIdentity, strTempDir, strUserName, strSSO_UserName, creationDate);
                        }
                        catch (Exception e)
                        {
                            DataStorageClientUtils.LogMessage("Failed to download data files for: " + centralModelLoc.ToString() + " to: " + strTempDir + " using username: " + strUserName);
                            DataStorageClientUtils.LogMessage(e.Message);
                            throw;
                        }
                        finally
                        {
                            // The unlock result is ignored; a failed unlock is only logged inside
                            // UnlockData.
                            UnlockData(centralModelLoc, modelIdentity, strUserName, strSSO_UserName);
                        }
                    

                        // downloadFiles either returns true or throws, so this branch runs
                        // whenever the download step completes.
                        if (bRetVal)
                        {
                            try
                            {
                                // A new model token is built because the lock token was local to
                                // LockData; the data format version it fetches is passed to the
                                // bundling step.
                                ServiceModelSessionToken restoreToken = createServiceModelSessionToken(modelIdentity, centralModelLoc, strUserName, strSSO_UserName, Environment.MachineName);
                                // get server data version
                                DataFormatVersion rsVersion = DataStorageDataClient.ModelDataFormatVersion(restoreToken);

                                // form the bundled file using downloaded data
                                bRetVal = SharedUtils.Instance.GenerateRvtFileFromModelDataFolder(strTempDir, rsVersion, strDestinationPath, bCreateLocal, bOverwrite,
                                    foundModelIdentity, ModelPathUtils.Instance.GetUserVisiblePathFromModelLocation(centralModelLoc));
                                // The backup folder is removed only when generation reports
                                // success and the folder exists.
                                if (bRetVal && Directory.Exists(backUpFolder))
                                {
                                    SharedUtils.Instance.dumpFolder(backUpFolder, false);
                                }
                            }
                            catch (Exception e)
                            {
                                DataStorageClientUtils.LogMessage("Failed to create the bundled file: " + strDestinationPath + " using file downloaded at: " + strTempDir + " with overwrite set to: " + bOverwrite.ToString());
                                DataStorageClientUtils.LogMessage(e.Message);
                                throw;
                            }
                        }
                    }
                    finally
                    {
                        // dump the temporary directory and its contents
                        DataStorageClientUtils.dumpFolder(strTempDir, false);

                        // delete all the other temp folders created by us in the past
                        {
                            // delete all folders from temp path that have a name
                            // created by our code in past
                            string strWildCard = string.Format("{0}*", strTempDirPrefix);
                            // Only top-level folders matching the prefix are considered. The cast
                            // truncates the age, so a folder aged 7.9 days gives 7 and is kept,
                            // while one aged 8.1 days gives 8 and is removed.
                            string[] tempDirs = Directory.GetDirectories(Path.GetTempPath(), strWildCard, SearchOption.TopDirectoryOnly);
                            foreach (string tempDir in tempDirs)
                            {
                                // delete the directory if it is older than a week
                                if ((int)(DateTime.Now - Directory.GetLastWriteTime(tempDir)).TotalDays > 7)
                                {
                                    DataStorageClientUtils.dumpFolder(tempDir, false);
                                }
                            }
                        }
                    }
                } break;

                // failure
                default:
                    string lockErrMsg = "Unable to acquire a lock for the model " + centralModelLoc.ToString() + ". Will not attempt to create the bundled file";
                    DataStorageClientUtils.LogMessage(lockErrMsg);
                    throw new ServerModelLockBusyException(lockErrMsg);
            }
           
            // This is the result of GenerateRvtFileFromModelDataFolder; a lock failure never
            // reaches this line because it throws.
            return bRetVal;
        }

        /// <summary>
        /// Each call produces a new session GUID and attaches the model location to the token.
        /// </summary>
        private static ServiceModelSessionToken createServiceModelSessionToken(ModelIdentity modelIdentity, ModelLocation modelLoc, string userName, string ssoUserName, string machineName)
        {
            ServiceModelSessionToken sessionToken = new ServiceModelSessionToken(modelIdentity, userName, ssoUserName, machineName, Guid.NewGuid().ToString());
            sessionToken.ModelLocation = modelLoc;
            return sessionToken;
        }

        [Serializable]
        private static class ModelFileDownloader
        {
            /// <summary>
            /// checkTries compares the attempt counter against this limit, so at most six file-list
            /// requests are made.
            /// </summary>
            private static int MaxAttemptsAllowed
            {
                get
                {
                    return 5;
                }
            }

            /// <summary>
            /// With one thread allowed, each pass downloads exactly one file, so files are fetched
            /// one after another.
            /// </summary>
            private static int MaxThreadsAllowed
            {
                get
                {
                    return 1;
                }
            }

            /// <summary>
            /// Pause used by checkTries between file-list requests while the model is in use.
            /// </summary>
            private static TimeSpan WaitBetweenAttempts
            {
                get
                {
                    return TimeSpan.FromSeconds(10.0);
                }
            }

            /// <summary>
            /// Download state lives in static properties, so only one download may run at a time
            /// across the process; downloadFiles is synchronized so parallel calls wait their turn.
            /// </summary>
            private static ModelIdentity SourceModelIdentity { get; set; }

            private static ModelLocation SourceModelLoc { get; set; }

            private static string TargetModelDir { get; set; }

            private static string User { get; set; }

            private static string SSO_User { get; set; }

            /// <summary>
            /// The creation date returned by the lock, passed to every file download.
            /// </summary>
            private static EpisodeGuid CreationDate { get; set; }

            /// <summary>
            /// Replaced on every pass by buildThreads, so it holds only the current pass's workers.
            /// </summary>
            private static ArrayList DownloadThreads;

            /// <summary>
            /// Filled through the out parameter of the file-list call; its entries are read as
            /// strings in buildThreads.
            /// </summary>
            private static ArrayList FilesToDownload;

            /// <summary>
            /// Synchronized on a static method locks on the type, so concurrent callers wait. The
            /// static fields above depend on this, because workers read them through token() until
            /// the method returns.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            public static bool downloadFiles(ModelLocation modelLoc, ModelIdentity modelIdentity, string targetDir, string user, string ssoUser, EpisodeGuid creationDate)
            {
                try
                {
                    // set download parameters.
                    SourceModelLoc = modelLoc;
                    SourceModelIdentity = modelIdentity;
                    TargetModelDir = targetDir;
                    User = user;
                    SSO_User = ssoUser;
                    CreationDate = creationDate;

                    // get list of remote files.
                    getFileList();
                    // An empty list skips the loop and returns true without downloading anything.
                    int maxFilesToDownload = FilesToDownload.Count;

                    if (maxFilesToDownload > 0)
                    {
                        int startIndex = 0;
                        int downloadCount = 0;

                        // Trace with one thread per pass and three files: startIndex 0 gives a
                        // count of 1 because 0+1<3, startIndex 1 gives 1, and startIndex 2 gives
                        // 3-2=1 because 3<3 is false. Then startIndex becomes 3 and the loop
                        // stops.
                        do
                        {
                            // determine how many files to download this pass.
                            if ((startIndex + MaxThreadsAllowed) < maxFilesToDownload)
                            {
                                downloadCount = MaxThreadsAllowed;
                            }
                            else
                            {
                                downloadCount = maxFilesToDownload - startIndex;
                            }
                            // setup download threads for pass.
                            IEnumerator filesToDownloadEnumerator = FilesToDownload.GetEnumerator(startIndex, downloadCount);

                            // create download threads
                            buildThreads(ref filesToDownloadEnumerator);

                            // start downloads.
                            doMultiThreadedDownload();

                            // prepare for next block.
                            startIndex += downloadCount;

                        } while (startIndex < maxFilesToDownload);
                    }
                }
                catch (Exception)
                {
                    // Every failure is logged with the model location and rethrown unchanged.
                    DataStorageClientUtils.LogMessage(string.Format("Failed to download one or more data file(s) for model \"{0}\".", SourceModelLoc));
                    throw;
                }

                return true;
            }

            /// <summary>
            /// Requests the file list until the server reports Valid. InUse waits and retries
            /// through checkTries. NotExists, Corrupt and any other status append a reason to the
            /// message and throw ServerDataException.
            /// </summary>
            private static void getFileList()
            {
                bool serviceFailed = false;
                int attempt = 1;
                FilesToDownload = new ArrayList();
                string message = string.Format("Failed to get data file list for model \"{0}\"", SourceModelLoc);

                // get the list of files to download, status will be the flags to identify model issues.
                ValidationStatus status = ValidationStatus.Unknown;

                while (status != ValidationStatus.Valid)
                {
                    serviceFailed = false;

                    // status will be the flag that scheduleservice identifies model is valid/invalid model is corrupt/invalid model is in use.
                    status = DataStorageDataClient.GetListOfModelDataFilesWithoutLocking(token(), out FilesToDownload);

                    switch (status)
                    {
                        case ValidationStatus.InUse:
                            // log and retry.
                            DataStorageClientUtils.LogMessage(string.Format( "Attempt #{0}: Tried to get list of files, but model \"{1}\" was in use.", attempt, SourceModelLoc));
                            checkTries(ref attempt, message);
                            break;
                        case ValidationStatus.NotExists:
                            // fail.
                            message = string.Format("{0}; model does not exist.", message);
                            serviceFailed = true;
                            break;
                        case ValidationStatus.Corrupt:
                            // fail.
                            message = string.Format("{0}; model is corrupt.", message);
                            serviceFailed = true;
                            break;
                        case ValidationStatus.Valid:
                            // we have the data. carry on...
                            break;
                        default:
                            // fail.
                            message = string.Format("{0}; reason is unknown.", message);
                            serviceFailed = true;
                            break;
                    }
                    if (serviceFailed)
                    {
                        DataStorageClientUtils.LogMessage(message);
                        throw new ServerDataException(message);
                    }
                }
            }

            /// <summary>
            /// The post-increment compares the old value. Starting from 1, the first five InUse
            /// answers each sleep, and the sixth, with attempt at 6, throws. The message parameter
            /// is a copy, so the appended text reaches only the thrown exception.
            /// </summary>
            private static void checkTries(ref int attempt, string message)
            {
                // did we try too many times?
                if (attempt++ > MaxAttemptsAllowed)
                {
                    message = string.Format("{0}; reached maximum allowed attempts ({1}).", message, MaxAttemptsAllowed);
                    DataStorageClientUtils.LogMessage(message);
                    throw new ServerDataException(message);
                }

                // sleep between attempts.
                Thread.Sleep((int)WaitBetweenAttempts.TotalMilliseconds);
            }

            #region Threading...

            /// <summary>
            /// Builds one unstarted worker per enumerated file. The identity check runs on every
            /// pass, and thread numbers restart at 1 each time.
            /// </summary>
            public static void buildThreads(ref IEnumerator filesToDownloadEnumerator)
            {

                DownloadThreads = new ArrayList();
                int nextThreadNum = 1;

                if ((SourceModelIdentity == null) || (SourceModelIdentity == ModelIdentity.InvalidModelIdentity))
                {
                    throw new ServerModelMissingException();
                }

                string fileNameOnly = string.Empty;
                while (filesToDownloadEnumerator.MoveNext())
                {
                    fileNameOnly = filesToDownloadEnumerator.Current as string;
                    // The server-side path is the model's identity GUID joined with the listed
                    // name.
                    string sourceFile = Path.Combine(SourceModelIdentity.IdentityGUID.GUID.ToString(), fileNameOnly);
                    // Only the file-name part is kept, so a listed name such as a\b.dat lands
                    // directly in the temp folder as b.dat.
                    string targetFile = Path.Combine(TargetModelDir, Path.GetFileName(fileNameOnly));
                    DownloadThread thread = new DownloadThread(nextThreadNum++, sourceFile, targetFile);
                    DownloadThreads.Add(thread);
                }
            }

            /// <summary>
            /// Starts every worker, then polls their Result values without pausing, recounting
            /// successes on each sweep. Polling stops when all succeed or any one fails. Each
            /// worker is then joined and aborted if still running, and any failure becomes a
            /// ServerDataException.
            /// </summary>
            public static void doMultiThreadedDownload()
            {
                // start workers.
                foreach (DownloadThread thread in DownloadThreads)
                {
                    thread.Worker.Start();
                }

                // monitor workers.
                bool failure = false;
                int success = 0;
                DownloadResult status;
                while (!failure && (success < DownloadThreads.Count))
                {
                    success = 0;

                    foreach (DownloadThread thread in DownloadThreads)
                    {
                        status = thread.Result;

                        switch (status)
                        {
                            case DownloadResult.Success:
                                success++;
                                break;
                            case DownloadResult.Failure:
                                DataStorageClientUtils.LogMessage(string.Format("Thread \"{0}\" failed to download file \"{1}\".", thread.ThreadName, thread.SourceFile));
                                failure = true;
                                break;
                            case DownloadResult.Pending:
                                break;
                        }
                    }
                }

                // kill any threads.
                foreach (DownloadThread thread in DownloadThreads)
                {
                    // Each worker gets up to 10 seconds to finish after monitoring stops; with one
                    // thread per pass this waits for at most one worker.
                    if (!thread.Worker.Join(1000 * 10)) //give the thread upto 10 seconds to finish else kill it
                    {
                        try
                        {
                            thread.Worker.Abort();
                        }
                        catch (ThreadAbortException)
                        {
                            DataStorageClientUtils.LogMessage(string.Format("Aborting thread \"{0}\".", thread.ThreadName));
                        }
                    }
                }

                // check for failure.
                if (failure)
                {
                    string message = "Download thread failed.";
                    DataStorageClientUtils.LogMessage(message);
                    throw new ServerDataException(message);
                }
            }

            /// <summary>
            /// Builds a fresh token from the static download fields on each call; worker threads
            /// call it too, through doDownload.
            /// </summary>
            private static ServiceModelSessionToken token()
            {
                return createServiceModelSessionToken(SourceModelIdentity, SourceModelLoc, User, SSO_User, Environment.MachineName);
            }

            /// <summary>
            /// Wraps one file download on its own thread. Result is written by the worker and read
            /// by the monitoring loop in doMultiThreadedDownload.
            /// </summary>
            [Serializable]
            private class DownloadThread
            {
                public DownloadResult Result { get; private set; }

                public string SourceFile { get; private set; }

                public string ThreadName { get; private set; }

                public Thread Worker { get; private set; }

                private int Id { get; set; }

                private string TargetFile { get; set; }

                public DownloadThread(int id, string sourceFile, string targetFile)
                {
                    Id = id;
                    SourceFile = sourceFile;
                    TargetFile = targetFile;
                    Result = DownloadResult.Pending;
                    // For example, id 1 gives the name RevitSrvToolDownloader_1, which is used in
                    // log messages.
                    ThreadName = string.Format("RevitSrvToolDownloader_{0}", Id);
                    // The thread is created here but started only by doMultiThreadedDownload.
                    Worker = new Thread(doDownload);
                    Worker.Name = ThreadName;
                }

                private void doDownload()
                {
                    try
                    {
                        // A false return and any exception both end as Failure, so the monitoring
                        // loop never waits on a worker that has stopped.
                        Result = DataStorageDataClient.DownloadFileWithPrivateProxy(token(), SourceFile, TargetFile, CreationDate) ? DownloadResult.Success : DownloadResult.Failure;
                    }
                    catch (Exception e)
                    {
                        DataStorageClientUtils.LogMessage(e);
                        DataStorageClientUtils.LogMessage(string.Format("Thread \"{0}\" terminating due to error.", ThreadName));
                        Result = DownloadResult.Failure;
                    }
                }
            }

            private enum DownloadResult
            {
                /// <summary>
                /// Pending is the initial value set in the constructor; it remains until the worker
                /// finishes its download call.
                /// </summary>
                Pending = 0,
                Success,
                Failure
            }
            #endregion
        }

    }
}
