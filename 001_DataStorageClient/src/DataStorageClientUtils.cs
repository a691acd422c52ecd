using System;
using System.Dynamic;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using System.ServiceModel;


using DataStorageServices;
using JalranixServers = Autodesk.Revit.RS.Common.ClientServer.DataContract;
using ModelSvr = Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;




using System.Diagnostics;
using System.IO;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Local;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Authentication;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Logging;

namespace DataStorageClient
{
   public static class DataStorageClientUtils
   {
      #region Data members

      // The previous folder extensions (used exclusively now)
      public const string gstrCentralFolderRvtExt = ".rvt";
      #endregion

      /// <summary>
      /// Cached on first log call so the process lookup runs once; empty means not yet resolved.
      /// </summary>
      private static string m_strCurrentProcessName = String.Empty;

      /// <summary>
      /// This method returns whether Compress All Permissions Over Network is enabled.
      /// </summary>
      /// <returns>True or false</returns>
      public static Boolean IsCompressAllPermissionsOverNetworkEnabled()
      {
         return OptionsService.CompressAllPermissionsOverNetwork();
      }

      /// <summary>
      /// Returns the model path: the part of the path up to the first segment ending in
      /// gstrCentralFolderRvtExt, or the path unchanged when there is none.
      /// </summary>
      public static string getModelPathFromBackupStreamPath(string backupStreamPath)
      {
         if (String.IsNullOrEmpty(backupStreamPath))
            return backupStreamPath;

         int end = -1;
         do
         {
            int start = end + 1;
            end = backupStreamPath.IndexOfAny(new char[] { '\\', '/' }, start);
            string segment = (end < 0) ? backupStreamPath.Substring(start) : backupStreamPath.Substring(start, end - start);
            if (segment.EndsWith(gstrCentralFolderRvtExt, StringComparison.InvariantCultureIgnoreCase))
               return (end < 0) ? backupStreamPath : backupStreamPath.Substring(0, end);
         } while (end >= 0);

         return backupStreamPath;
      }

      public static void LogMessage(string strMessage)
      {
         // The lazy initialization is not synchronized, but racing threads would both write the
         // same name.
         if (String.IsNullOrEmpty(m_strCurrentProcessName))
         {
            m_strCurrentProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
         }

         // Inside Revit, messages go to its journal; any other host process writes to the log
         // file.
         if (m_strCurrentProcessName.Equals("Revit", StringComparison.InvariantCultureIgnoreCase))
         {
            JournalService.outputComment(strMessage);
         }
         else
         {
            LogUtils.logComment(strMessage);
         }
      }

      public static void LogMessage(Exception e)
      {

         if (String.IsNullOrEmpty(m_strCurrentProcessName))
         {
            m_strCurrentProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
         }

         if (m_strCurrentProcessName.Equals("Revit", StringComparison.InvariantCultureIgnoreCase))
         {
            // In the journal only the message text is written, so the stack trace and inner
            // exceptions are not recorded there.
            JournalService.outputComment(e.Message);
         }
         else
         {
            LogUtils.logException(e);
         }
      }

      /// <summary>
      /// Method used to destroy the given folder.  This method doesnt return until the folder  has been deleted or it has failed.
      /// </summary>
      /// <param name="strFolderPath">The folder to dump</param>
      /// <param name="bRecreate">Create the directory at the given path after deleting it</param>
      /// <returns>True if successful</returns>
      public static bool dumpFolder(String strFolderPath, bool bRecreate)
      {
         // Makes up to 10 attempts about one second apart, so a stubborn lock can delay the caller
         // by roughly ten seconds.
         int iMaxQueryCount = 10;
         int iComm = 0;
         bool bRecreated = false;

         // A failure anywhere in the body, whether deleting or creating, sleeps and then runs the
         // whole body again.
         while (iComm < iMaxQueryCount)
         {
            try
            {
               // Delete the directory.
               if (Directory.Exists(strFolderPath))
               {
                  Directory.Delete(strFolderPath, true);
                  LogMessage("Dumped directory: " + strFolderPath + " and its contents.");
               }

               // Recreate if necessary
               if (bRecreate)
               {
                  // When recreation is first reached, the attempt counter is reset. Recreation
                  // therefore gets a fresh budget of 10 tries after any delete retries, which
                  // could add up to about 20 seconds in all.
                  if (!bRecreated)
                  {
                     // Reset communication count
                     iComm = 0;
                     bRecreated = true;
                  }

                  // Make sure this doesn't return until it has actually been created.
                  do
                  {
                     Directory.CreateDirectory(strFolderPath);
                  } while (!Directory.Exists(strFolderPath));

                  LogMessage("Recreated directory: " + strFolderPath);
               }

               // Reached only after the delete, and the recreate if one was asked for, have both
               // succeeded. An absent folder counts as deleted.
               return true;
            }
            catch (Exception e)
            {
               // bRecreated is set before the create is tried, so once reached it also labels a
               // retry whose failure came from the delete.
               if (bRecreated)
               {
                  LogMessage("Was unable to recreate directory: " + strFolderPath + " . Retry count: " + ++iComm);
               }
               else
               {
                  LogMessage("Was unable to dump directory: " + strFolderPath + " and its contents. Retry count: " + ++iComm);
               }
               LogMessage(e.Message);
               // Pausing gives other processes time to release file handles before the next
               // attempt.
               Thread.Sleep(1000);
            }
         }
         // Every attempt failed; the folder may be partly deleted.
         return false;
      }
   }
}
