// Stand-in for the shared client/server helper library: logging, server-name checks, model path
// helpers, the node list file, named mutexes and the one-file generator for a downloaded model.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions
{
    /// <summary>A proxy could not be built (no node, bad address).</summary>
    public class ProxyGenerationException : Exception
    {
        public ProxyGenerationException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Logging
{
    /// <summary>Writes log lines to the trace listeners (the console when DATASTORAGE_LOG is set).</summary>
    public static class LogUtils
    {
        static LogUtils()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DATASTORAGE_LOG")))
                Trace.Listeners.Add(new ConsoleTraceListener(true));
        }

        public static void logComment(string message) { Trace.WriteLine(message); }
        public static void LogMessage(string message) { Trace.WriteLine(message); }
        public static void logException(Exception e) { Trace.WriteLine(e.ToString()); }
    }
}

namespace Autodesk.Revit.RS.Common.ClientServer.Helper
{
    /// <summary>
    /// Reads the list of server nodes, one per line ('#' starts a comment), from nodes.ini in the given
    /// install folder, or, when none is given, in the settings folder (DataStorageServices.Settings.Folder).
    /// </summary>
    public class NodeInfoIniFileHandler : IDisposable
    {
        public const string FileName = "nodes.ini";
        private readonly string mPath;

        public NodeInfoIniFileHandler(string installDirectory)
        {
            mPath = Path.Combine(string.IsNullOrEmpty(installDirectory) ? DataStorageServices.Settings.Folder : installDirectory, FileName);
        }

        public ArrayList Nodes()
        {
            var nodes = new ArrayList();
            foreach (string line in File.ReadAllLines(mPath))
            {
                string node = line.Split('#')[0].Trim();
                if (node.Length > 0)
                    nodes.Add(node);
            }
            return nodes;
        }

        public void Dispose() { }
    }
}

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Utils
{
    public class SharedUtils
    {
        /// <summary>The instance form of the static helpers, for callers that use it.</summary>
        public static readonly SharedUtilsInstance Instance = new SharedUtilsInstance();

        /// <summary>A host name, IPv4 or IPv6 address, optionally followed by ":port".</summary>
        public static bool isWellFormedServerName(string serverName)
        {
            if (string.IsNullOrWhiteSpace(serverName))
                return false;
            string host = serverName;
            var match = Regex.Match(serverName, @"^(.*):(\d{1,5})$");
            if (match.Success && !serverName.StartsWith("["))
                host = match.Groups[1].Value;
            host = host.Trim('[', ']');
            return Uri.CheckHostName(host) != UriHostNameType.Unknown;
        }

        /// <summary>
        /// Packs a downloaded model data folder into one local file: a zip container of the folder's
        /// files (no model format writer). Fails when the destination exists and overwrite is off.
        /// </summary>
        public static bool GenerateRvtFileFromModelDataFolder(string modelDataFolder, DataFormatVersion dataFormatVersion, string destinationPath,
            bool createLocal, bool overwrite, ModelIdentity modelIdentity, string userVisiblePath)
        {
            if (File.Exists(destinationPath))
            {
                if (!overwrite)
                    return false;
                File.Delete(destinationPath);
            }
            string folder = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            ZipFile.CreateFromDirectory(modelDataFolder, destinationPath);
            return true;
        }

        public static bool dumpFolder(string folderPath, bool recreate)
        {
            if (Directory.Exists(folderPath))
                Directory.Delete(folderPath, true);
            if (recreate)
                Directory.CreateDirectory(folderPath);
            return true;
        }

        /// <summary>A named mutex shared by every process of this user (names may not hold '\').</summary>
        public static Mutex getMutexWithGivenName(string name)
        {
            return new Mutex(false, name.Replace('\\', '_').Replace('/', '_'));
        }
    }

    public class SharedUtilsInstance
    {
        public bool GenerateRvtFileFromModelDataFolder(string modelDataFolder, DataFormatVersion dataFormatVersion, string destinationPath,
            bool createLocal, bool overwrite, ModelIdentity modelIdentity, string userVisiblePath)
        {
            return SharedUtils.GenerateRvtFileFromModelDataFolder(modelDataFolder, dataFormatVersion, destinationPath, createLocal, overwrite, modelIdentity, userVisiblePath);
        }

        public bool dumpFolder(string folderPath, bool recreate) { return SharedUtils.dumpFolder(folderPath, recreate); }
    }

    public class ModelPathUtils
    {
        public static readonly ModelPathUtilsInstance Instance = new ModelPathUtilsInstance();

        /// <summary>The path a user sees: the server's name and the model's relative path.</summary>
        public static string GetUserVisibleFullPathFromModelPath(ModelPath modelPath)
        {
            return modelPath.CentralServer + "/" + modelPath.RelativePath.Replace('\\', '/').TrimStart('/');
        }

        /// <summary>A stream file's path relative to the server root: the model GUID folder, then the file.</summary>
        public static string GetRelativeStreamPathWithModelIdentityFromModelIdentityAndStreamFileName(ModelIdentity modelIdentity, string streamFileName)
        {
            return Path.Combine(modelIdentity.IdentityGUID.GUID.ToString(), streamFileName);
        }
    }

    public class ModelPathUtilsInstance
    {
        public string GetUserVisiblePathFromModelLocation(ModelLocation modelLocation)
        {
            return ModelPathUtils.GetUserVisibleFullPathFromModelPath(new ModelPath(modelLocation.CentralServer, modelLocation.RelativePath));
        }
    }
}
