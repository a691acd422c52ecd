using System;
using System.Collections.Generic;

using System.IO;
using System.Threading;
using System.Runtime;
using System.ServiceModel;

using DataStorageDataContract;
using DataStorageUtility;
using DataStorageUtility.Exceptions;
using Autodesk.Social.Services.Files.ServiceContracts;
using DataStorageServices;
using DataStorage.Data.ServiceContracts;
using Autodesk.Social.Services.Files.ServiceContracts.Client.Internals;

namespace DataStorageClient
{
    /// <summary>
    /// Uploads saved files in the background. Each upload is recorded in a tracker file in the
    /// given directory; IsReadyToCommit reads that file to tell whether the uploads are pending,
    /// failed or done.
    /// </summary>
    public class AsyncFileUploadHelper
    {
        #region Private Members

        /// <summary>
        /// a proxy to send files directly to the central server
        /// </summary>
        private IDataService m_serviceClientCentral = null;
        /// <summary>
        /// a proxy to send files via the local server
        /// </summary>
        private IDataService m_serviceClientViaLocal = null;

        /// <summary>
        /// Pairs a working copy with its server path, so DownloadFile can serve a just-saved file
        /// locally before the upload finishes.
        /// </summary>
        class UploadedFile
        {
            public string LocalFile { get; set; }
            public string ServerFile { get; set; }

            public UploadedFile(string localFile, string serverFile)
            {
                LocalFile = localFile;
                ServerFile = serverFile;
            }
        }

        private List<UploadedFile> m_listOfUploadedFiles = new List<UploadedFile>();
        #endregion
        #region Constructor

        /// <summary>
        /// Starting a helper wipes any tracker left from an earlier save in the same directory, so
        /// stale entries or exceptions cannot block or fail this commit.
        /// </summary>
        public AsyncFileUploadHelper(string strTrackerDirectory)
        {
            TrackerFilePath = Path.Combine(strTrackerDirectory, AsyncUploadTracker.sTrackerFileNameSuffix);

            // Delete tracker file if it is present, just in case if any exception occured and it was not deleted, during earlier save.
            // Not worried about the threads which have created the local files to be deleted, as this deletion and creation happens 
            // in the same identity, one at a time. But JUST IN CASE if the thread was still true and performing work, it will not 
            // have anything that needs cleanup, as the file created by it has been just deleted.
            DeleteTracker(TrackerFilePath);
        }

        /// <summary>
        /// The finalizer deletes the working copies. It runs on the finalizer thread, where an
        /// exception from File.Delete would end the process, so a failure is only logged.
        /// </summary>
        ~AsyncFileUploadHelper()
        {
            try
            {
                DeleteLocalCopyOfAllUploadedFiles();
            }
            catch (Exception e)
            {
                DataStorageClientUtils.LogMessage("Exception occurred: " + e.ToString());
            }
        }

        public void CleanUp()
        {
            DeleteLocalCopyOfAllUploadedFiles();
            DeleteTracker(TrackerFilePath);
        }
        #endregion
        #region Properties

        /// <summary>
        /// full path of the tracker file
        /// </summary>
        private string TrackerFilePath { get; set; }

        /// <summary>
        /// Property wrapper for the proxy to the data service
        /// </summary>
        private IDataService ServiceClientCentral
        {
            get
            {
                // The proxy is created lazily. If creation fails, the field stays null, so the
                // next access retries.
                if (m_serviceClientCentral == null)
                {
                    try
                    {
                        m_serviceClientCentral = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.StreamingDataCentral);
                    }
                    catch (Exception e)
                    {
                        DataStorageClientUtils.LogMessage(e.Message);
                        m_serviceClientCentral = null; // nothing left to we can do, force retry next call
                        throw;
                    }
                }

                return m_serviceClientCentral;
            }
            set
            {
                m_serviceClientCentral = value;
            }
        }

