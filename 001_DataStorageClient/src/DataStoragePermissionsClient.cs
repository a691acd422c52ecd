using System;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using DataStorageClient.Exceptions;

namespace DataStorageClient
{
    /// <summary>
    /// Exception handling and journal output for permissions data.
    /// </summary>
    public static class DataStoragePermissionsClient
    {
        /// <summary>
        /// Like DataStorageDataClient.handleException, with the permission faults mapped right
        /// after communication failures; the specific permission types are tried first.
        /// </summary>
        public static void handleException(Exception e, ServiceSessionToken sessionToken)
        {
            if (e is ServerCommandSkippedException)
                throw e;
            if (DataStorageExceptionHandlerUtility.HandleServiceCommunicationException(e))
                return;
            if (DataStorageExceptionHandlerUtility.HandlePermissionsRelatedException(e))
                return;
            if (DataStorageExceptionHandlerUtility.HandleServicePermissionException(e))
                return;
            if (DataStorageExceptionHandlerUtility.HandleModelMissingException(e, sessionToken as ServiceModelSessionToken))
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

            DataStorageExceptionHandlerUtility.HandleServiceDataException(e);
        }

        /// <summary>
        /// Logs the exception and each inner one, indented two more spaces per level.
        /// </summary>
        public static void outputExceptionMessageToJournal(Exception e)
        {
            string strIndentation = String.Empty;
            for (Exception currentException = e; currentException != null; currentException = currentException.InnerException)
            {
                strIndentation += "  ";
                DataStorageClientUtils.LogMessage(strIndentation + currentException.GetType().ToString() + ": " + currentException.Message);
            }
        }
    }
}
