using System;
using System.Collections.Generic;
using DataStorageUtility;

namespace DataStorageClient
{
    using System.IO;

	/// <summary>
	/// One tracker file holds one line per pending upload (the bare file name) plus lines starting
	/// with "Exception|" for failures. Each method opens and closes the file itself, so an instance
	/// holds no stream between calls.
	/// </summary>
	public class AsyncUploadTracker : IDisposable
	{
		public static string sTrackerFileNameSuffix = "AsyncTracker.dat";
        public static string sExceptionDelimiter = "Exception|";
		private string mTrackerFilePath;
		private FileStream mFileStream;
		private StreamReader mReader;
		private StreamWriter mWriter;

        #region Constructors
        /// <summary>
        /// Tracker class to log and manage asynchronous upload status
        /// </summary>
        /// <param name="trackerFilePath">Holds list of file names that are in process of upload</param>
        /// 
        public AsyncUploadTracker(string trackerFilePath)
        {
            mTrackerFilePath = trackerFilePath;
        }
        #endregion
        #region Private Methods

        private void CreateFileIfDoesNotExist()
        {
            if(!File.Exists(mTrackerFilePath))
            {                
                // Creates an empty file, so the retry open in AddFileInfo does not fail with
                // FileNotFoundException.
                using(StreamWriter sw = new StreamWriter(mTrackerFilePath, false))
                {
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Helper file to read all the list from the tracker file. The caller must acquire the lock before calling this method.
        /// </summary>
        /// <returns>A string list of contents read from the tracker file</returns>
        private List<string> ReadAll()
        {
            List<string> retVal = new List<string>();
            mReader = new StreamReader(mFileStream);
            // Rewinds and drops buffered data, so the whole file is read even if the stream was
            // used before.
            mReader.BaseStream.Seek(0, SeekOrigin.Begin);
            mReader.DiscardBufferedData();
            string strline = mReader.ReadLine();
            while (!string.IsNullOrEmpty(strline))
            {
                retVal.Add(strline);
                strline = mReader.ReadLine();
            }
            return retVal;
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// This is simply used to log to the tracker file that an async upload is in process, at the time of saving.
        /// </summary>
        /// <param name="fileName">Full path to the file in the upload process.</param>
        public void AddFileInfo(string fileName)
        {
            CreateFileIfDoesNotExist();

            try
            {
                // The false flag opens the file for writing. A null result means the retries ran
                // out, and it is turned into an IOException.
                mFileStream = DataStorageUtils.openFileWithRetry(mTrackerFilePath, false);
                if (mFileStream == null)
                {
                    IOException fileException = new IOException("Unable to add entry to the tracker file for model: " + Path.GetDirectoryName(mTrackerFilePath) + " file: " + fileName);
                    throw fileException;
                }
                mWriter = new StreamWriter(mFileStream);
                // Appends, so concurrent saves add entries without overwriting one another.
                mWriter.BaseStream.Seek(0, SeekOrigin.End);
                mWriter.WriteLine(fileName);
                mWriter.Flush();
            }
            catch (Exception e)
            {
                DataStorageClientUtils.LogMessage("Exception: " + e.ToString());
                throw;
            }
            finally
            {
                CloseStreams();
            }
        }
        /// <summary>
        /// Used when an specified file has been uploaded, thus its entry needs to be removed, so that subsequent async upload operations
        /// would not be stuck in limbo.
        /// </summary>
        /// <param name="fileName">This is only the file name, no path information within the full path to the file in question.</param>
        public void RemoveFileInfo(string fileName)
        {                                    
            try
            {
                mFileStream = DataStorageUtils.openFileWithRetry(mTrackerFilePath, false);
                if (mFileStream == null)
                {
                    IOException fileException = new IOException("Unable to add entry to the tracker file for model: " + Path.GetDirectoryName(mTrackerFilePath) + " file: " + fileName);
                    throw fileException;
                }
                List<string> fileUploads = ReadAll();

                // find and delete the first instance of the file from the tracking list
                int fileCount = fileUploads.Count;
                bool found = false;
                for(int i=0; i < fileCount; i++)
                {
                    // The match is case-sensitive and ordinal, unlike the case-insensitive server
                    // file matching in DownloadFile.
                    if(fileUploads[i].Equals(fileName))
                    {
                        fileUploads.RemoveAt(i);
                        found = true;
                        break;
                    }
                }
                // if no entry for the file name is found in the tracker file, it is an error

                if(!found)
                {
                    // This is thrown and then caught below, where it is silently ignored. A
                    // missing entry is logged once and treated as already removed.
                    System.IO.InvalidDataException invalidDataException = new InvalidDataException("No entry for: " + fileName + " in tracker file for model: " + mTrackerFilePath);
                    DataStorageClientUtils.LogMessage("Exception: " + invalidDataException.ToString());
                    throw invalidDataException;
                }

                // re-write entire list of uploads to disk - also empties out the list of exceptions
                mWriter = new StreamWriter(mFileStream);
                // Truncates, then rewrites the remaining lines. Everything read earlier, including
                // exception lines, is written back, so exception lines survive.
                mWriter.BaseStream.SetLength(0);
                foreach (string line in fileUploads)
                {
                    mWriter.WriteLine(line);
                }
                mWriter.Flush();                    
            }
            // if this exception is thrown and ignored, this file has been deleted
            catch (System.IO.InvalidDataException)
            {                
                return;
            }
            catch (System.IO.FileNotFoundException)
            {
                // If tracker file is not found, then may be the file has been already removed from the file list during a previous call that has succeeded.
                // This situation can happen when the saves are performing concurrent upload tasks that are completing at the same point of time.
                DataStorageClientUtils.LogMessage("Tracker file was not found while trying to remove entry for: " + fileName);
                return;
            }
            catch (Exception e)
            {
                DataStorageClientUtils.LogMessage("Exception: " + e.ToString());
                throw;
            }
            finally
            {
                CloseStreams();
            }
            
        }

        /// <summary>
        /// Returns true if the uploading of a file in progress.
        /// Used to decide whether the local file can be deleted or not, for the ones that are not yet transitioned into the upload queue by the earlier Save operation.
        /// Perform the check in check out scenario, that is only there is NO tracker file, especially in the model root folder, then only override is permitted. 
        /// If there are other files, but nothing specific is being uploaded, override is permitted.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        /// 
        public bool IsUploadInProgress(string fileName)
        {
            // If the tracking file doesnt exist, no upload is in progress
            if(!File.Exists(mTrackerFilePath))
            {                
                return false;
            }
            // get list of uploads
            List<string> fileUploads = FileUploadStatus();
            if (fileUploads == null)
                return false;
            // return true if the file is in the list
            foreach (string upload in fileUploads)
            {
                if (upload.Equals(fileName))
                {
                    return true;
                }
            }            
            return false;
        }


        /// <summary>
        /// Checks if there are any upload in progress. Works like NOR gate
        /// </summary>
        ///<param name="inProgressFiles">String buffer to hold all the files that are currently being uploaded. If this is set to NULL, no message will be passed over.</param>
        /// <returns>True if upload is in process. False if there is no pending uploads in any of the files</returns>
        public bool IsAnyUploadInProgress(out string inProgressFiles)
        {
            inProgressFiles = string.Empty;
            // If the tracking file doesnt exist, no upload is in progress
            if(!File.Exists(mTrackerFilePath))
            {                
                return false;
            }
            // get list of uploads
            List<string> fileUploads = FileUploadStatus();
            
            if (fileUploads == null || fileUploads.Count <= 0)
                return false;

            foreach (string upload in fileUploads)
            {
                inProgressFiles += upload + ",";
            }
            return true;
        }

        /// <summary>
        /// Returns the list of files in the tracker file, that are still being uploaded. An empty list means all the files are uploaded.
        /// </summary>        
        public List<string> FileUploadStatus()
        {
            try
            {
                // The true flag opens the file for reading. A missing file gives null rather than
                // an empty list, and callers treat both as "no uploads".
                mFileStream = DataStorageUtils.openFileWithRetry(mTrackerFilePath, true);
                return ReadAll();
            }
            catch (System.IO.FileNotFoundException)
            {
                DataStorageClientUtils.LogMessage("AsyncTracker file not found. Perhaps deleted during earlier queries");
                return null;
            }
            catch (Exception e)
            {
                DataStorageClientUtils.LogMessage("ERROR during checking of async upload status in Commit Save: " + Path.GetFileName(mTrackerFilePath));
                DataStorageClientUtils.LogMessage("Exception: " + e.ToString());
                throw;
            }
            finally
            {
                CloseStreams();
            }
        }

        public void Delete()
        {
            try
            {
                // Retries the delete, up to 20 attempts with 200 as the wait argument. A failure
                // is only logged, never thrown.
                DataStorageUtils.deleteFileWithRetry(mTrackerFilePath, 20, 200);
            }
            catch (Exception e)
            {                
                DataStorageClientUtils.LogMessage("Exception: " + e.ToString());
                DataStorageClientUtils.LogMessage("Failed to delete tracker file: " + mTrackerFilePath);
            }
        }


        /// <summary>
        /// Called by an asynchronous task while attempting an asynchronous file upload
        /// to the server.
        /// </summary>
        /// <param name="fileName"></param>
        public void LogException(string fileName)
        {
            try
            {
                // The delimiter prefix is what IsReadyToCommit looks for to turn this line into an
                // AsynchrousFileUploadException.
                string exceptionString = sExceptionDelimiter + "Exception during asycn upload for file: " + fileName;
                mFileStream = DataStorageUtils.openFileWithRetry(mTrackerFilePath, false);                
                if (mFileStream == null)
                {
                    IOException fileException = new IOException("Unable to log exception to the tracker file for model: " + Path.GetDirectoryName(mTrackerFilePath) + " file: " + fileName);
                    throw fileException;
                }
                mWriter = new StreamWriter(mFileStream);
                mWriter.BaseStream.Seek(0, SeekOrigin.End);
                mWriter.WriteLine(exceptionString);
                mWriter.Flush();
            }
            // Catching FileNotFoundException here, because by the time if the uploads have completed and if this function has been called
            // and the file is not there, simply ignore, as the saves will block until all the file is information needed to continue the save is available.
            catch (System.IO.FileNotFoundException)
            {
                DataStorageClientUtils.LogMessage("Tracker file was not found while trying to log exception for: " + fileName);
                return;
            }
            catch (Exception e)
            {
                DataStorageClientUtils.LogMessage("Exception: " + e.ToString());
                throw;
            }
            finally
            {
                CloseStreams();
            }

        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// make sure this object closed down
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// There is no finalizer, so the streams are released only through Dispose or the
        /// CloseStreams calls made inside each method.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                CloseStreams();
            }
        }

        #endregion

        /// <summary>
        /// close all streams used in local service
        /// </summary>
        public void CloseStreams()
        {
            try
            {
                if (mWriter != null)
                {
                    // The writer is flushed before disposing, because disposing it also closes
                    // mFileStream.
                    mWriter.Flush();
                    mWriter.Dispose();
                    mWriter = null;
                }
                if (mReader != null)
                {
                    mReader.Dispose();
                    mReader = null;
                }
                if(mFileStream != null)
                {
                    mFileStream.Close();
                    mFileStream.Dispose();
                    mFileStream = null;
                }
            }
            catch (Exception e)
            {
                DataStorageClientUtils.LogMessage("Error manipulating asynchronous upload tracker file: " + mTrackerFilePath);
                DataStorageClientUtils.LogMessage("Exception: " + e.ToString());
                throw;
            }            
        }
    }
}