        private IDataService ServiceClientViaLocal
        {
            get
            {
                if (m_serviceClientViaLocal == null)
                {
                    try
                    {
                        m_serviceClientViaLocal = ProxyGenerator<IDataService>.Proxy(ProxyEndpoint.StreamingDataViaLocal);
                    }
                    catch (Exception e)
                    {
                        DataStorageClientUtils.LogMessage(e.Message);
                        m_serviceClientViaLocal = null; // nothing left to we can do, force retry next call
                        throw;
                    }
                }

                return m_serviceClientViaLocal;
            }
            set
            {
                m_serviceClientViaLocal = value;
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// A helper method to close single client proxy
        /// </summary>
        private void CloseProxy()
        {
            // Both proxies are closed and the fields are set from the ref result, so the lazy
            // getters can reopen them on the next upload.
            IClientChannel baseProxy = (IClientChannel)m_serviceClientCentral;
            DataStorageUtils.CloseProxy(ref baseProxy);
            m_serviceClientCentral = (IDataService)baseProxy;

            baseProxy = (IClientChannel)m_serviceClientViaLocal;
            DataStorageUtils.CloseProxy(ref baseProxy);
            m_serviceClientViaLocal = (IDataService)baseProxy;
        }

        /// <summary>
        /// Deletes every working copy, including ones whose background upload may still be reading
        /// them.
        /// </summary>
        public void DeleteLocalCopyOfAllUploadedFiles()
        {
            foreach (UploadedFile file in m_listOfUploadedFiles)
                File.Delete(file.LocalFile);

            m_listOfUploadedFiles.Clear();
        }
        #endregion

		/// <summary>
        /// delete the tracker file
        /// </summary>
        /// <param name="trackerFilePath"></param>
        public void DeleteTracker(string trackerFilePath)
        {
            if (string.IsNullOrEmpty(trackerFilePath))
                return;

            AsyncUploadTracker asyncUploadTracker = new AsyncUploadTracker(trackerFilePath);

            asyncUploadTracker.Delete();
        }

        /// <summary>
        /// returns the status of uploads to the central server
        /// </summary>
        /// <returns></returns>
        public bool IsReadyToCommit()
        {
            // get the current state of the operation
            List<string> fileUploadStatus = null;
            using (AsyncUploadTracker asyncUploadTracker = new AsyncUploadTracker(TrackerFilePath))
            {
                fileUploadStatus = asyncUploadTracker.FileUploadStatus();
            }

            // no status returned - operation is complete
            if (fileUploadStatus == null || fileUploadStatus.Count == 0)
            {
                return true;
            }

            // check for exceptions that occurred during an operation
            foreach (string fileUploadStatusString in fileUploadStatus)
            {
                if (fileUploadStatusString.StartsWith(AsyncUploadTracker.sExceptionDelimiter))
                {
                    // The delimiter is stripped, so the exception message holds only the text
                    // after "Exception|".
                    AsynchrousFileUploadException exc = new AsynchrousFileUploadException(fileUploadStatusString.Remove(0, AsyncUploadTracker.sExceptionDelimiter.Length));
                    throw exc;
                }
            }

            // no exceptions found in log - still work to do.
            return false;
        }

		
        /// <summary>
        /// Copies the local working copy when one exists. Returns false when no entry matches or a
        /// copy fails.
        /// </summary>
        public bool DownloadFile(string strLocalDestFile, string strServerSrcFile)
        {
            bool bCopied = false;
            foreach (UploadedFile file in m_listOfUploadedFiles)
            {
                if (strServerSrcFile.Equals(file.ServerFile, StringComparison.CurrentCultureIgnoreCase))
                {
                    try
                    {
                        File.Copy(file.LocalFile, strLocalDestFile, true);
                        bCopied = true;
                    }
                    catch (Exception e)
                    {
                        DataStorageClientUtils.LogMessage("Exception occurred: " + e.ToString());
                        return false;
                    }
                }
            }
            // Reached when every matching copy from the local tmp folder succeeded; false when no entry matched.
            return bCopied;
        }
        /// <summary>
        /// This gets called from the BRWCommitSave, to start an asynchronous process to upload the files from the working
        /// folder to the sever, for each of the files as the BRW object is saved locally.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="strLocalSrcFile">Should be a file in an isolated working folder for the model App Id. Should not be 
        /// the file itself that is part of the model, otherwise the file cannot be touched by subsequent operations, esp. by the 
        /// sythesizer/link file manifest generation, as it will still be in the upload queue</param>
        /// <param name="strServerDestFile"></param>
        public void UploadAsyncToCentral(ServiceSessionToken sessionToken, string strLocalSrcFile, string strServerDestFile)
        {
            string fileName = Path.GetFileName(strLocalSrcFile);
            DataStorageClientUtils.LogMessage("UploadAsyncToCentral: Starting asynchronous upload for file: " + fileName);

            // log that the upload has been started
            using (AsyncUploadTracker asyncUploadTracker = new AsyncUploadTracker(TrackerFilePath))
                asyncUploadTracker.AddFileInfo(fileName);

            // m_listOfUploadedFiles is a plain List shared with the finalizer and CleanUp, so it
            // must be touched from the saving thread only.
            m_listOfUploadedFiles.Add(new UploadedFile(strLocalSrcFile, strServerDestFile));

            // start the thread to perform the upload
            AsyncThreadFileModelInfo asyncThreadFileModelInfo = new AsyncThreadFileModelInfo(sessionToken, strLocalSrcFile, strServerDestFile, TrackerFilePath);
            // The thread pool runs uploads concurrently. The pool thread and the saving thread
            // share the proxy fields and the tracker file.
            ThreadPool.QueueUserWorkItem(new WaitCallback(UploadFile), asyncThreadFileModelInfo);
        }/* UploadAsyncToCentral */

        class AsyncThreadFileModelInfo
        {
            public string LocalSrcFile { get; set; }
            public string ServerDestFile { get; set; }
            public string AsyncTrackerFile { get; set; }
            public ServiceSessionToken SessionToken { get; set; }

            public AsyncThreadFileModelInfo(ServiceSessionToken token, string strLocalSrcFile, string strServerDestFile, string asyncTrackerFile)
            {
                SessionToken = token;
                LocalSrcFile = strLocalSrcFile;
                ServerDestFile = strServerDestFile;
                AsyncTrackerFile = asyncTrackerFile;
            }
        }

        /// <summary>
        /// allows an operation to occur on a thread
        /// NOTE - try/finally is at the highest level possible in order to force file closure
        /// </summary>
        private void UploadFile(object stateInfo)
        {
            // The file name alone is the tracker key, so two uploads with the same file name in
            // different folders share one entry.
            AsyncThreadFileModelInfo asyncThreadFileModelInfo = stateInfo as AsyncThreadFileModelInfo;
            string strSrcFile = Path.GetFileName(asyncThreadFileModelInfo.LocalSrcFile);
            string dstFile = Path.GetFileName(asyncThreadFileModelInfo.ServerDestFile);

            DataStorageClientUtils.LogMessage("UploadAsyncToCentral: Starting THREAD for asynchronous upload for file: " + strSrcFile + " i.e. " + dstFile);

            try
            {
                try
                {
                    // open the working file. note that this file has been placed in the working subfolder.  after the 
                    // upload is complete, the file will be deleted.
                    using (FileStream fs = File.Open(asyncThreadFileModelInfo.LocalSrcFile, FileMode.Open, FileAccess.Read))
                    {
                        SynchronousFileUploadMessage syncFileUploadMessage = new SynchronousFileUploadMessage
                        {
                            ApplicationId = dstFile + "|" + asyncThreadFileModelInfo.SessionToken.ToString(),
                            ScopingId = DataStorageClientUtils.getModelPathFromBackupStreamPath(asyncThreadFileModelInfo.ServerDestFile),
                            Attributes = new Dictionary<string, object>(),
                            ContentLength = fs.Length,
                            Stream = fs,
                        };

                        // The option is read for each upload, so the route can change between
                        // files of one save.
                        if (OptionsService.ClientSideAsyncUploadDirectCentral())
                        {
                            ServiceClientCentral.SynchronousUpload(syncFileUploadMessage);
                        }
                        else
                        {
                            ServiceClientViaLocal.SynchronousUpload(syncFileUploadMessage);
                        }

                        DataStorageClientUtils.LogMessage("UploadAsyncToCentral: Ending THREAD for asynchronous upload for file: " + strSrcFile + " i.e. " + dstFile);
                    }/* using fs */
                }
                catch (Exception e)
                {
                    // Any failure closes both shared proxies, which can also break an upload
                    // running on another thread.
                    CloseProxy();
                    DataStorageClientUtils.LogMessage("While asynchronously uploading file: " + asyncThreadFileModelInfo.LocalSrcFile + " to the server an Exception occurred: " + e.ToString());
                    // The exception line stays in the tracker, and IsReadyToCommit will throw for
                    // it.
                    using (AsyncUploadTracker asyncUploadTracker = new AsyncUploadTracker(asyncThreadFileModelInfo.AsyncTrackerFile))
                        asyncUploadTracker.LogException(strSrcFile);
                    // Only failed uploads delete their working copy here. Successful ones stay
                    // until CleanUp or the finalizer.
                    File.Delete(asyncThreadFileModelInfo.LocalSrcFile);
                }/* catch */
            }
            finally // ensure that we remove the file from the list of uploads
            {
                // Runs on success and failure alike, so the pending entry never blocks a commit
                // forever.
                using (AsyncUploadTracker asyncUploadTracker = new AsyncUploadTracker(asyncThreadFileModelInfo.AsyncTrackerFile))
                {
                    asyncUploadTracker.RemoveFileInfo(strSrcFile);
                }
            }
        }/* UploadFile */
    }/* AsyncFileUploadHelper */
}/* DataStorageClient */
