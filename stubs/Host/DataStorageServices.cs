// Stand-in for the host application's services that the clients call: its database service flags,
// journal, options (profile values read from profile.ini in the settings folder), auto-name service
// and patient model access. Settings folder: $DATASTORAGE_SETTINGS, else ~/.datastorage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Logging;

namespace DataStorageServices
{
    public static class Settings
    {
        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("DATASTORAGE_SETTINGS");
                return string.IsNullOrEmpty(folder)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".datastorage")
                    : folder;
            }
        }
    }

    /// <summary>The host's database service: whether server access is secured, the server UI disabled, server operations allowed.</summary>
    public static class RevitDBService
    {
        public static bool AccessServerSecured { get; set; }
        public static bool ServerUIDisabled { get; set; }
        public static bool ServerBasedOperationAllowed { get; set; } = true;

        public static bool accessServerSecured() { return AccessServerSecured; }
        public static bool revitServerUIDisabled() { return ServerUIDisabled; }
        public static bool serverBasedOperationIsAllowed() { return ServerBasedOperationAllowed; }
    }

    public static class JournalService
    {
        public static bool isJournalPlaying() { return false; }
        public static void outputComment(string comment) { LogUtils.logComment(comment); }
    }

    public static class AutoNameService
    {
        public static string getInstalledDirectory() { return AppDomain.CurrentDomain.BaseDirectory; }
    }

    /// <summary>Profile values from profile.ini ("[Section]" lines, then "Key=Value" lines), read on each call.</summary>
    public static class OptionsService
    {
        public static string getProfileString(string section, string key)
        {
            string path = Path.Combine(Settings.Folder, "profile.ini");
            if (!File.Exists(path))
                return null;
            string current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2);
                else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    if (string.Equals(line.Substring(0, split).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(split + 1).Trim();
                }
            }
            return null;
        }

        public static int getProfileInt(string section, string key, int defaultValue)
        {
            int value;
            return int.TryParse(getProfileString(section, key), out value) ? value : defaultValue;
        }

        public static bool ClientSideAsyncUploadDirectCentral() { return getProfileInt("DataStorageClient", "ClientSideAsyncUploadDirectCentral", 0) != 0; }
        public static bool CompressAllPermissionsOverNetwork() { return getProfileInt("DataStorageClient", "CompressAllPermissionsOverNetwork", 0) != 0; }
    }

    /// <summary>An access the host retries patiently: one pass per doAccess, until IsDone.</summary>
    public interface IAccessSurrogate
    {
        void doAccess();
        bool IsDone { get; }
        bool Succeeded { get; }
        void cancel();
    }

    /// <summary>Told each time a patient access waits because the central model is busy.</summary>
    public class CentralLockedCallBackWrapper
    {
        private readonly Action<string, string, string> mOnCentralLocked;
        public CentralLockedCallBackWrapper(Action<string, string, string> onCentralLocked) { mOnCentralLocked = onCentralLocked; }
        public void centralLocked(string centralServer, string modelPath, string accessDescription)
        {
            if (mOnCentralLocked != null)
                mOnCentralLocked(centralServer, modelPath, accessDescription);
        }
    }

    /// <summary>
    /// Runs a surrogate's passes until it is done, waiting between passes; gives up (cancelling the
    /// surrogate) after MaxWait.
    /// </summary>
    public static class PatientModelAccessService
    {
        public static TimeSpan WaitBetweenPasses { get; set; } = TimeSpan.FromMilliseconds(500);
        public static TimeSpan MaxWait { get; set; } = TimeSpan.FromMinutes(2);

        public static void invokePatientModelAccess(IAccessSurrogate surrogate, string centralServer, string modelPath, string accessDescription,
            CentralLockedCallBackWrapper centralLockedCallBack)
        {
            DateTime giveUpAt = DateTime.UtcNow + MaxWait;
            while (true)
            {
                surrogate.doAccess();
                if (surrogate.IsDone)
                    return;
                if (DateTime.UtcNow >= giveUpAt)
                {
                    surrogate.cancel();
                    return;
                }
                if (centralLockedCallBack != null)
                    centralLockedCallBack.centralLocked(centralServer, modelPath, accessDescription);
                Thread.Sleep(WaitBetweenPasses);
            }
        }
    }
}

