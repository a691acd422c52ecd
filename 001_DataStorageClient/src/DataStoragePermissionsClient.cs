using System;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;

namespace DataStorageClient
{
    /// <summary>
    /// Exception handling and journal output for permissions data.
    /// </summary>
    public static class DataStoragePermissionsClient
    {
        /// <summary>
        /// The permission faults are mapped first, the specific types before the general ones; anything
        /// else goes through DataStorageDataClient's handler chain.
        /// </summary>
        public static void handleException(Exception e, ServiceSessionToken sessionToken)
        {
            if (DataStorageExceptionHandlerUtility.HandlePermissionsRelatedException(e))
                return;
            if (DataStorageExceptionHandlerUtility.HandleServicePermissionException(e))
                return;

            DataStorageDataClient.handleException(e, sessionToken);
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
