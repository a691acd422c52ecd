namespace CommandServiceClient
{
   using System;
   using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
   using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
   using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
   using DataStorageClient;

   /// <summary>
   /// Client side class to communicate with the Server CommandService server
   /// </summary>
   public static class DataStorageDataClient
   {
      /// <summary>
      /// RetryObj
      /// </summary>
      private static Retry m_retryObj = null;

      /// <summary>
      /// Retry
      /// </summary>
      private static Retry Retry
      {
         // Created on first use with GeneralRetryAlgo(1), which allows two attempts in total, and
         // then shared by every call in this class that uses the property.
         get
         {
            if (m_retryObj == null)
               m_retryObj = new Retry(new GeneralRetryAlgo(1));
            return m_retryObj;
         }
         // Replacing the object changes the retry policy for all later calls through the property.
         // DownloadFile and IsServiceAlive build their own Retry, so this setting does not affect
         // them.
         set { m_retryObj = value; }
      }

      /// <summary>
      /// Output the exception message to the log file
      /// </summary>
      /// <param name="e">exception</param>
      public static void outputExceptionMessageToLogFile(Exception e)
      {
         // The indent grows by two spaces for each nesting level. The outer exception is logged
         // with two spaces, its inner exception with four, and so on. A null exception logs
         // nothing.
         string strIndentation = String.Empty;
         Exception currentException = e;
         while (currentException != null)
         {
            strIndentation += "  ";
            DataStorageClientUtils.LogMessage(strIndentation + currentException.GetType().ToString() + ": " + currentException.Message);
            currentException = currentException.InnerException;
         }
      }

      #region Common Exception Handler

      /// <summary>
      /// Handle exception 
      /// </summary>
      /// <param name="e">exception</param>
      private static void handleException(Exception e)
      {
         // First rethrow ServerCommandSkippedException if it's tunneled inside another exception
         if (e is CommandServiceClient.Exceptions.ServerCommandSkippedException)
         {
            // This is thrown before the helpers below run, so a skipped command always reaches the
            // caller as this type.
            throw e;
         }
         if (e.InnerException is CommandServiceClient.Exceptions.ServerCommandSkippedException)
            throw e.InnerException;

         // Test if we should rethrow a service connection fault
         if (DataStorageExceptionHandlerUtility.HandleServiceCommunicationException(e))
            return;

         // Test if we should rethrow a service data fault
         DataStorageExceptionHandlerUtility.HandleServiceDataException(e);
      }
      #endregion Common Exception Handler

      #region FileTransfer Methods
      /// <summary>
      /// Download a file from one host to another.
      /// </summary>
      /// <param name="token">The session token of the caller.</param>
      /// <param name="sourceFile">The source file name.</param>
      /// <param name="destFile">The destination file name.</param>
      /// <param name="acceleratorNode">The accelerator node from which to download</param>
      /// <param name="hostNode">The host node to copy to.</param>
      /// <returns>True if successful, false otherwise</returns>
      public static bool DownloadFile(ServiceSessionToken token, string sourceFile, string destFile, string acceleratorNode, string hostNode)
      {
         try
         {
            // This uses a new host-failover policy with no model identity instead of the shared
            // general retry. Failover here does not depend on a particular model.
            Retry retryObj = new Retry(new HostFailoverRetryAlgo(null));

            Retry.delBoolSTTTTiiiii<ServiceSessionToken, string> del = new Retry.delBoolSTTTTiiiii<ServiceSessionToken, string>(DataStorageDataClientImplementation.DownloadFile);

            bool bRes = retryObj.RetBoolTwoDiffParamIIIII(del, token, sourceFile, destFile, acceleratorNode, hostNode);

            return bRes;
         }
         catch (Exception ex)
         {
            // handleException may throw a typed exception. If it returns, the failure is reported
            // only as false.
            handleException(ex);
            return false;
         }
      }
      #endregion

      #region Model Methods
      /// <summary>
      /// Get the list of data file info that makes the model
      /// Also return the valid status of the model.
      /// The model data files are not BUSY and the lock status on them
      /// are not changed
      /// </summary>
      /// <param name="sessionToken">The token that represents the session at the server.</param>
      /// <param name="modelDataFiles">The behind-the-scene files that make the model</param>
      /// <param name="hostNode">name or IP of the host computer</param>
      /// <returns>ValidationStatus</returns>
      public static ValidationStatus GetListOfModelDataFilesWithoutLocking(
         ServiceModelSessionToken sessionToken,
         out System.Collections.ArrayList modelDataFiles,
         string hostNode)
      {
         // Both results are set before the call, so the caller sees NotValid and a null list if
         // the failure is handled without a throw.
         ValidationStatus valStatus = ValidationStatus.NotValid;
         modelDataFiles = null;
         try
         {
            Retry.delValStatSTUioi<ServiceModelSessionToken, System.Collections.ArrayList, string> del = DataStorageDataClientImplementation.GetListOfModelDataFilesWithoutLocking;

		    // The retry layer writes the out list back after the call, which is how modelDataFiles
		    // is filled.
		    valStatus = Retry.RetValidationStatusThreeDiffParamIOI(del, sessionToken, out modelDataFiles, hostNode);
		}
		catch (Exception ex)
		{
		    handleException(ex);
		}

		return valStatus;
	}

      /// <summary>
      /// Determine whether a model exists.
      /// </summary>
      /// <returns>True if it does, false if it does not.</returns>
      /// <param name="sessionToken">The Service sessionToken for the model in question.</param>
      /// <param name="hostNode">name or IP of the host computer</param>
      public static bool ModelExists(ServiceModelSessionToken sessionToken, string hostNode)
      {
         try
         {
            Retry.delBoolSTii<ServiceModelSessionToken, string> del = DataStorageDataClientImplementation.ModelExists;

			return Retry.RetBoolTwoDiffParamII(del, sessionToken, hostNode);
		}
      	catch (Exception ex)
		{
			// Reached only when handleException does not throw. A handled failure then reads the
			// same as "model does not exist".
			handleException(ex);
			return false;
		}
	}

      /// <summary>
      /// Whether the given model exists at the server or not
      /// </summary>
      /// <param name="sessionToken">session token</param>
      /// <param name="strModelPath">full Path to the model</param>
      /// <param name="hostNode">name or IP of the host computer</param>
      /// <returns>whether the given model exits or not</returns>
      public static bool ModelExists(ServiceSessionToken sessionToken, string strModelPath, string hostNode)
      {
         try
         {
            Retry.delBoolSTTiii<ServiceSessionToken, string> del = DataStorageDataClientImplementation.ModelExists;

			return Retry.RetBoolTwoDiffParamIII(del, sessionToken, strModelPath, hostNode);
		}
		catch (Exception ex)
		{
			handleException(ex);
			return false;
		}
	}

      /// <summary>
      /// Whether the given folder exists at the server or not
      /// </summary>
      /// <param name="sessionToken">session token</param>
      /// <param name="strFolderPath">full path to the folder</param>
      /// <param name="hostNode">name or IP of the host computer</param>
      /// <returns>whether the given folder exists or not</returns>
      public static bool FolderExists(ServiceSessionToken sessionToken, string strFolderPath, string hostNode)
      {
         try
         {
            Retry.delBoolSTTiii<ServiceSessionToken, string> del = DataStorageDataClientImplementation.FolderExists;
		    return Retry.RetBoolTwoDiffParamIII(del, sessionToken, strFolderPath, hostNode);
		}
		catch (System.ServiceModel.FaultException<ArgumentFault>)
		{
		    // The server rejecting the path as an argument is reported as "folder does not exist",
		    // not as an error. This catch must stay ahead of the general Exception catch.
		    return false;
		}
		catch (Exception ex)
		{
		    handleException(ex);
		    return false;
		}
	}

      /// <summary>
      /// Whether the given model path is a valid server model path or not without considering 
      /// folder/model existance 
      /// </summary>
      /// <param name="sessionToken">The current user session</param>
      /// <param name="strModelPath">Full path to the model</param>
      /// <param name="hostNode">name or IP of the host computer</param>
      /// <returns>whether it's valid or not</returns>
      public static bool IsValidServerModelPath(ServiceSessionToken sessionToken, string strModelPath, string hostNode)
      {
         try
         {
            Retry.delBoolSTTiii<ServiceSessionToken, string> del = DataStorageDataClientImplementation.IsValidServerModelPath;

            return Retry.RetBoolTwoDiffParamIII(del, sessionToken, strModelPath, hostNode);
         }
         catch (Exception ex)
         {
            handleException(ex);
            return false;
         }
      }

      /// <summary>
      /// Identify the given model at the server
      /// </summary>
      /// <param name="sessionToken">session token</param>
      /// <param name="modelPath">full Path to the model</param>
      /// <param name="bUsedForAccess">whether it's identify the model for accessing</param>
      /// <param name="hostNode">name or IP of the host computer</param>
      /// <returns>the model identity object</returns>
      public static ModelIdentity IdentifyModel(ServiceSessionToken sessionToken, string modelPath, bool bUsedForAccess, string hostNode)
      {
         try
         {
            Retry.delModelIdentitySTUTiiii<ServiceSessionToken, string, bool> del = DataStorageDataClientImplementation.IdentifyModel;

		    return Retry.RetModelIdentityThreeDiffParamIIII(del, sessionToken, modelPath, bUsedForAccess, hostNode);
		}
		catch (Exception ex)
		{
		    handleException(ex);

		    // A null identity means the failure was handled without a throw. Callers must check
		    // for null before using it.
		    return null;
		}
	}

      /// <summary>
      /// Return the path to the local cached copy of the model
      /// </summary>
      /// <param name="sessionToken">session token</param>
      /// <param name="modelIdentity">model identity object</param>
      /// <param name="hostNode">name or IP of the host computer</param>
      /// <returns>path to local model</returns>
      public static string LocateModel(ServiceSessionToken sessionToken, ModelIdentity modelIdentity, string hostNode)
      {
         try
         {
            Retry.delStringSTUiii<ServiceSessionToken, ModelIdentity, string> del = DataStorageDataClientImplementation.LocateModel;

		    return Retry.RetStringThreeDiffParamIII(del, sessionToken, modelIdentity, hostNode);
		}
		catch (Exception ex)
		{
		    handleException(ex);

            // A null path means the failure was handled without a throw.
            return null;
         }
      }

      #endregion

      #region Lock Methods

      /// <summary>
      /// Common handler for LockData 
      /// </summary>
      /// <param name="e">exception</param>
      /// <param name="lockStatus">lock status</param>
      private static void handleLockDataException(Exception e, ref LockStatus lockStatus)
      {
         // Test if we should rethrow an Admin lock DB fault
         if (DataStorageExceptionHandlerUtility.IsAdminLockDBException(e))
         {
            // The order of these tests decides which typed fault the caller gets. Admin lock
            // faults are checked before any model lock fault.
            DataStorageExceptionHandlerUtility.HandleAdminLockDBException(e);
         }
         // Test if we should rethrow a Model missing fault, could happen on missing server root directory thus we should throw model missing fault
         else if (DataStorageExceptionHandlerUtility.IsModelMissingException(e))
         {
            // A missing model fault can come from a missing server root directory, so it is
            // checked before the busy and model lock tests.
            DataStorageExceptionHandlerUtility.HandleModelMissingException(e);
         }
         // Test if we should rethrow an Admin lock busy fault
         else if (DataStorageExceptionHandlerUtility.IsAdminLockBusyException(e))
         {
            DataStorageExceptionHandlerUtility.HandleAdminLockBusyException(e);
         }
         // Test if we should set lockStatus as ModelBusy
         else if (DataStorageExceptionHandlerUtility.IsModelLockDBContentionException(e))
         {
            // Contention is not thrown. It becomes a ModelBusy result instead. It is tested before
            // the general model lock DB test, so it is never handled as a DB fault.
            lockStatus = LockStatus.ModelBusy;
         }
         //Test is we should throw a Model Lock DB fault
         else if (DataStorageExceptionHandlerUtility.IsModelLockDBException(e))
         {
            DataStorageExceptionHandlerUtility.HandleModelLockDBException(e);
         }
         else
         {
            // Handle service communication exception
            handleException(e);
         }
      }

      /// <summary>
      /// Lock the model.
      /// </summary>
      /// <param name="sessionToken">The token that represents the session at the server.</param>
      /// <param name="lockOptions">The locking options</param>
      /// <param name="hostNode">name or IP of the host computer</param>
      /// <returns>LockStatus enum that indicates the status of the lock and whether the model needs to be refreshed</returns>
      public static LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, string hostNode)
      {
         // Success is the value returned when the call succeeds without setting anything else. A
         // handled fault can overwrite it through the ref parameter.
         LockStatus lockStatus = LockStatus.Success;
         try
         {
            Retry.delLockStatusSTV<ServiceModelSessionToken, uint, string> del = DataStorageDataClientImplementation.LockData;
            // Return lockStatus
            lockStatus = Retry.RetLockStatusThreeDiffParamIII(del, sessionToken, lockOptions, hostNode);
         }
         // Need to refine checking to preserve old exception behavior for server
         // but provide richer information to the client on lock failures.
         catch (Exception ex)
         {
            // lockStatus is passed by ref so that the contention case can turn it into ModelBusy
            // without throwing.
            handleLockDataException(ex, ref lockStatus);
         }
         return lockStatus;
      }

      /// <summary>
      /// Common exception handler for UnlockData
      /// </summary>
      /// <param name="e">exception</param>
      private static void handleUnlockDataException(Exception e)
      {
         // Test if we should rethrow an Admin lock DB fault
         if (DataStorageExceptionHandlerUtility.IsAdminLockDBException(e))
         {
            DataStorageExceptionHandlerUtility.HandleAdminLockDBException(e);
         }
         // Test if the model lock DB is in contention
         else if (DataStorageExceptionHandlerUtility.IsModelLockDBContentionException(e))
         {
            // Do nothing
         }
         // Test if we should rethrow a Model Lock DB fault
         else if (DataStorageExceptionHandlerUtility.IsModelLockDBException(e))
         {
            DataStorageExceptionHandlerUtility.HandleModelLockDBException(e);
         }
         else
         {
            // Handle service communication exception
            handleException(e);
         }
      }

      /// <summary>
      /// Unlock the model.
      /// </summary>
      /// <param name="sessionToken">The token that represents the session at the server.</param>
      /// <param name="hostNode">name or IP of the host computer</param>
      /// <returns>LockStatus enum that indicates the status of the unlock and whether the model needs to be refreshed</returns>
      public static LockStatus UnlockData(ServiceModelSessionToken sessionToken, string hostNode)
      {
         // Unlock contention is swallowed by handleUnlockDataException, so in that case the caller
         // still gets this Success value.
         LockStatus lockStatus = LockStatus.Success;
         try
         {
            Retry.delLockStatusST<ServiceModelSessionToken, string> del = DataStorageDataClientImplementation.UnlockData;
            // Return lockStatus
            lockStatus = Retry.RetLockStatusTwoDiffParamII(del, sessionToken, hostNode);
         }
         // Need to refine checking to preserve old exception behavior for server
         // but provide richer information to the client on lock failures.
         catch (Exception ex)
         {
            // Unlike LockData, contention here does not change the status.
            handleUnlockDataException(ex);
         }
         return lockStatus;
      }

      /// <summary>
      /// Determine whether data is locked.
      /// </summary>
      /// <param name="sessionToken">The token that represents the session at the server.</param>
      /// <param name="hostNode">name or IP of the host computer</param>
      /// <returns>True if it is, false if it isn't.</returns>
      public static bool IsDataLocked(ServiceModelSessionToken sessionToken, string hostNode)
      {
         try
         {
            Retry.delBoolSTii<ServiceModelSessionToken, string> del = DataStorageDataClientImplementation.IsDataLocked;
            return Retry.RetBoolTwoDiffParamII(del, sessionToken, hostNode);
         }
         catch (Exception ex)
         {
            if (DataStorageExceptionHandlerUtility.IsAdminLockDBException(ex))
            {
               DataStorageExceptionHandlerUtility.HandleAdminLockDBException(ex);
            }
            else if (DataStorageExceptionHandlerUtility.IsModelLockDBContentionException(ex))
            {
               // Do nothing
            }
            else if (DataStorageExceptionHandlerUtility.IsModelLockDBException(ex))
            {
               DataStorageExceptionHandlerUtility.HandleModelLockDBException(ex);
            }
            else
            {
               // Handle service communication exception
               handleException(ex);
            }
         }
         // Reached when a contention fault is swallowed or a handled failure does not throw.
         // Either way the data is then reported as not locked.
         return false;
      }


      /// <summary>
      /// Determine whether model is locked by admin and if so, what its lock type is.
      /// </summary>
      /// <param name="sessionToken">The token that represents the session at the server.</param>
      /// <param name="hostNode">name or IP of the host computer</param>
      /// <param name="isLockedForReadOnly">gets whether the model is locked for read-only</param>
      /// <returns>True if it is, false if it isn't.</returns>
      public static bool IsModelLockedByAdmin(ServiceModelSessionToken sessionToken, string hostNode, out bool isLockedForReadOnly)
      {
         // Initialize value for failure
         isLockedForReadOnly = false;
         // The out value is assigned before the try, so it is always set, even when a failure is
         // swallowed.
         try
         {
            IsModelLockedByAdminMessage msg = new IsModelLockedByAdminMessage();
            msg.sessionToken = sessionToken;

            Retry.delIsModelLockedByAdminResponseMessageSTii<IsModelLockedByAdminMessage, string> del = DataStorageDataClientImplementation.IsModelLockedByAdmin;

            IsModelLockedByAdminResponseMessage retMsg = Retry.RetIsModelLockedByAdminResponseMessageTwoDiffParamII(del, msg, hostNode);
            // Read only after a successful call, so a failure leaves it false.
            isLockedForReadOnly = retMsg.bLockedForReadOnly;
            return retMsg.bModelLockedByAdmin;
         }
         catch (Exception ex)
         {
            if (DataStorageExceptionHandlerUtility.IsAdminLockDBException(ex))
            {
               DataStorageExceptionHandlerUtility.HandleAdminLockDBException(ex);
            }
            else
            {
               // Handle service communication exception
               handleException(ex);
            }
         }
         // A handled failure reports "not locked by admin".
         return false;
      }


      #endregion

      #region Service methods

      /// <summary>
      /// Whether the service is alive
      /// </summary>
      /// <param name="sessionToken">session token</param>
      /// <param name="acceleratorNode">accelerator node name</param>
      /// <param name="hostNode">name or IP of the host computer</param>
      /// <returns>whether the service is alive</returns>
      public static bool IsServiceAlive(ServiceSessionToken sessionToken, string acceleratorNode, string hostNode)
      {
         // A timeout or an unreachable endpoint counts as "not alive" and is not raised as an
         // error.
         bool isAlive = false;
         try
         {
            Retry retryObj = new Retry(new HostFailoverRetryAlgo(null));

            Retry.delBoolSTTiii<ServiceSessionToken, string> del = DataStorageDataClientImplementation.IsServiceAlive;

            isAlive = retryObj.RetBoolTwoDiffParamIII(del, sessionToken, acceleratorNode, hostNode);
		}
		catch (TimeoutException)
		{
		  // Leave isAlive false because we want to catch the exception
		}
		catch (System.ServiceModel.EndpointNotFoundException)
		{
		    // Leave isAlive false because we want to catch the exception
		}
		catch (Exception ex)
		{
			handleException(ex);
		}
		return isAlive;
	}

      /// <summary>
      /// Get the maximum model path length supported by the server
      /// </summary>
      /// <param name="sessionToken">session token</param>
      /// <param name="hostNode">name or IP of the host computer</param>
      /// <returns>the maximum model path length</returns>
      public static int GetMaxModelPathLength(ServiceSessionToken sessionToken, string hostNode)
      {
         // Zero is returned when a failure is handled without a throw. Callers should not take it
         // as a real limit.
         int length = 0;
         try
         {
            Retry.delIntSTii<ServiceSessionToken, string> del = DataStorageDataClientImplementation.GetMaxModelPathLength;

            length = Retry.RetIntTwoDiffParamII(del, sessionToken, hostNode);
         }
         catch (Exception ex)
         {
            handleException(ex);
         }
         return length;
      }

      #endregion

      #region Data Format Version

      /// <summary>
      /// Retrieve the model data format version that's running on the node's server service
      /// </summary>
      /// <param name="sessionToken">session token</param>
      /// <param name="server">server to query</param>
      /// <returns>version for the given session token</returns>
      public static DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken, string server)
      {
		   // Unknown is returned when a failure is handled without a throw.
		   DataFormatVersion retVersion = DataFormatVersion.Unknown;
		   try
		   {
           Retry.delDataFormatVersionSTii<ServiceModelSessionToken, string> del = DataStorageDataClientImplementation.ModelDataFormatVersion;

           retVersion = Retry.RetDataFormatVersionTwoDiffParamII(del, sessionToken, server);
		   }
		   catch (Exception ex)
		   {
             handleException(ex);
		   }
         return retVersion;
      }
      #endregion
   }
}
